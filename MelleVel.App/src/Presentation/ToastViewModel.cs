using System;
using MelleVel.App.Logic;

namespace MelleVel.App.Presentation
{
    /// <summary>
    /// One transient bottom toast — <see cref="LinkCardCopy.ToastText"/> owns the wording;
    /// Undo reverses what this toast just reported.
    /// </summary>
    internal sealed class ToastViewModel : ObservableObject
    {
        private bool _isUndoing;

        public ToastViewModel(UiStrings strings, int id, ToastKind kind, bool canUndo, Action undo)
        {
            S = strings ?? throw new ArgumentNullException(nameof(strings));
            Id = id;
            Kind = kind;
            CanUndo = canUndo;
            // The text is worked out once at construction, so a later language change does not
            // update an existing toast.
            Text = LinkCardCopy.ToastText(strings, kind);
            UndoCommand = new RelayCommand(() =>
            {
                // The CanExecute check alone does not stop a second run that comes in before the
                // button refreshes.
                if (IsUndoing) return; // keyboard-repeat/double-click can't fire two undos
                IsUndoing = true;
                // IsUndoing is never reset, so a toast offers Undo at most once.
                undo();
            }, () => CanUndo && !IsUndoing);
        }

        public UiStrings S { get; }

        public int Id { get; }

        public ToastKind Kind { get; }

        /// <summary>The already-final sentence, per kind and the current language.</summary>
        public string Text { get; }

        public bool IsTrailOff => Kind == ToastKind.TrailOff;
        public bool IsFailure => Kind == ToastKind.AddFailed || Kind == ToastKind.ApplyFailed;
        /// <summary>
        /// Any kind that is neither TrailOff nor a failure counts as success.
        /// </summary>
        public bool IsSuccess => !IsTrailOff && !IsFailure;

        public bool CanUndo { get; }

        public bool IsUndoing
        {
            get => _isUndoing;
            private set
            {
                if (SetProperty(ref _isUndoing, value)) UndoCommand.RaiseCanExecuteChanged();
            }
        }

        public RelayCommand UndoCommand { get; }
    }
}
