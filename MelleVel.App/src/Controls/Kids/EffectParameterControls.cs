/*
 * two controls that mirror a model object and write user edits back to it: a combo box for an
 * option and a slider for a number. each keeps its model in a Parameter dependency property and
 * subscribes to the model's PropertyChanged so ReadParameter copies the model's state into the
 * control. ParameterChanged moves that subscription from the old model to the new one, while
 * Loaded and Unloaded add and drop it with the visual tree. user edits flow back through
 * OnSelectionChanged or OnValueChanged.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MelleVel.App.Logic;

namespace MelleVel.App.Controls.Kids;

/// <summary>
///  combo box bound to a <see cref="TrailOption"/>. it re-reads <c>Choices</c> and
///  <c>Value</c> whenever the model raises PropertyChanged.
/// </summary>
internal sealed class EffectOptionComboBox : ComboBox
{
	public static readonly DependencyProperty ParameterProperty =
		DependencyProperty.Register(
			"Parameter",
			typeof(TrailOption),
			typeof(EffectOptionComboBox),
			new PropertyMetadata(null, ParameterChanged));

	/// <summary>
	/// true only while ReadParameter fills the control, so the selection changes that this filling
	/// raises are not written back to the model.
	/// </summary>
	private bool _reading;

	public TrailOption Parameter
	{
		get => (TrailOption)GetValue(ParameterProperty);
		set => SetValue(ParameterProperty, value);
	}

	public EffectOptionComboBox()
	{
		DisplayMemberPath = nameof(TrailOption.Label);
		SelectedValuePath = nameof(TrailOption.Value);

		Loaded += (_, __) =>
		{
			if (Parameter != null)
			{
				// removing before adding keeps one subscription even when ParameterChanged already
				// subscribed or Loaded runs again after an unload.
				Parameter.PropertyChanged -= ModelChanged;
				Parameter.PropertyChanged += ModelChanged;

				ReadParameter();
			}
		};

		Unloaded += (_, __) =>
		{
			if (Parameter != null)
			{
				Parameter.PropertyChanged -= ModelChanged;
			}
		};
	}

	private static void ParameterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		var box = (EffectOptionComboBox)d;

		if (e.OldValue is TrailOption oldOption)
		{
			oldOption.PropertyChanged -= box.ModelChanged;
		}

		if (e.NewValue is TrailOption newOption)
		{
			newOption.PropertyChanged += box.ModelChanged;
		}

		// a null new model returns early here, so the box keeps the items and selection it last
		// showed.
		box.ReadParameter();
	}

	private void ModelChanged
	(
		object                      sender,
		System.ComponentModel.PropertyChangedEventArgs e
	)
	{
		ReadParameter();
	}

	private void ReadParameter()
	{
		var parameter = Parameter;

		if (parameter == null)
		{
			return;
		}

		_reading = true;

		try
		{
			// items go in before the value, because SelectedValue is looked up among the items
			// through SelectedValuePath.
			ItemsSource   = parameter.Choices;
			SelectedValue = parameter.Value;
		}
		finally
		{
			_reading = false;
		}
	}

	protected override void OnSelectionChanged(SelectionChangedEventArgs e)
	{
		base.OnSelectionChanged(e);

		if (_reading || Parameter == null)
		{
			return;
		}

		// a null selection or a value that is not a string leaves the model alone
		if (SelectedValue is string text)
		{
			Parameter.Value = text;
		}
	}
}

/// <summary>
///  slider bound to a <see cref="TrailNumber"/>: it takes range and step from the model and
///  writes a user change back through TrailNumber.Value.
/// </summary>
internal sealed class EffectParameterSlider : Slider
{
	public static readonly DependencyProperty ParameterProperty =
		DependencyProperty.Register(
			"Parameter",
			typeof(TrailNumber),
			typeof(EffectParameterSlider),
			new PropertyMetadata(null, ParameterChanged));

	private bool _reading;

	public TrailNumber Parameter
	{
		get => (TrailNumber)GetValue(ParameterProperty);
		set => SetValue(ParameterProperty, value);
	}

	public EffectParameterSlider()
	{
		Loaded += (_, __) =>
		{
			var parameter = Parameter;

			if (parameter != null)
			{
				// same remove-then-add as the combo box, so repeated loads never stack handlers.
				parameter.PropertyChanged -= ModelChanged;
				parameter.PropertyChanged += ModelChanged;

				ReadParameter();
			}
		};

		Unloaded += (_, __) =>
		{
			var parameter = Parameter;

			if (parameter != null)
			{
				parameter.PropertyChanged -= ModelChanged;
			}
		};
	}

	static void ParameterChanged
	(
		DependencyObject             d,
		DependencyPropertyChangedEventArgs e
	)
	{
		var slider = (EffectParameterSlider)d;

		if (e.OldValue is TrailNumber oldParameter)
		{
			oldParameter.PropertyChanged -= slider.ModelChanged;
		}

		if (e.NewValue is TrailNumber newParameter)
		{
			newParameter.PropertyChanged += slider.ModelChanged;
		}

		slider.ReadParameter();
	}

	private void ModelChanged(object sender, PropertyChangedEventArgs e)
	{
		ReadParameter();
	}

	private void ReadParameter()
	{
		var parameter = Parameter;

		if (parameter == null)
		{
			return;
		}

		_reading = true;

		try
		{
			// the range is set before Value so the model's value is not clamped to the old range:
			// with an old Maximum of 10, a value of 40 set first would become 10.
			Minimum       = parameter.Minimum;
			Maximum       = parameter.Maximum;
			// with snapping on, the slider stops only on ticks spaced by Step from Minimum, for
			// example 0, 0.5, 1 for a step of 0.5.
			TickFrequency = SmallChange = parameter.Step;
			IsSnapToTickEnabled = true;

			Value = parameter.Value;
		}
		finally
		{
			_reading = false;
		}
	}

	protected override void OnValueChanged(double oldValue, double newValue)
	{
		base.OnValueChanged(oldValue, newValue);

		if (_reading || Parameter == null)
		{
			return;
		}

		// newValue has already been snapped and clamped by the slider, so the model receives a
		// value on the grid.
		Parameter.Value = newValue;
	}
}
