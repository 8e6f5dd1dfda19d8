using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MelleVel.App.Controls.Kids;

/// <summary>
///  adds the numeric converter parameter to every corner of a CornerRadius, never going
///  below zero. a value that is not a CornerRadius yields a uniform radius of the offset.
/// </summary>
internal sealed class CornerRadiusOffsetConverter : IValueConverter
{
	public object Convert
	(
		object   value,
		Type     targetType,
		object   parameter,
		CultureInfo culture
	)
	{
		// a missing parameter, or one that does not parse as an invariant-culture number, leaves
		// the offset at 0, which passes the radii through unchanged.
		var offset = 0d;

		if (parameter != null)
		{
			double.TryParse
			(
				parameter.ToString(),
				NumberStyles.Float,
				CultureInfo.InvariantCulture,
				out offset
			);
		}

		// anything else, null included, gives a uniform radius equal to the offset, with a
		// negative offset clamped to 0.
		if (value is not CornerRadius radii)
		{
			return new CornerRadius(Math.Max(0d, offset));
		}

		return new CornerRadius
		(
			Grow(radii.TopLeft,     offset),
			Grow(radii.TopRight,    offset),
			Grow(radii.BottomRight, offset),
			Grow(radii.BottomLeft,  offset)
		);
	}

	public object ConvertBack
	(
		object     value,
		Type       targetType,
		object     parameter,
		CultureInfo culture
	)
	{
		return Binding.DoNothing;
	}

	/// <summary>
	/// for example radius 8 with parameter "4" gives 12; with "-10" it gives 0, not -2.
	/// </summary>
	static double Grow(double radius, double offset)
	{
		return Math.Max(0d, radius + offset);
	}
}

/// <summary>
///  visible when a glyph other than <see cref="KidsGlyph.None"/> is set, collapsed otherwise.
/// </summary>
internal sealed class GlyphToVisibilityConverter : IValueConverter
{
	public object Convert
	(
		object   value,
		Type     targetType,
		object   parameter,
		CultureInfo culture
	)
	{
		// a null or non-glyph value collapses the element as None does.
		return value is KidsGlyph glyph && glyph != KidsGlyph.None
			? Visibility.Visible
			: Visibility.Collapsed;
	}

	public object ConvertBack
	(
		object     value,
		Type       targetType,
		object     parameter,
		CultureInfo culture
	)
	{
		return Binding.DoNothing;
	}
}

/// <summary>
///  the glyphs a <see cref="KidsIcon"/> can draw; <see cref="None"/> draws nothing.
/// </summary>
internal enum KidsGlyph
{
	None,

	ArrowLeft,
	BackToNormal,
	Bubble,
	Check,
	Clock,
	Close,
	CloudOff,
	Dash,
	Download,
	GearLock,
	GlobeLanguage,
	Grid,
	Heart,
	Hourglass,
	Info,
	Library,
	Lock,
	Pause,
	Pixel,
	Rewind,
	Shield,
	Slash,
	Sliders,
	Sparkle,
	Star,
	TrailOff,
	TrailOn,
	Unavailable,
	Undo,
	Warning,
	WebsiteGlobe
}

/// <summary>
///  the layer roles each glyph is drawn from, in drawing order. an icon draws on a 24x24
///  grid: tint first, solid over it, the ink after so the outline closes every shape; each
///  role is optional. the icon scales that grid to its size.
/// </summary>
internal static class KidsGlyphRoles
{
	/// <summary>
	/// a role with no matching geometry resource is skipped at load time; None and any unlisted
	/// value get no roles, so nothing is drawn.
	/// </summary>
	public static string[] Of(KidsGlyph glyph)
	{
		switch (glyph)
		{
			case KidsGlyph.ArrowLeft:     return new[] { "Ink" };
			case KidsGlyph.BackToNormal:  return new[] { "Tint", "Ink" };
			case KidsGlyph.Bubble:        return new[] { "Ink" };
			case KidsGlyph.Check:         return new[] { "InkBold" };
			case KidsGlyph.Clock:         return new[] { "Tint", "Ink" };
			case KidsGlyph.Close:         return new[] { "Ink" };
			case KidsGlyph.CloudOff:      return new[] { "Tint", "Ink" };
			case KidsGlyph.Dash:          return new[] { "InkBold" };
			case KidsGlyph.Download:      return new[] { "Ink" };
			// Knockout comes after Ink, so its tint outline is drawn over the ink.
			case KidsGlyph.GearLock:      return new[] { "Tint", "Solid", "Ink", "Knockout" };
			case KidsGlyph.GlobeLanguage: return new[] { "Ink" };
			case KidsGlyph.Grid:          return new[] { "Solid" };
			case KidsGlyph.Heart:         return new[] { "Tint", "Ink" };
			case KidsGlyph.Hourglass:     return new[] { "Tint", "Solid", "Ink" };
			case KidsGlyph.Info:          return new[] { "Solid", "Ink" };
			case KidsGlyph.Library:       return new[] { "Tint", "Ink" };
			case KidsGlyph.Lock:          return new[] { "Tint", "Ink" };
			case KidsGlyph.Pause:         return new[] { "Solid", "Ink" };
			case KidsGlyph.Pixel:         return new[] { "Tint", "InkMiter" };
			case KidsGlyph.Rewind:        return new[] { "Solid", "Ink" };
			case KidsGlyph.Shield:        return new[] { "Tint", "Ink" };
			case KidsGlyph.Slash:         return new[] { "InkBold" };
			case KidsGlyph.Sliders:       return new[] { "Tint", "Ink" };
			case KidsGlyph.Sparkle:       return new[] { "Tint", "Ink" };
			case KidsGlyph.Star:          return new[] { "Tint", "Ink" };
			case KidsGlyph.TrailOff:      return new[] { "Tint", "Ink" };
			case KidsGlyph.TrailOn:       return new[] { "Tint", "Ink" };
			case KidsGlyph.Unavailable:   return new[] { "Ink" };
			case KidsGlyph.Undo:          return new[] { "Ink" };
			case KidsGlyph.Warning:       return new[] { "Tint", "Solid", "Ink" };
			case KidsGlyph.WebsiteGlobe:  return new[] { "Ink" };
		}

		return Array.Empty<string>();
	}
}

