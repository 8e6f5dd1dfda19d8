using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using MelleVel.App.Imaging;
using MelleVel.App.Logic;
using MelleVel.Core.Library;
using MelleVel.Core.Links;
using MelleVel.Core.Scheme;
using MelleVel.Windows;

namespace MelleVel.App.Presentation;

// The library: categories, search, paging, the item page, apply through the card, and remove with undo.
internal sealed partial class MainViewModel
{
    private const int ThumbSize = 64;
    // A card's frame on the item page, the same default the card uses.
    private const int PreviewFrameSize = 32;

    private IReadOnlyList<LibraryEntry> _entries = Array.Empty<LibraryEntry>();
    private readonly Dictionary<long, LibraryItemViewModel> _items = new();
    // Thumbnails by id and image hash, so a reread does not decode the pictures again.
    private readonly Dictionary<string, ImageSource?> _thumbs = new();
    // Removed pairs held back while their toast still offers an undo.
    private readonly HashSet<long> _pendingRemovals = new();
    // Removals committed so far, which the exit waits for with the settings.
    private Task _removals = Task.CompletedTask;
    private IReadOnlyList<long> _visibleIds = Array.Empty<long>();
    private int _loadVersion;
    private bool _hasProblems;
    private LibraryCategoryViewModel? _selectedCategory;
    private string _searchText = "";
    private int _shownCount = LibraryFilter.PageSize;
    private int _matchCount;
    private LibraryItemViewModel? _selectedItem;
    private double _dpiScale = 1;

    private void InitializeLibrary()
    {
        Categories = new ObservableCollection<LibraryCategoryViewModel>();
        LibraryItems = new ObservableCollection<LibraryItemViewModel>();
        LoadMoreCommand = new RelayCommand(() => { _shownCount += LibraryFilter.PageSize; Refilter(); }, () => HasMoreItems);
        OpenItemCommand = new RelayCommand(p => { if (p is LibraryItemViewModel item) OpenItem(item); });
        ApplyPairCommand = new RelayCommand(p => Confirm(p, ApplyMode.Both));
        ApplyArrowCommand = new RelayCommand(p => Confirm(p, ApplyMode.Arrow));
        ApplyHandCommand = new RelayCommand(p => Confirm(p, ApplyMode.Hand));
        RemoveCommand = new RelayCommand(p => { if (ItemOf(p) is { } item) Remove(item); });
        OpenOnSiteCommand = new RelayCommand(p => { if (ItemOf(p)?.PageUri is { } page) OpenUrl(page.AbsoluteUri); });
        EditCursorCommand = new RelayCommand(p => { if (p is CursorRole role && _selectedItem is { } item) EditCursor(item.Entry, role); });
    }

    // -------------------------------------------------------- catalogue ---

    /// <summary>Latest, then each collection, then Other when some pairs have none.</summary>
    public ObservableCollection<LibraryCategoryViewModel> Categories { get; private set; } = null!;

