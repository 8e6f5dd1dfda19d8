/*
 * Wraps one library entry for display: the constructor derives a readable name, an optional
 * collection label and a page link once, while flags and hashes are read live from the entry's
 * cursor map. Selection, applied state, status text, thumbnails and previews are set from outside
 * and raise change notifications through SetProperty.
 */
using MelleVel.App.Logic;
using MelleVel.Core.Library;
using System;
using System.Globalization;
using System.Windows.Media;

namespace MelleVel.App.Presentation;

// View model for one library entry.
internal sealed class LibraryItemViewModel : ObservableObject
{
    /// <summary>
    /// Length limit passed to DisplayText.Clean for both the name and the collection label.
    /// </summary>
    private const int MaxNameLength = 60;

    private bool _isApplied;
    private bool _isSelected;
    private ImageSource? _arrowThumb;
    private ImageSource? _handThumb;
    private CursorPreviewViewModel? _arrowPreview;
    private CursorPreviewViewModel? _handPreview;
    private string _statusText = "";

    public LibraryItemViewModel(LibraryEntry entry, bool isApplied)
    {
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
        _isApplied = isApplied;

        // Falls back from Name to NameEn to the id, so an entry with id 42 whose two names both
        // clean to empty shows as "#42".
        string name = DisplayText.Clean(entry.Name, MaxNameLength);
        if (name.Length == 0)
        {
            name = DisplayText.Clean(entry.NameEn, MaxNameLength);
        }
        Name = name.Length == 0
            ? "#" + entry.Id.ToString(CultureInfo.InvariantCulture)
            : name;
        Collection = DisplayText.Clean(entry.Collection?.Name, MaxNameLength);

        // PageUri stays null when TryGetPageUrl rejects the link, and HasPage then reports false.
        PageUri = SiteLinks.TryGetPageUrl(entry.PageUrl, out Uri? page) ? page : null;
    }

    public LibraryEntry Entry { get; }
    public long Id => Entry.Id;
    public string Name { get; }
    public string Collection { get; }
    public bool HasCollection => Collection.Length > 0;
    public bool IsOffline => !Entry.AvailableOnline;
    public bool HasArrow => Entry.Cursors.ContainsKey(CursorRole.Arrow);
    public bool HasHand => Entry.Cursors.ContainsKey(CursorRole.Hand);
    public bool HasBothRoles => HasArrow && HasHand;
    public Uri? PageUri { get; }
    public bool HasPage => PageUri != null;
    /// <summary>
    /// Adds the collection only when a collection label exists, e.g. "Stars, Space"; otherwise
    /// returns just the name.
    /// </summary>
    public string AutomationName
    {
        get
        {
            if (!HasCollection)
            {
                return Name;
            }
            return Name + ", " + Collection;
        }
    }

    public bool IsApplied
    {
        get => _isApplied;
        set => SetProperty(ref _isApplied, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public string StatusText
    {
        get => _statusText;
        // Null is stored as an empty string, so StatusText never returns null.
        set => SetProperty(ref _statusText, value ?? "");
    }

    public string ShortName => KidsCopy.ShortName(Name, 2);

    public ImageSource? ArrowThumb
    {
        get => _arrowThumb;
        set => SetProperty(ref _arrowThumb, value);
    }

    public ImageSource? HandThumb
    {
        get => _handThumb;
        set => SetProperty(ref _handThumb, value);
    }

    public CursorPreviewViewModel? ArrowPreview
    {
        get => _arrowPreview;
        set => SetProperty(ref _arrowPreview, value);
    }

    public CursorPreviewViewModel? HandPreview
    {
        get => _handPreview;
        set => SetProperty(ref _handPreview, value);
    }

    /// <summary>
    /// Null when the entry has no arrow cursor; HandSha below follows the same rule for the hand
    /// role.
    /// </summary>
    public string? ArrowSha =>
        Entry.Cursors.TryGetValue(CursorRole.Arrow, out var c) ? c.Sha256 : null;

    public string? HandSha =>
        Entry.Cursors.TryGetValue(CursorRole.Hand, out var c) ? c.Sha256 : null;
}
