/*
 * Holds the preview of one cursor role for the confirmation card. It builds a full-size bitmap of
 * the master image once, stores the hotspot as a fraction of the grid, and keeps an actual-size
 * image that is recomposed from the master whenever the art scale or DPI scale changes. Both scale
 * setters compare values with a tolerance, so a repeated value neither recomposes nor notifies.
 * Label strings can be swapped at runtime, which re-raises the notification for each text
 * property.
 */
using System;
using System.Windows.Media;
using MelleVel.App.Imaging;
using MelleVel.App.Logic;
using MelleVel.Core.Library;
using MelleVel.Imaging;

namespace MelleVel.App.Presentation
{
    /// <summary>
    /// A null master is accepted. In that case Large and Actual stay null, IsAvailable is false and
    /// both hotspot fractions are NaN.
    /// </summary>
    internal sealed class CursorPreviewViewModel : ObservableObject
    {
        private readonly RgbaImage _master;
        private readonly GridHotspot _hotspot;
        private readonly int _frameSize;
        private double _dpiScale;
        private double _artScale;
        private UiStrings _s;
        private ImageSource _actual;
        /// <summary>
        /// Starts true, so a preview counts as included until a caller such as
        /// ConfirmApplyViewModel.ForPair sets it otherwise.
        /// </summary>
        private bool _isIncluded = true;

        public CursorPreviewViewModel(CursorRole role, RgbaImage master, GridHotspot hotspot,
            int frameSize, double artScale, double dpiScale, UiStrings strings)
        {
            Role = role;
            _master = master;
            _hotspot = hotspot;
            _frameSize = frameSize;
            _artScale = artScale;
            _dpiScale = dpiScale;
            _s = strings ?? throw new ArgumentNullException(nameof(strings));

            // Built once at scale 1 and never replaced. Only Actual depends on the art and DPI
            // scales.
            Large = master == null ? null : PreviewImages.ToBitmapSource(master, 1);
            // Hotspot as a fraction of the grid, at the cell centre. For example, cell 3 on a 32
            // grid gives 3.5/32, about 0.109. The value is NaN when there is no image.
            HotspotX = master == null ? double.NaN : (hotspot.X + 0.5) / hotspot.Grid;
            HotspotY = master == null ? double.NaN : (hotspot.Y + 0.5) / hotspot.Grid;
            // Written to the field directly, so construction raises no change notification.
            _actual = ComposeActual();
        }

        public CursorRole Role { get; }
        public string Title => Role == CursorRole.Hand ? _s.RoleHand : _s.RoleArrow;
        public string Hint => Role == CursorRole.Hand
            ? _s.RoleHandHint : _s.RoleArrowHint;
        public string UnchangedText => _s.ConfirmUnchanged;
        public string ActualSizeText => _s.ActualSize;
        public string OnLightText => _s.OnLightBackground;
        public string OnDarkText => _s.OnDarkBackground;

        public ImageSource Large { get; }
        public bool IsAvailable => Large != null;
        public double HotspotX { get; }
        public double HotspotY { get; }

        public ImageSource Actual
        {
            get => _actual;
            private set => SetProperty(ref _actual, value);
        }

        public bool IsIncluded
        {
            get => _isIncluded;
            set => SetProperty(ref _isIncluded, value);
        }

        public void SetArtScale(double artScale)
        {
            // A near-equal value skips the costly re-compose and the change notification.
            if (Math.Abs(artScale - _artScale) < 0.000000001) return;
            _artScale = artScale;
            Actual = ComposeActual();
        }

        public void SetDpiScale(double dpiScale)
        {
            // Uses the same tolerance as SetArtScale, so a repeated DPI value does nothing.
            if (Math.Abs(dpiScale - _dpiScale) < 0.000000001) return;
            _dpiScale = dpiScale;
            Actual = ComposeActual();
        }

        public void SetStrings(UiStrings strings)
        {
            // The label properties read _s on every access, so raising notifications is enough to
            // refresh them.
            _s = strings ?? throw new ArgumentNullException(nameof(strings));
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Hint));
            OnPropertyChanged(nameof(UnchangedText));
            OnPropertyChanged(nameof(ActualSizeText));
            OnPropertyChanged(nameof(OnLightText));
            OnPropertyChanged(nameof(OnDarkText));
        }

        private ImageSource ComposeActual()
        {
            if (_master == null) return null;
            // When the actual-size image cannot be composed, the view shows none and the card
            // still opens.
            try { return PreviewImages.ActualSize(_master, _hotspot, _frameSize, _artScale, _dpiScale); }
            catch (ArgumentException) { return null; }
        }
    }
}
