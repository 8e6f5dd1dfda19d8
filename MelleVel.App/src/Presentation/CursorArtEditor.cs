/*
 * Edits the rotation, flips and hotspot of one cursor role's artwork against a master image capped
 * at 320 pixels wide, tracking a current edit and a last-saved edit. SetEdit replaces the current
 * edit and re-renders the preview only when orientation changes. MarkSaved makes the current edit
 * the saved one. Apply is enabled only while the two differ, and it hands the editor itself to the
 * callback.
 */
using System;
using System.Globalization;
using System.Windows.Media;
using MelleVel.App.Imaging;
using MelleVel.App.Logic;
using MelleVel.Core.Library;
using MelleVel.Core.Scheme;
using MelleVel.Imaging;

namespace MelleVel.App.Presentation
{
    internal sealed class CursorArtEditor : ObservableObject
    {
        private readonly RgbaImage _master;
        private CursorEdit _edit;
        private CursorEdit _saved;
        public CursorArtEditor(LibraryEntry entry, CursorRole role, RgbaImage master,
            CursorEdit saved, UiStrings strings, Action<CursorArtEditor> apply)
        {
            Entry = entry; Role = role;
            // Masters wider than 320 pixels are resized to 320 by 320 before any rendering;
            // narrower ones are used as given.
            _master = master.Width > 320 ? Resampler.Resize(master, 320,320,true) : master;
            S=strings;
            // With no saved edit, both edits start from the original orientation and the entry's
            // own hotspot, so the editor opens clean.
            _edit = _saved = saved ?? CursorEdit.Original(entry.Cursors[role].Hotspot);
            Image = PreviewImages.Scaled(_edit.Render(_master), 320);
            ApplyCommand = new RelayCommand(() => apply(this), () => IsDirty);
            // Reset goes back to the original artwork and hotspot, not to the last saved edit, so
            // it can make the editor dirty.
            ResetCommand = new RelayCommand(() => SetEdit(CursorEdit.Original(Entry.Cursors[Role].Hotspot)));
            FlipXCommand = new RelayCommand(() => SetEdit(_edit.WithOrientation(_edit.Angle, !_edit.FlipX, _edit.FlipY)));
            FlipYCommand = new RelayCommand(() => SetEdit(_edit.WithOrientation(_edit.Angle, _edit.FlipX, !_edit.FlipY)));
        }
        public LibraryEntry Entry { get; }
        public CursorRole Role { get; }
        public UiStrings S { get; }
        public CursorEdit Edit => _edit;
        public ImageSource Image { get; private set; }
        /// <summary>
        /// Rounded to one decimal in the current culture, e.g. 12.34 shows as 12.3° and 90 as 90°.
        /// </summary>
        public string AngleText => (Math.Round(_edit.Angle,1)).ToString("0.#",CultureInfo.CurrentCulture)+"°";
        public bool IsDirty => !Same(_saved,_edit);
        public string DraftText => IsDirty ? S.EditorDraft : "";
        public RelayCommand ApplyCommand { get; }
        public RelayCommand ResetCommand { get; }
        public RelayCommand FlipXCommand { get; }
        public RelayCommand FlipYCommand { get; }
        public void SetEdit(CursorEdit edit)
        {
            // Hotspot-only edits keep the existing preview image; only angle or flip changes
            // re-render.
            bool orientationChanged=_edit.Angle!=edit.Angle||_edit.FlipX!=edit.FlipX||_edit.FlipY!=edit.FlipY;
            _edit=edit;
            if(orientationChanged)Image=PreviewImages.Scaled(edit.Render(_master),320);
            // Edit, AngleText, IsDirty and DraftText can all change at once, so every property is
            // re-announced.
            OnAllPropertiesChanged();
            ApplyCommand.RaiseCanExecuteChanged();
        }
        public void MarkSaved()
        {
            _saved=_edit;
            OnAllPropertiesChanged();
            ApplyCommand.RaiseCanExecuteChanged();
        }
        /// <summary>
        /// Angle and flips are compared exactly, hotspot coordinates within 1e-12.
        /// </summary>
        private static bool Same(CursorEdit a, CursorEdit b)
            => a.Angle==b.Angle&&a.FlipX==b.FlipX&&a.FlipY==b.FlipY
               &&Math.Abs(a.HotspotX-b.HotspotX)<1e-12&&Math.Abs(a.HotspotY-b.HotspotY)<1e-12;
    }
}
