/*
 * Backs a confirmation card that asks whether to apply a cursor pair or a trail preset, built
 * through one of three factories: Loading for a placeholder, ForPair or ForTrail for a real
 * choice. The Apply command stays disabled until an arming gate reports armed. The gate is fed by
 * SetPresence with visibility and activity flags, and by a 40 ms dispatcher timer, both reading
 * one shared stopwatch. Apply is also held back while loading, blocked, applying or after Dispose.
 * Card text is split lazily into word-budgeted info pages that next and previous commands step
 * through. For pairs, size changes go to both previews and to the scale callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Threading;
using MelleVel.App.Logic;
using MelleVel.Core.Library;
using MelleVel.Core.Trails;

namespace MelleVel.App.Presentation
{
    internal sealed class ConfirmApplyViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Length cap passed to DisplayText.Clean for entry names, trail names and collection
        /// titles.
        /// </summary>
        private const int MaxNameLength = 60;
        /// <summary>
        /// Only SetPresence and OnArmTick feed the gate; IsArmed and CanApplyNow read its result.
        /// </summary>
        private readonly ArmingGate _gate = new ArmingGate();
        private readonly Action _apply;
        private readonly Action _cancel;
        private readonly Action<double> _scaleChanged;
        /// <summary>
        /// Started when the model is built; its elapsed time is the clock every gate call receives.
        /// </summary>
        private readonly Stopwatch _time = Stopwatch.StartNew();
        /// <summary>
        /// Created on the first arming start and reused afterwards; stopped when arming completes,
        /// is interrupted, or the model is disposed.
        /// </summary>
        private DispatcherTimer _armTimer;
        private double _artScale;
        private bool _isApplying;
        private byte[] _tryArrow;
        private byte[] _tryHand;
        private bool _disposed;
        /// <summary>
        /// Built on the first read of InfoPages and cached from then on.
        /// </summary>
        private IReadOnlyList<CardInfoPage> _infoPages;
        private int _infoPageIndex;
        private RelayCommand _nextInfoPage;
        private RelayCommand _previousInfoPage;

        /// <summary>
        /// Raised when the gate reports that arming has begun.
        /// </summary>
        public event EventHandler ArmingStarted;
        /// <summary>
        /// Raised when counting stops without the gate becoming armed.
        /// </summary>
        public event EventHandler ArmingInterrupted;

        public string ShortName { get; private set; } = "";
        public string FullName { get; private set; } = "";
        public string ChangeText { get; private set; } = "";

        /// <summary>
        /// Private, so every instance comes from a factory; apply and cancel are required, while
        /// scaleChanged may be null because Loading and ForTrail pass null.
        /// </summary>
        private ConfirmApplyViewModel(UiStrings strings, bool isTrail,
            Action apply, Action cancel, Action<double> scaleChanged)
        {
            S = strings ?? throw new ArgumentNullException(nameof(strings));
            IsTrail = isTrail;
            _apply = apply ?? throw new ArgumentNullException(nameof(apply));
            _cancel = cancel ?? throw new ArgumentNullException(nameof(cancel));
            _scaleChanged = scaleChanged;
            // Execute rechecks CanApplyNow, so an invocation that skipped CanExecute still cannot
            // apply early.
            ApplyCommand = new RelayCommand(() => { if (CanApplyNow) _apply(); },
                () => CanApplyNow);
            // Cancel works in every state except while applying, including loading and blocked
            // cards.
            CancelCommand = new RelayCommand(() => _cancel(), () => !IsApplying);
        }

        public UiStrings S { get; }

        public bool IsTrail { get; }
        public bool IsPair => !IsTrail;

        public bool IsLoading { get; private set; }
        public bool IsReady => !IsLoading;
        public bool ShowTrailDemo => IsTrail && !IsLoading;
        /// <summary>
        /// Only ForTrail sets a reason; a blocked card hides Yes and cannot arm.
        /// </summary>
        public bool IsBlocked => BlockedReason != null;
        public string BlockedReason { get; private set; }
        public bool ShowYes => !IsBlocked;
        public string Question => IsTrail ? S.KidsTrailQuestion : S.KidsConfirmQuestion;

        /// <summary>
        /// A blocked card has no Yes button, so the other button reads as Close instead of No.
        /// </summary>
        public string SecondaryLabel => IsBlocked ? S.KidsClose : S.KidsNo;

        public string TrailPresetId { get; private set; }

        public TrailPreset TrailPreset { get; private set; }
        /// <summary>
        /// Both trail demo flags ignore blocking, and ForTrail drops the preset for blocked trails,
        /// so a blocked trail always shows the fallback demo.
        /// </summary>
        public bool ShowTrailLivePreview => ShowTrailDemo && TrailPreset != null;
        public bool ShowTrailFallbackDemo => ShowTrailDemo && TrailPreset == null;
        public bool ShowPairTryZone => IsPair && ShowYes;
        public bool ShowTrailTryZone => IsTrail && ShowYes && !IsLoading;

        public CursorPreviewViewModel Arrow { get; private set; }
        public CursorPreviewViewModel Hand { get; private set; }

        public bool ChangesArrow { get; private set; }
        public bool ChangesHand { get; private set; }

        /// <summary>
        /// Filled from outside through SetTryCursors; SetProperty raises the change notification
        /// for the view.
        /// </summary>
        public byte[] TryArrowCursor
        {
            get => _tryArrow;
            private set => SetProperty(ref _tryArrow, value);
        }

        public byte[] TryHandCursor
        {
            get => _tryHand;
            private set => SetProperty(ref _tryHand, value);
        }

        public string Notice { get; private set; }
        public bool HasNotice => !string.IsNullOrEmpty(Notice);

        public string CollectionText { get; private set; }
        public bool HasCollection => !string.IsNullOrEmpty(CollectionText);

        public string SuggestedText { get; private set; }
        public bool HasSuggestion => !string.IsNullOrEmpty(SuggestedText);

        public string DetailsText => IsTrail ? S.KidsTrailDetails : S.ConfirmLimits;

        public IReadOnlyList<CardInfoPage> InfoPages
            => _infoPages ?? (_infoPages = BuildInfoPages());

        public bool HasInfoPages => InfoPages.Count > 0;
        public bool HasManyInfoPages => InfoPages.Count > 1;
        /// <summary>
        /// The setter clamps to 0..Count-1 (0 with no pages), e.g. 5 with three pages becomes 2; an
        /// unchanged index does nothing, otherwise page flags, position text and both navigation
        /// commands are refreshed.
        /// </summary>
        public int InfoPageIndex
        {
            get => _infoPageIndex;
            set
            {
                int next = InfoPages.Count == 0
                    ? 0
                    : Math.Max(0, Math.Min(InfoPages.Count - 1, value));
                if (next == _infoPageIndex) return;
                _infoPageIndex = next;
                MarkCurrentInfoPage();
                OnPropertyChanged(nameof(InfoPageIndex));
                OnPropertyChanged(nameof(CurrentInfoPage));
                OnPropertyChanged(nameof(InfoPagePosition));
                NextInfoPageCommand.RaiseCanExecuteChanged();
                PreviousInfoPageCommand.RaiseCanExecuteChanged();
            }
        }
        public CardInfoPage CurrentInfoPage
            => InfoPages.Count == 0 ? null : InfoPages[_infoPageIndex];
        /// <summary>
        /// One-based for display, e.g. index 0 of three pages formats with 1 and 3.
        /// </summary>
        public string InfoPagePosition
            => S.Format(S.KidsInfoPageFormat, _infoPageIndex + 1, InfoPages.Count);
        /// <summary>
        /// Created on first use; enabled only while a later page exists, and the clamped setter
        /// keeps it in range.
        /// </summary>
        public RelayCommand NextInfoPageCommand => _nextInfoPage ?? (
            _nextInfoPage = new RelayCommand(
                () => InfoPageIndex = _infoPageIndex + 1,
                () => _infoPageIndex + 1 < InfoPages.Count));
        public RelayCommand PreviousInfoPageCommand => _previousInfoPage ?? (
            _previousInfoPage = new RelayCommand(
                () => InfoPageIndex = _infoPageIndex - 1,
                () => _infoPageIndex > 0));

        public double ArtScale => _artScale;
        public double SizePercent
        {
            get => _artScale * 100;
            // The percent goes through ArtScaleChoice.FromPercent first, so the stored scale is
            // whatever that maps to, not necessarily the value given.
            set => SetScale(ArtScaleChoice.FromPercent(value));
        }
        public string SizeText => ArtScaleChoice.Label(_artScale);
        /// <summary>
        /// Setting true selects the scale; setting false is ignored, so unchecking one option never
        /// changes the scale.
        /// </summary>
        public bool IsScale100 { get => Same(1.0); set { if (value) SetScale(1.0); } }
        public bool IsScale75 { get => Same(0.75); set { if (value) SetScale(0.75); } }
        public bool IsScale50 { get => Same(0.5); set { if (value) SetScale(0.5); } }

        public RelayCommand ApplyCommand { get; }
        public RelayCommand CancelCommand { get; }

        public bool IsArmed => _gate.IsArmed;

        public bool IsApplying
        {
            get => _isApplying;
            set
            {
                // SetProperty returns false for an unchanged value, which skips the dependent
                // notifications.
                if (!SetProperty(ref _isApplying, value)) return;
                OnPropertyChanged(nameof(IsIdle));
                ApplyCommand.RaiseCanExecuteChanged();
                CancelCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The single condition for Apply, used by both CanExecute and the execute body.
        /// </summary>
        private bool CanApplyNow => !_disposed && !IsLoading && !IsBlocked && !IsApplying && _gate.IsArmed;

        public bool IsIdle => !IsApplying;

        /// <summary>
        /// Placeholder with a no-op apply; IsLoading is only ever set here, so SetPresence ignores
        /// this card and Apply stays off for its lifetime.
        /// </summary>
        public static ConfirmApplyViewModel Loading(UiStrings strings, bool isTrail, Action cancel)
        {
            var model = new ConfirmApplyViewModel(strings, isTrail,
                () => { }, cancel ?? throw new ArgumentNullException(nameof(cancel)), null);
            model.IsLoading = true;
            return model;
        }

        public static ConfirmApplyViewModel ForPair(UiStrings strings, LibraryEntry entry,
            IReadOnlyList<CursorRole> roles, string notice, bool fromLink, double artScale,
            CursorPreviewViewModel arrow, CursorPreviewViewModel hand,
            Action apply, Action cancel, Action<double> scaleChanged)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            if (roles == null) throw new ArgumentNullException(nameof(roles));
            // Pairs must supply a scale callback, unlike the other two factories.
            var model = new ConfirmApplyViewModel(strings, false, apply, cancel, scaleChanged ?? throw new ArgumentNullException(nameof(scaleChanged)));

            bool en = strings.Language == UiLanguage.English;
            // Name choice: the UI language's name, then the other language's, then "#" plus the
            // id, e.g. id 42 with both names empty gives "#42".
            string full = DisplayText.Clean(en ? entry.NameEn : entry.Name, MaxNameLength);
            if (full.Length == 0) full = DisplayText.Clean(en ? entry.Name : entry.NameEn, MaxNameLength);
            model.FullName = full.Length > 0 ? full : "#" + entry.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            model.ShortName = KidsCopy.ShortName(model.FullName, 2);
            // An empty cleaned collection name leaves CollectionText null, which makes
            // HasCollection false and keeps it off the title page.
            string collection = DisplayText.Clean(entry.Collection?.Name, MaxNameLength);
            model.CollectionText = collection.Length > 0
                ? strings.Format(strings.ConfirmCollectionFormat, collection) : null;

            model.Notice = notice;
            model.SuggestedText = fromLink ? strings.KidsSuggestedByWebsite : null;
            model.ChangeText = RoleSelection.DescribeChange(roles, strings);

            model.ChangesArrow = Contains(roles, CursorRole.Arrow);
            model.ChangesHand = Contains(roles, CursorRole.Hand);
            model.Arrow = arrow ?? throw new ArgumentNullException(nameof(arrow));
            model.Hand = hand ?? throw new ArgumentNullException(nameof(hand));
            // The scale is validated once here and pushed to both previews, so they start in step
            // with the model.
            model._artScale = ArtScaleChoice.ValidOrDefault(artScale);
            // Each preview learns whether its role is part of this change.
            arrow.IsIncluded = model.ChangesArrow;
            hand.IsIncluded = model.ChangesHand;
            arrow.SetArtScale(model._artScale);
            hand.SetArtScale(model._artScale);
            return model;
        }

        public static ConfirmApplyViewModel ForTrail(UiStrings strings, string presetId,
            string name, string blockedReason, bool fromLink, Action apply, Action cancel,
            TrailPreset preset = null)
        {
            var model = new ConfirmApplyViewModel(strings, true, apply, cancel ?? throw new ArgumentNullException(nameof(cancel)), null);
            string full = DisplayText.Clean(name, MaxNameLength);
            // Falls back to "#" plus the preset id when the cleaned name is empty.
            model.FullName = full.Length > 0 ? full : "#" + presetId;
            model.ShortName = KidsCopy.ShortName(model.FullName, 2);
            model.TrailPresetId = presetId;
            model.BlockedReason = blockedReason;
            model.TrailPreset = blockedReason == null ? preset : null;
            model.SuggestedText = fromLink ? strings.KidsSuggestedByWebsite : null;
            return model;
        }

        public void SetTryCursors(byte[] arrow, byte[] hand)
        {
            TryArrowCursor = arrow;
            TryHandCursor = hand;
        }

        /// <summary>
        /// Ignored when disposed, loading or blocked. When Update reports a start, the timer runs
        /// and ArmingStarted fires. If counting stopped without arming, the timer stops and
        /// ArmingInterrupted fires.
        /// </summary>
        public void SetPresence(bool visible, bool active)
        {
            if (_disposed || IsLoading || IsBlocked) return;
            // Read before Update so a transition out of counting can be detected afterwards.
            bool wasCounting = _gate.IsCounting;
            if (_gate.Update(visible, active, _time.Elapsed))
            {
                StartTimer();
                ArmingStarted?.Invoke(this, EventArgs.Empty);
            }
            else if (wasCounting && !_gate.IsCounting && !_gate.IsArmed)
            {
                _armTimer?.Stop();
                ArmingInterrupted?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// A second call does nothing. Apply is re-queried so the view sees it disabled.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _armTimer?.Stop();
            ApplyCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// The timer is created once with a 40 ms interval on the dispatcher; later calls only
        /// restart it.
        /// </summary>
        private void StartTimer()
        {
            if (_armTimer == null)
            {
                _armTimer = new DispatcherTimer(DispatcherPriority.Normal)
                {
                    Interval = TimeSpan.FromMilliseconds(40)
                };
                _armTimer.Tick += (_, __) => OnArmTick();
            }
            _armTimer.Start();
        }

        /// <summary>
        /// Each tick passes the elapsed time to the gate. A true result announces IsArmed,
        /// re-queries Apply and stops the timer. Otherwise the timer stops once the gate is no
        /// longer counting, so it does not tick idly.
        /// </summary>
        private void OnArmTick()
        {
            if (_gate.Tick(_time.Elapsed))
            {
                _armTimer?.Stop();
                OnPropertyChanged(nameof(IsArmed));
                ApplyCommand.RaiseCanExecuteChanged();
                return;
            }
            if (!_gate.IsCounting) _armTimer?.Stop();
        }

        /// <summary>
        /// Ignored while applying, for trails, and for a scale equal within 1e-9. Otherwise both
        /// previews, every scale-dependent property and the callback are updated.
        /// </summary>
        private void SetScale(double scale)
        {
            if (IsApplying || Same(scale) || IsTrail) return;
            _artScale = scale;
            Arrow?.SetArtScale(scale);
            Hand?.SetArtScale(scale);
            OnPropertyChanged(nameof(IsScale100));
            OnPropertyChanged(nameof(IsScale75));
            OnPropertyChanged(nameof(IsScale50));
            OnPropertyChanged(nameof(ArtScale));
            OnPropertyChanged(nameof(SizePercent));
            OnPropertyChanged(nameof(SizeText));
            _scaleChanged?.Invoke(scale);
        }

        /// <summary>
        /// A tolerance instead of exact equality, so scales that differ only by rounding still
        /// match the same option.
        /// </summary>
        private bool Same(double scale) => Math.Abs(_artScale - scale) < 0.000000001;

        /// <summary>
        /// Page order: name (and collection) pages, the first flagged as title; a picture-size page
        /// for pairs; then detail pages from change text, notice, suggestion and details. The first
        /// page starts as current.
        /// </summary>
        private IReadOnlyList<CardInfoPage> BuildInfoPages()
        {
            int wordsPerPage = InfoPageWordBudget;
            var pages = new List<CardInfoPage>();
            // Name and collection are paginated as one source so they flow onto the same pages.
            string firstSource = HasCollection ? FullName + "\n" + CollectionText : FullName;
            bool firstPage = true;
            foreach (string text in InfoDisclosure.Paginate(new[] { firstSource }, wordsPerPage))
            {
                pages.Add(CardInfoPage.Text(text, firstPage));
                firstPage = false;
            }
            if (IsPair) pages.Add(CardInfoPage.PictureSize());

            var detailSources = new List<string>();
            if (IsPair) detailSources.Add(ChangeText);
            if (HasNotice) detailSources.Add(Notice);
            if (HasSuggestion) detailSources.Add(SuggestedText);
            detailSources.Add(DetailsText);
            foreach (string text in InfoDisclosure.Paginate(detailSources, wordsPerPage))
                pages.Add(CardInfoPage.Text(text));
            if (pages.Count > 0) pages[0].IsCurrent = true;
            return pages;
        }

        /// <summary>
        /// Page budget is MaxWords minus the words on both buttons, where a blocked reason replaces
        /// Yes; never below 4. For example, if MaxWords were 12 and each button had one word, pages
        /// get 10 words.
        /// </summary>
        private int InfoPageWordBudget
        {
            get
            {
                int buttonWords = InfoDisclosure.CountWords(SecondaryLabel)
                    + InfoDisclosure.CountWords(IsBlocked ? BlockedReason : S.KidsYes);
                const int targetWords = InfoDisclosure.MaxWords;
                const int minimumReadableWords = 4;
                int remaining = targetWords - buttonWords;
                return remaining < minimumReadableWords
                    ? minimumReadableWords : remaining;
            }
        }

        /// <summary>
        /// Flags exactly the page at the current index and clears the rest.
        /// </summary>
        private void MarkCurrentInfoPage()
        {
            IReadOnlyList<CardInfoPage> pages = InfoPages;
            for (int i = 0; i < pages.Count; i++) pages[i].IsCurrent = i == _infoPageIndex;
        }

        /// <summary>
        /// Linear scan that returns true on the first matching role.
        /// </summary>
        private static bool Contains(IReadOnlyList<CursorRole> roles, CursorRole role)
        {
            foreach (CursorRole candidate in roles)
                if (candidate == role) return true;
            return false;
        }
    }

    /// <summary>
    /// One info page: text (optionally the title page) or the picture-size page with an empty body;
    /// IsCurrent is observable so the view can follow which page is shown.
    /// </summary>
    internal sealed class CardInfoPage : ObservableObject
    {
        private bool _isCurrent;

        private CardInfoPage(string text, bool pictureSize, bool isTitle)
        {
            // Null becomes empty so HasBody can read Length without a null check.
            Body = text ?? "";
            IsPictureSize = pictureSize;
            IsTitle = isTitle;
        }

        public static CardInfoPage Text(string text, bool isTitle = false)
            => new CardInfoPage(text, false, isTitle);
        public static CardInfoPage PictureSize() => new CardInfoPage(null, true, false);
        public bool IsTitle { get; }
        public string Body { get; }
        public bool HasBody => Body.Length > 0;
        public bool IsPictureSize { get; }
        public bool IsCurrent { get => _isCurrent; set => SetProperty(ref _isCurrent, value); }
    }
}