/// <summary>
///  draws one glyph from its role geometries, found as <c>Kids.Geo.&lt;Glyph&gt;.&lt;Role&gt;</c>
///  resources and scaled from the 24x24 grid to <see cref="Size"/>. tint layers fill with
///  <see cref="Tint"/>, solid layers with the foreground, and ink layers are outlined with
///  <see cref="StrokeWidth"/> (one wider for the bold role, mitred joins for the miter role).
/// </summary>
internal sealed class KidsIcon : FrameworkElement
{
	/// <summary>
	/// a glyph change drops the cached geometries so the next render looks them up for the new
	/// glyph.
	/// </summary>
	public static readonly DependencyProperty GlyphProperty =
		DependencyProperty.Register
		(
			"Glyph",
			typeof(KidsGlyph),
			typeof(KidsIcon),
			new FrameworkPropertyMetadata
			(
				KidsGlyph.None,
				FrameworkPropertyMetadataOptions.AffectsRender,
				(d, e) => ((KidsIcon)d)._parts = null
			)
		);

	/// <summary>
	/// Size sets both the measured square and the scale of the 24x24 grid, so a change triggers
	/// both measure and render.
	/// </summary>
	public static readonly DependencyProperty SizeProperty =
		DependencyProperty.Register
		(
			"Size",
			typeof(double),
			typeof(KidsIcon),
			new FrameworkPropertyMetadata
			(
				24.0,
				FrameworkPropertyMetadataOptions.AffectsMeasure
				| FrameworkPropertyMetadataOptions.AffectsRender
			)
		);

	/// <summary>
	/// shares TextElement.Foreground and inherits it, so an icon placed inside text or a button
	/// takes the surrounding text colour.
	/// </summary>
	public static readonly DependencyProperty ForegroundProperty =
		TextElement.ForegroundProperty.AddOwner
		(
			typeof(KidsIcon),
			new FrameworkPropertyMetadata
			(
				Brushes.Black,
				FrameworkPropertyMetadataOptions.AffectsRender
				| FrameworkPropertyMetadataOptions.Inherits
			)
		);

	public static readonly DependencyProperty TintProperty =
		DependencyProperty.Register
		(
			"Tint",
			typeof(Brush),
			typeof(KidsIcon),
			new FrameworkPropertyMetadata
			(
				default(Brush),
				FrameworkPropertyMetadataOptions.AffectsRender
			)
		);

	public static readonly DependencyProperty StrokeWidthProperty =
		DependencyProperty.Register
		(
			"StrokeWidth",
			typeof(double),
			typeof(KidsIcon),
			new FrameworkPropertyMetadata
			(
				2.0,
				FrameworkPropertyMetadataOptions.AffectsRender
			)
		);

	/// <summary>
	/// role-geometry pairs for the current glyph, in drawing order; null until they are first
	/// loaded.
	/// </summary>
	private List<KeyValuePair<string, Geometry>> _parts;

	public KidsIcon()
	{
		Focusable              = false;
		// the icon is purely decorative and does not take focus or pointer input from the control
		// it sits in.
		IsHitTestVisible       = false;
		SnapsToDevicePixels    = true;

		// the tint follows the theme's icon tint brush by default.
		SetResourceReference(TintProperty, "Kids.Brush.IconTint");
	}

	public KidsGlyph Glyph
	{
		get => (KidsGlyph)GetValue(GlyphProperty);
		set => SetValue(GlyphProperty, value);
	}

	public double Size
	{
		get => (double)GetValue(SizeProperty);
		set => SetValue(SizeProperty, value);
	}

