using System;
using System.Diagnostics;
using System.Windows.Threading;
using MelleVel.App.Logic;

namespace MelleVel.App.Presentation
{
    /// <summary>
    /// The "All set!" card's logic: the quick-undo countdown ring, and freezing/resuming it
    /// through the shared QuickUndo/UndoPause state machine. The caller has already made the
    /// change and decided whether one's worth undoing (canUndo: false skips the ring entirely);
    /// this class only owns the countdown and the undo/close commands.
    /// </summary>
    internal sealed class DoneCardViewModel : ObservableObject, IDisposable
    {
        private readonly Action _undo;
        private readonly Action _close;
        private readonly QuickUndo _quick = new QuickUndo(QuickUndo.DefaultWindow);
        private readonly Stopwatch _time = Stopwatch.StartNew();
        private readonly DispatcherTimer _tick;
        private bool _isUndoing;
        private bool _ringVisible = true;
        private int _seconds;

        public DoneCardViewModel(UiStrings strings, bool canUndo, bool isTrail, Action undo, Action close)
        {
            S = strings ?? throw new ArgumentNullException(nameof(strings));
            CanUndo = canUndo;
            IsTrail = isTrail;
            _undo = undo ?? throw new ArgumentNullException(nameof(undo));
            _close = close ?? throw new ArgumentNullException(nameof(close));
            // Taken at zero elapsed so the help text has a number before Start runs, and so Update
            // only raises a change when the shown seconds differ from this one.
            _seconds = _quick.SecondsShown(TimeSpan.Zero);
            // Undo needs all three: the card offered it, the countdown still allows it, and no
            // undo is already running.
            UndoCommand = new RelayCommand(OnUndo, () => CanUndo && _quick.CanUndo && !IsUndoing);
            CloseCommand = new RelayCommand(() => _close(), () => !IsUndoing);
            // Background priority and a 250 ms interval check the countdown four times a second,
            // which is enough to catch each change of the shown whole second.
            _tick = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(250),
            };
            _tick.Tick += (_, __) => Update();
            // With no Undo to offer there's nothing to count down: hide the ring from the start.
            _ringVisible = canUndo;
        }

        public UiStrings S { get; }

        public bool CanUndo { get; }

        /// <summary>Whether the card reports a new trail rather than a new pointer.</summary>
        public bool IsTrail { get; }

        public RelayCommand UndoCommand { get; }

        public RelayCommand CloseCommand { get; }

        public bool RingVisible
        {
            get => _ringVisible;
            private set => SetProperty(ref _ringVisible, value);
        }

        /// <summary>The seconds left plus the help line while the ring's counting, the help line alone after.</summary>
        public string UndoHelpText => RingVisible
            ? $"{S.Format(S.KidsUndoSecondsFormat, _seconds)} {S.KidsUndoHelp}"
            : S.KidsUndoHelp;

        /// <summary>Disables Undo and Close while an undo runs.</summary>
        public bool IsUndoing
        {
            get => _isUndoing;
            set
            {
                if (!SetProperty(ref _isUndoing, value)) return;
                UndoCommand.RaiseCanExecuteChanged();
                CloseCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>Starts the countdown (a no-op without an Undo to offer).</summary>
        public void Start()
        {
            // A second Start is ignored, so the countdown cannot restart partway through.
            if (_quick.IsStarted || !CanUndo) return;
            _quick.Start(_time.Elapsed);
            _tick.Start();
        }

        /// <summary>
        /// Freezes or resumes the countdown under one reason.
        /// </summary>
        public void SetPaused(UndoPause reason, bool paused)
        {
            // Each reason is passed separately, so one reason being lifted does not resume a
            // countdown that another reason still holds frozen.
            _quick.SetPaused(reason, paused, _time.Elapsed);
        }

        /// <summary>The ring arc finished — hides the ring.</summary>
        public void RingCompleted()
        {
            RingVisible = false;
        }

        /// <summary>Stops the timer and ends the countdown bookkeeping.</summary>
        public void Dispose()
        {
            _tick.Stop();
            // Raising the change afterwards lets a bound Undo button pick up that the countdown
            // has ended.
            _quick.Close();
            UndoCommand.RaiseCanExecuteChanged();
        }

        private void OnUndo()
        {
            // TryUse guards against a second undo, so a double click runs _undo at most once.
            if (!_quick.TryUse()) return;
            _tick.Stop();
            RingVisible = false;
            // Set before _undo runs so Undo and Close are already disabled while it works.
            IsUndoing = true;
            _undo();
        }

        private void Update()
        {
            var now = _time.Elapsed;
            var seconds = _quick.SecondsShown(now);
            if (seconds != _seconds)
            {
                _seconds = seconds;
                OnPropertyChanged(nameof(UndoHelpText));
            }
            // Once the state leaves Offered, by running out or by being used or closed, the tick
            // and the ring stop together and the help text drops the seconds.
            if (_quick.State(now) != QuickUndoState.Offered)
            {
                _tick.Stop(); // no longer counting — no further ring work.
                RingVisible = false;
                OnPropertyChanged(nameof(UndoHelpText));
            }
        }
    }
}
