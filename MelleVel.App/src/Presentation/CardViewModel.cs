/*
 * Drives a single-card shell: Show swaps the displayed page and stage together and disposes the
 * page it replaces, while the info panel and Close command enable themselves from the stage and
 * the busy flag. HasInfo is computed from the stage, so every stage change raises its notification
 * and refreshes InfoCommand by hand.
 */
using MelleVel.App.Logic;

namespace MelleVel.App.Presentation;

/// <summary>View-independent state and command surface for the one-card shell.</summary>
internal sealed class CardViewModel : ObservableObject
{
    private readonly Action _close;
    private object? _page;
    private CardStage _stage;
    private bool _isInfoOpen;
    private bool _isBusy;
    private UiStrings _s;

    public CardViewModel(UiStrings strings, Action close)
    {
        _s = strings ?? throw new ArgumentNullException(nameof(strings));
        _close = close ?? throw new ArgumentNullException(nameof(close));
        CloseCommand = new RelayCommand(() => _close(), () => !IsBusy);
        InfoCommand = new RelayCommand(() => IsInfoOpen = !IsInfoOpen, () => HasInfo);
    }

    public UiStrings S { get => _s; set => SetProperty(ref _s, value); }
    public object? Page
    {
        get => _page;
        private set => SetProperty(ref _page, value);
    }

    public CardStage Stage
    {
        get => _stage;
        private set => SetProperty(ref _stage, value);
    }

    public bool HasInfo =>
        _stage is not (CardStage.Done or CardStage.Undoing or CardStage.Starting);

    public bool IsInfoOpen
    {
        get => _isInfoOpen;
        set
        {
            // Opening is refused while the stage offers no info, so a bound toggle snaps back to
            // closed.
            if (value && !HasInfo) value = false;
            SetProperty(ref _isInfoOpen, value);
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            // Close is disabled while busy; SetProperty returns true only on a real change, so the
            // command is re-queried just then.
            if (SetProperty(ref _isBusy, value))
                CloseCommand.RaiseCanExecuteChanged();
        }
    }

    public RelayCommand CloseCommand { get; }
    public RelayCommand InfoCommand { get; }

    public void Show(CardStage stage, object page)
    {
        object? previous = _page;
        // The info panel is closed before the switch, so it never stays open over a new page.
        IsInfoOpen = false;
        Stage = stage;
        Page = page ?? throw new ArgumentNullException(nameof(page));
        OnPropertyChanged(nameof(HasInfo));
        InfoCommand.RaiseCanExecuteChanged();
        // A replaced page is disposed so that resources it owns do not outlive it.
        if (previous is not null && !ReferenceEquals(previous, page) && previous is IDisposable d)
            d.Dispose();
    }

    public void SetStage(CardStage stage)
    {
        Stage = stage;
        OnPropertyChanged(nameof(HasInfo));
        InfoCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Disposes the current page but leaves it in Page.
    /// </summary>
    public void DisposePage()
    {
        if (_page is IDisposable d)
            d.Dispose();
    }
}