	public Brush Foreground
	{
		get => (Brush)GetValue(ForegroundProperty);
		set => SetValue(ForegroundProperty, value);
	}

	public Brush Tint
	{
		get => (Brush)GetValue(TintProperty);
		set => SetValue(TintProperty, value);
	}

	public double StrokeWidth
	{
		get => (double)GetValue(StrokeWidthProperty);
		set => SetValue(StrokeWidthProperty, value);
	}

	protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
	{
		return new DecorativeAutomationPeer(this);
	}

	// the icon always asks for a Size x Size square.
	protected override Size MeasureOverride(Size availableSize)
	{
		return new Size(Size, Size);
	}

	protected override void OnRender(DrawingContext drawingContext)
	{
		// with no glyph or a size of zero or less, nothing is drawn at all.
		if (Glyph == KidsGlyph.None || Size <= 0d)
		{
			return;
		}

		var parts = _parts ?? LoadParts();

		// an empty result is not cached, so later renders keep looking the resources up until some
		// are found.
		if (parts.Count == 0)
		{
			return;
		}

		_parts = parts;

		// the scale maps the 24-unit grid onto Size, and the origin centres the square in the
		// arranged area; for example Size 48 in a 60-wide box gives scale 2 and originX 6.
		var scale = Size / 24d;
		var originX = (ActualWidth - Size) / 2d;
		var originY = (ActualHeight - Size) / 2d;

		drawingContext.PushTransform
		(
			new MatrixTransform(scale, 0d, 0d, scale, originX, originY)
		);

		// a null Foreground falls back to black; a null Tint skips the tint fill and knockout
		// layers instead.
		var foreground = Foreground ?? Brushes.Black;
		var tint = Tint;

		foreach (var part in parts)
		{
			switch (part.Key)
			{
				case "Tint":
				{
					if (tint != null)
					{
						drawingContext.DrawGeometry(tint, null, part.Value);
					}

					break;
				}

				case "Solid":
				{
					drawingContext.DrawGeometry(foreground, null, part.Value);

					break;
				}

				case "Ink":
				{
					drawingContext.DrawGeometry
					(
						null,
						MakePen(foreground, StrokeWidth, PenLineJoin.Round),
						part.Value
					);

					break;
				}

				case "InkBold":
				{
					drawingContext.DrawGeometry
					(
						null,
						MakePen(foreground, StrokeWidth + 1, PenLineJoin.Round),
						part.Value
					);

					break;
				}

				case "InkMiter":
				{
					drawingContext.DrawGeometry
					(
						null,
						MakePen(foreground, StrokeWidth, PenLineJoin.Miter),
						part.Value
					);

					break;
				}

				// outlined in the tint colour over what was drawn before, so the shape
				// reads as cut out of it.
				case "Knockout":
				{
					if (tint != null)
					{
						drawingContext.DrawGeometry
						(
							null,
							MakePen(tint, StrokeWidth, PenLineJoin.Round),
							part.Value
						);
					}

					break;
				}
			}
		}

		// pops the transform pushed above; an early return before the push needs no pop.
		drawingContext.Pop();
	}

	List<KeyValuePair<string, Geometry>> LoadParts()
	{
		var parts = new List<KeyValuePair<string, Geometry>>();

		foreach (var role in KidsGlyphRoles.Of(Glyph))
		{
			// the resource key is built from the enum name and role, for example
			// "Kids.Geo.Heart.Tint".
			var key = "Kids.Geo." + Glyph + "." + role;

			if (TryFindResource(key) is Geometry geometry)
			{
				parts.Add(new KeyValuePair<string, Geometry>(role, geometry));
			}
		}

		return parts;
	}

	private static Pen MakePen
	(
		Brush       brush,
		double      thickness,
		PenLineJoin join
	)
	{
		var pen = new Pen(brush, thickness)
		{
			StartLineCap = PenLineCap.Round,
			EndLineCap   = PenLineCap.Round,
			LineJoin     = join
		};

		// a frozen pen cannot change afterwards, and WPF does not need to track changes to it
		// while it draws.
		if (pen.CanFreeze)
		{
			pen.Freeze();
		}

		return pen;
	}
}

/// <summary>
///  keeps every kids icon out of the UI Automation tree; screen readers read the names on
///  the controls the glyphs decorate.
/// </summary>
internal sealed class DecorativeAutomationPeer : FrameworkElementAutomationPeer
{
	public DecorativeAutomationPeer(FrameworkElement owner)
		: base(owner)
	{
	}

	/// <summary>
	/// not reported as a control or content element, so automation clients that walk those views
	/// skip the icon.
	/// </summary>
	protected override bool IsControlElementCore()
	{
		return false;
	}

	protected override bool IsContentElementCore()
	{
		return false;
	}

	protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore()
	{
		return System.Windows.Automation.Peers.AutomationControlType.Image;
	}

	protected override string GetClassNameCore()
	{
		return Owner.GetType().Name;
	}
}