    public LibraryCategoryViewModel? SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            if (!SetProperty(ref _selectedCategory, value)) return;
            _shownCount = LibraryFilter.PageSize;
            Refilter();
        }
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (!SetProperty(ref _searchText, value ?? "")) return;
            _shownCount = LibraryFilter.PageSize;
            Refilter();
        }
    }

    /// <summary>The items shown: the category and search, up to the pages loaded so far.</summary>
    public ObservableCollection<LibraryItemViewModel> LibraryItems { get; private set; } = null!;

    public string LibraryCountText => S.PairCount(_visibleIds.Count);

    /// <summary>"20 of 45", for the search results.</summary>
    public string LibraryShownText => S.Format(S.FluentLibraryShownFormat, LibraryItems.Count, _matchCount);

    public bool HasMoreItems => LibraryItems.Count < _matchCount;

    public bool IsLibraryEmpty => _visibleIds.Count == 0;

    public bool HasNoResults => !IsLibraryEmpty && _matchCount == 0;

    /// <summary>Some saved pairs could not be read and were left out.</summary>
    public bool HasLibraryProblems => _hasProblems;

    public ICommand LoadMoreCommand { get; private set; } = null!;

    // ------------------------------------------------------------ items ---

    /// <summary>The pair on the item page.</summary>
    public LibraryItemViewModel? SelectedItem
    {
        get => _selectedItem;
        set
        {
            var old = _selectedItem;
            if (!SetProperty(ref _selectedItem, value)) return;
            if (old != null)
            {
                old.ArrowPreview = null;
                old.HandPreview = null;
            }
            if (value != null) BuildPreviews(value);
            OnPropertyChanged(nameof(SelectedItemTitle));
        }
    }

    public string SelectedItemTitle =>
        _selectedItem == null ? "" : S.Format(S.HomeItemTitleFormat, _selectedItem.Name);

    /// <summary>Parameter: the item; shows it on the item page.</summary>
    public ICommand OpenItemCommand { get; private set; } = null!;

    /// <summary>Parameter: the item, or none for the selected one. Each opens the card first.</summary>
    public ICommand ApplyPairCommand { get; private set; } = null!;

    public ICommand ApplyArrowCommand { get; private set; } = null!;

    public ICommand ApplyHandCommand { get; private set; } = null!;

    /// <summary>Removes at once from the page; the toast's undo brings it back.</summary>
    public ICommand RemoveCommand { get; private set; } = null!;

    public ICommand OpenOnSiteCommand { get; private set; } = null!;

    /// <summary>Parameter: the role; opens the art editor for that cursor of the pair on the item page.</summary>
    public ICommand EditCursorCommand { get; private set; } = null!;

    private void OpenItem(LibraryItemViewModel item)
    {
        SelectedItem = item;
        ShowGrownUps(GrownUpsPage.Item);
    }

    private LibraryItemViewModel? ItemOf(object? parameter) =>
        parameter as LibraryItemViewModel ?? _selectedItem;

    private void Confirm(object? parameter, ApplyMode mode)
    {
        // The card works out the roles, and says so when the pair lacks the one asked for.
        if (ItemOf(parameter) is { } item) _env.Cards.ConfirmEntry(item.Entry, mode);
    }

    private void EditCursor(LibraryEntry entry, CursorRole role)
    {
        // No master also covers a role the pair does not have.
        if (PreviewImages.TryLoadMaster(_services.Library, _services.Png, entry, role) is not { } master) return;
        var store = new CursorEditStore(_services.Paths);
        // Apply saves the edit, then the usual card shows the edited cursor and Yes writes it.
        _env.Dialogs.ShowCursorEditor(new CursorArtEditor(entry, role, master, store.Load(entry, role), S, editor =>
        {
            try
            {
                store.Save(entry, role, editor.Edit);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                ShowMessage(OutcomePresenter.ForException(ex, S));
                return;
            }
            editor.MarkSaved();
            _env.Cards.ConfirmEntry(entry, role == CursorRole.Arrow ? ApplyMode.Arrow : ApplyMode.Hand);
        }));
    }

    private LibraryItemViewModel? Find(long? id) =>
        id is { } key && _items.TryGetValue(key, out var item) && !_pendingRemovals.Contains(key) ? item : null;

    // ----------------------------------------------------------- remove ---

    private void Remove(LibraryItemViewModel item)
    {
        if (!_pendingRemovals.Add(item.Id)) return;
        if (ReferenceEquals(_selectedItem, item))
        {
            SelectedItem = null;
            if (_isGrownUps && _page == GrownUpsPage.Item) ShowGrownUps(GrownUpsPage.Library);
        }
        RebuildViews();
        var id = item.Id;
        _env.Cards.ShowToast(
            ToastKind.Removed,
            undo: () =>
            {
                if (_pendingRemovals.Remove(id)) RebuildViews();
                return Task.CompletedTask;
            },
            expired: () => CommitRemoval(id));
    }

    /// <summary>Removes every pair still held for an undo, now.</summary>
    public void CommitPendingRemovalsNow()
    {
        foreach (var id in _pendingRemovals.ToList())
        {
            CommitRemoval(id);
        }
    }

    private void CommitRemoval(long id) => _removals = Task.WhenAll(_removals, CommitRemovalAsync(id));

    private async Task CommitRemovalAsync(long id)
    {
        // Already undone, or already on its way.
        if (!_pendingRemovals.Remove(id) || _env.IsScreenshotMode) return;
        var library = _services.Library;
        _changing++;
        ChangingChanged();
        try
        {
            await _env.Queue.Enqueue(() => Task.Run(() => { library.Remove(id); })).ConfigureAwait(true);
            _settings.RecentPairIds = RecentPairs.Forget(_settings.RecentPairIds, id);
            SaveSettings();
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            ShowMessage(new MessageContent(Tone.Error, S.KidsError, S.RemoveFailed, ex.Message));
        }
        finally
        {
            _changing--;
            ChangingChanged();
        }
        RefreshAfterExternalChange();
    }

    // ------------------------------------------------------------- load ---

    private async Task LoadAsync()
    {
        var version = ++_loadVersion;
        var services = _services;
        var scene = _scene;
        var known = new HashSet<string>(_thumbs.Keys);
        LibrarySnapshot snapshot;
        try
        {
            snapshot = await Task.Run(() => LibrarySnapshot.Read(services, scene, known)).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            if (version == _loadVersion) ShowMessage(OutcomePresenter.ForException(ex, S));
            return;
        }
        // Only the newest read lands; an older one that finishes late is dropped.
        if (_disposed || version != _loadVersion) return;

        foreach (var thumb in snapshot.Thumbs) _thumbs[thumb.Key] = thumb.Value;
        _entries = snapshot.Entries;
        _hasProblems = snapshot.HasProblems;
        var applied = snapshot.Status == null
            ? new HashSet<long>()
            : new HashSet<long>(StatusPresenter.AppliedPairIds(snapshot.Status));
        var selectedId = _selectedItem?.Id;
        _items.Clear();
        foreach (var entry in _entries)
        {
            var item = new LibraryItemViewModel(entry, applied.Contains(entry.Id))
            {
                ArrowThumb = Thumb(entry, CursorRole.Arrow),
                HandThumb = Thumb(entry, CursorRole.Hand),
            };
            item.StatusText = Badge(item);
            _items[entry.Id] = item;
        }
        RememberApplied(snapshot.Status);
        SetStatus(snapshot.Status);
        RebuildViews();

        // The item page keeps its pair across a reread; a capture of it shows the first pair.
        var selectId = selectedId ?? (_scene.Page == GrownUpsPage.Item ? _visibleIds.FirstOrDefault() : (long?)null);
        // The old item objects are gone, so the field is cleared without touching them.
        _selectedItem = null;
        SelectedItem = Find(selectId);
        if (_selectedItem == null)
        {
            OnPropertyChanged(nameof(SelectedItem));
            OnPropertyChanged(nameof(SelectedItemTitle));
        }
    }

    /// <summary>The item's badge: in use now, or kept from a pair the site no longer offers.</summary>
    private string Badge(LibraryItemViewModel item) =>
        item.IsApplied ? _s.BadgeApplied : item.IsOffline ? _s.BadgeOffline : "";

    private ImageSource? Thumb(LibraryEntry entry, CursorRole role) =>
        entry.Cursors.TryGetValue(role, out var cursor) && _thumbs.TryGetValue(ThumbKey(entry.Id, cursor.Sha256), out var thumb)
            ? thumb
            : null;

    private static string ThumbKey(long id, string sha256) => id + ":" + sha256;

    /// <summary>Categories, the shown page, the recent row and the status card's rows, from the current items.</summary>
    private void RebuildViews()
    {
        _visibleIds = _entries.Where(e => !_pendingRemovals.Contains(e.Id)).Select(e => e.Id).ToList();
        RebuildCategories();
        Refilter();
        RebuildRecent();
        OnPropertyChanged(nameof(YourArrow));
        OnPropertyChanged(nameof(YourHand));
        OnPropertyChanged(nameof(LibraryCountText));
        OnPropertyChanged(nameof(IsLibraryEmpty));
        OnPropertyChanged(nameof(HasLibraryProblems));
    }

    private void RebuildCategories()
    {
        var visible = _entries.Where(e => !_pendingRemovals.Contains(e.Id)).ToList();
        var selected = _selectedCategory;
        // Clearing makes the list write null into SelectedCategory, which starts the first page
        // again; a reread keeps the pages already loaded.
        var shown = _shownCount;
        Categories.Clear();
        _shownCount = shown;
        if (visible.Count == 0)
        {
            _selectedCategory = null;
            OnPropertyChanged(nameof(SelectedCategory));
            return;
        }
        Categories.Add(new LibraryCategoryViewModel(null, S.FluentLatest, isLatest: true));
        foreach (var collection in LibraryFilter.Collections(visible))
        {
            Categories.Add(new LibraryCategoryViewModel(collection.Id, DisplayText.Clean(collection.Name, 60), isLatest: false));
        }
        if (visible.Any(e => e.Collection == null) && Categories.Count > 1)
        {
            Categories.Add(new LibraryCategoryViewModel(null, S.FluentOther, isLatest: false));
        }
        foreach (var category in Categories)
        {
            category.Count = visible.Count(e => LibraryFilter.InCategory(e, category.CollectionId, category.IsLatest));
        }
        // The same category stays chosen across a reread, else Latest.
        var again = selected == null
            ? null
            : Categories.FirstOrDefault(c => c.CollectionId == selected.CollectionId && c.IsLatest == selected.IsLatest);
        _selectedCategory = again ?? Categories[0];
        OnPropertyChanged(nameof(SelectedCategory));
    }

    private void Refilter()
    {
        var category = _selectedCategory;
        var matches = _entries
            .Where(e => !_pendingRemovals.Contains(e.Id))
            .Where(e => category == null || LibraryFilter.InCategory(e, category.CollectionId, category.IsLatest))
            .Where(e => LibraryFilter.Matches(e, _searchText))
            .ToList();
        _matchCount = matches.Count;
        LibraryItems.Clear();
        foreach (var entry in matches.Take(_shownCount))
        {
            if (Find(entry.Id) is { } item) LibraryItems.Add(item);
        }
        OnPropertyChanged(nameof(LibraryShownText));
        OnPropertyChanged(nameof(HasMoreItems));
        OnPropertyChanged(nameof(HasNoResults));
        ((RelayCommand)LoadMoreCommand).RaiseCanExecuteChanged();
    }

    private void RefreshLibraryTexts()
    {
        // Latest and Other are worded by the app; collection names come from the site.
        foreach (var category in Categories)
        {
            if (category.CollectionId == null) category.Name = category.IsLatest ? _s.FluentLatest : _s.FluentOther;
        }
        foreach (var item in _items.Values) item.StatusText = Badge(item);
        _selectedItem?.ArrowPreview?.SetStrings(_s);
        _selectedItem?.HandPreview?.SetStrings(_s);
    }

    // --------------------------------------------------------- previews ---

    private void BuildPreviews(LibraryItemViewModel item)
    {
        var entry = item.Entry;
        item.ArrowPreview = Preview(entry, CursorRole.Arrow);
        item.HandPreview = Preview(entry, CursorRole.Hand);
    }

    private CursorPreviewViewModel? Preview(LibraryEntry entry, CursorRole role)
    {
        if (!entry.Cursors.TryGetValue(role, out var cursor)) return null;
        var master = PreviewImages.TryLoadMaster(_services.Library, _services.Png, entry, role);
        return new CursorPreviewViewModel(role, master, cursor.Hotspot, PreviewFrameSize, ArtScale, _dpiScale, S);
    }

    private void OnArtScaleChanged()
    {
        _selectedItem?.ArrowPreview?.SetArtScale(ArtScale);
        _selectedItem?.HandPreview?.SetArtScale(ArtScale);
    }

    private void OnDpiScaleChanged()
    {
        _selectedItem?.ArrowPreview?.SetDpiScale(_dpiScale);
        _selectedItem?.HandPreview?.SetDpiScale(_dpiScale);
    }

    /// <summary>One read of the status, the library and the new thumbnails, off the UI thread.</summary>
    private sealed class LibrarySnapshot
    {
        public SchemeStatus? Status { get; private set; }
        public IReadOnlyList<LibraryEntry> Entries { get; private set; } = Array.Empty<LibraryEntry>();
        public bool HasProblems { get; private set; }
        public Dictionary<string, ImageSource?> Thumbs { get; } = new();

        public static LibrarySnapshot Read(WindowsServices services, HomeScreenshotOptions scene, HashSet<string> known)
        {
            var snapshot = new LibrarySnapshot
            {
                Status = scene.SimulatedStatus ?? services.SchemeService.GetStatus(),
            };
            // The empty-library scene shows no pairs at all.
            if (!scene.EmptyLibrary)
            {
                var listing = services.Library.ListEntries();
                snapshot.Entries = listing.Entries;
                snapshot.HasProblems = listing.Problems.Count > 0;
            }
            foreach (var entry in snapshot.Entries)
            {
                foreach (var cursor in entry.Cursors.Values)
                {
                    var key = ThumbKey(entry.Id, cursor.Sha256);
                    if (known.Contains(key) || snapshot.Thumbs.ContainsKey(key)) continue;
                    var master = PreviewImages.TryLoadMaster(services.Library, services.Png, entry, cursor.Role);
                    // Frozen, so the UI thread can use it.
                    snapshot.Thumbs[key] = master == null ? null : PreviewImages.CenteredThumbnail(master, ThumbSize);
                }
            }
            return snapshot;
        }
    }
}
