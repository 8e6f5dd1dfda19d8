/*
 * Code-behind for the trail effects page. It builds one tile per built-in preset, keeps one
 * editable draft per preset, refreshes the preview after a short pause in editing, autosaves
 * edited drafts through the operation queue, and re-applies a draft when its preset is the one
 * running. The enable toggle turns the selected draft on, or turns trails off, through the same
 * queue. Trail state changes and queue busy changes refresh the tiles, the toggle and which
 * controls are enabled, and these handlers are removed when the page unloads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using MelleVel.App.Logic;
using MelleVel.App.Presentation;
using MelleVel.Core.Api;

namespace MelleVel.App.Views;

internal sealed partial class TrailEditorPage
{
    private readonly MainViewModel _home;
    private readonly ITrailControl _trails;
    private readonly TrailCustomizationStore _store;
    private readonly OperationQueue _queue;
    private readonly bool _screenshot;
    /// <summary>
    /// The draft of the selected preset. After Select it is the same instance as
    /// _drafts[_selected].
    /// </summary>
    private TrailEditor? _editor;
    /// <summary>
    /// One editor per preset id, created the first time a tile is selected, so unsaved edits
    /// survive switching between tiles.
    /// </summary>
    private readonly Dictionary<int, TrailEditor> _drafts = new();
    /// <summary>
    /// The latest built manifest for each preset waiting to be saved. A newer edit overwrites the
    /// older entry for the same id, so only the last state of each draft is saved.
    /// </summary>
    private readonly Dictionary<int, TrailManifest> _pending = new();
    private readonly global::System.Windows.Threading.DispatcherTimer _previewTimer;
    private int _selected;
    /// <summary>
    /// True while Select fills the controls, so the opacity slider handler and DraftChanged do not
    /// treat those assignments as user edits.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True while code sets EnableTrail.IsChecked, so EnableTrailChanged ignores that change.
    /// </summary>
    private bool _syncingToggle;
    /// <summary>
    /// True while the PersistChangesAsync loop runs. It prevents a second loop and keeps the editor
    /// and catalogue enabled in BusyChanged.
    /// </summary>
    private bool _autoSaving;
    private readonly Dictionary<int, global::Wpf.Ui.Controls.Button> _tiles = new();
    private string T(string en, string uk) => _home.S.Localize(en, uk);
    /// <summary>
    /// Maps the known validation messages thrown by Build to localized text. Any other message is
    /// shown unchanged.
    /// </summary>
    private string ErrorText(string message) => message switch
    {
        "A palette supports up to 16 colors." => T(message, "Палітра підтримує до 16 кольорів."),
        "Use #RRGGBB or #AARRGGBB." => T(message, "Використовуйте #RRGGBB або #AARRGGBB."),
        _ => message,
    };
    /// <summary>Creates the effects page and selects the trail used at startup.</summary>
    public TrailEditorPage(MainViewModel home, ITrailControl trails, TrailCustomizationStore store,
        OperationQueue queue, bool screenshot)
    {
        _home = home;
        _trails = trails;
        _store = store;
        _queue = queue;
        _screenshot = screenshot;
        DataContext = home;
        InitializeComponent();
        _previewTimer = new(global::System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(160)
        };
        // The timer is one-shot. It stops itself before updating, so a burst of edits that restart
        // it gives one preview 160 ms after the last edit.
        _previewTimer.Tick += (_, _) => { _previewTimer.Stop(); UpdatePreview(); };
        PreviewHint.Text = T("Preview — move your pointer here", "Перегляд — порухайте курсором тут");
        TrailSwitchLabel.Text = T("Trail", "Трейл");
        global::System.Windows.Automation.AutomationProperties.SetName(EnableTrail,
            T("Enable trails", "Увімкнути трейли"));
        PaletteLabel.Text = T("Palette", "Палітра");
        AddColorButton.Content = T("+ Color", "+ Колір");
        DefaultColorsButton.Content = T("Original colors", "Оригінальні кольори");
        PaletteHelp.Text = T(
            "Click a color to edit it; × removes it. Rainbow modes generate their own colors. Single-color mode uses the first color.",
            "Натисніть колір, щоб змінити; × видаляє його. Режим веселки створює власні кольори. Одноколірний режим використовує перший колір.");
        OutlineLabel.Text = T("Shadow color", "Колір тіні");
        OutlineButton.Content = T("Choose color", "Обрати колір");
        OpacityLabel.Text = T("Shadow opacity", "Непрозорість тіні");
        foreach (var definition in global::MelleVel.Trails.Presets.BuiltInTrailPresets.All)
        {
            // The id is copied per iteration so each tile's Click handler selects its own preset.
            var id = definition.Id;
            var name = UiTranslationCatalog.Preset(
                home.S.Language, id.ToString(CultureInfo.InvariantCulture),
                definition.NameFor("en"), definition.NameFor("uk"));
            var tile = new global::Wpf.Ui.Controls.Button
            {
                Width = double.NaN,
                MinHeight = 0,
                Height = 44,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new(0, 0, 8, 6),
                Padding = new(14, 2, 14, 2),
                Content = new global::System.Windows.Controls.TextBlock
                {
                    Text = name,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 14
                },
            };
            global::System.Windows.Automation.AutomationProperties.SetName(tile, name);
            global::System.Windows.Automation.AutomationProperties.SetAutomationId(tile,
                "Effect_" + id.ToString(CultureInfo.InvariantCulture));
            // Exceptions from switching are caught inside SelectEffectAsync, so this async lambda
            // does not throw.
            tile.Click += async (_, _) => await SelectEffectAsync(id);
            _tiles.Add(id, tile);
            Catalogue.Children.Add(tile);
        }
        _trails.StateChanged += OnTrailStateChanged;
        _queue.BusyChanged += BusyChanged;
        // Unsubscribing here stops the trail control and queue from calling into a page that is no
        // longer loaded.
        Unloaded += (_, _) =>
        {
            _previewTimer.Stop();
            _trails.StateChanged -= OnTrailStateChanged;
            _queue.BusyChanged -= BusyChanged;
        };
        // The startup preset is DefaultPresetId only if it parses and has a tile. For example "7"
        // with a tile 7 gives 7, while "abc" or an id with no tile gives 1.
        var startup = int.TryParse(trails.DefaultPresetId, out var parsed) && _tiles.ContainsKey(parsed) ? parsed : 1;
        Select(startup);
        RefreshState();
        // Called once by hand to set the initial enabled state of the controls and the progress
        // bar.
        BusyChanged(this, EventArgs.Empty);
    }

    /// <summary>
    /// Selects the tile at once. Only when trails are running and this is not a screenshot run does
    /// it queue a switch to that preset's draft.
    /// </summary>
    private async Task SelectEffectAsync(int id)
    {
        Select(id);
        if (_screenshot || !_trails.GetState().IsOn)
        {
            return;
        }

        try
        {
            await _queue.Enqueue(async () =>
            {
                var current = _trails.GetState();
                // State is checked again inside the queued work because it may run after other
                // operations. If another tile was picked meanwhile, trails were turned off, or
                // this preset is already running, nothing is applied.
                if (_selected != id || !current.IsOn ||
                    current.PresetId == id.ToString(CultureInfo.InvariantCulture))
                {
                    return;
                }

                // The draft exists because Select, called above, creates it if it is missing.
                await _trails.TurnOnAsync(_drafts[id].Build());
            });
            RefreshState();
        }
        catch (Exception error)
        {
            Feedback.Text = T("Could not switch the trail: ", "Не вдалося змінити трейл: ") + error.Message;
            RefreshState();
        }
    }

    private void Select(int id)
    {
        _previewTimer.Stop();
        _selected = id;
        _loading = true;
        // An existing draft keeps its unsaved edits. Otherwise the stored customization is used,
        // or the preset's original values if none is stored.
        if (!_drafts.TryGetValue(id, out _editor))
        {
            _editor = new(_store.Get(id) ?? TrailEditor.Original(id), _home.S.Language);
            AttachDraft(id, _editor);
            _drafts[id] = _editor;
        }

        EditorPanel.DataContext = _editor;
        var definition = global::MelleVel.Trails.Presets.BuiltInTrailPresets.Find(id);
        SelectedName.Text = UiTranslationCatalog.Preset(
            _home.S.Language, id.ToString(CultureInfo.InvariantCulture),
            definition.NameFor("en"), definition.NameFor("uk"));
        OutlinePanel.Visibility = _editor.HasOutline ? Visibility.Visible : Visibility.Collapsed;
        // The top byte of the outline ARGB value is its alpha, scaled to 0–100. For example alpha
        // 0x80 (128) gives 128 * 100 / 255 ≈ 50.2.
        OutlineOpacity.Value = (TrailEditor.ParseColor(_editor.Outline) >> 24) * 100d / 255d;
        BuildPalette();
        _loading = false;
        foreach (var tile in _tiles)
        {
            tile.Value.Appearance = tile.Key == id
                ? global::Wpf.Ui.Controls.ControlAppearance.Primary
                : global::Wpf.Ui.Controls.ControlAppearance.Transparent;
        }

        SyncEnableToggle();
        Feedback.Text = "";
        UpdatePreview();
    }

    /// <summary>
    /// The handler captures this id and editor, so a draft's changes are recorded for its own
    /// preset even if another tile is selected when they arrive.
    /// </summary>
    private void AttachDraft(int id, TrailEditor editor)
        => editor.Changed += (_, _) => DraftChanged(id, editor);

    /// <summary>
    /// Used after palette and outline edits made in this code-behind, and routes them to the
    /// selected draft.
    /// </summary>
    private void DraftChanged()
    {
        if (_editor is not null)
        {
            DraftChanged(_selected, _editor);
        }
    }

    /// <summary>
    /// If Build throws FormatException, the message is shown and both preview and save are skipped,
    /// so an invalid draft is never queued.
    /// </summary>
    private void DraftChanged(int id, TrailEditor editor)
    {
        if (_loading || _screenshot)
        {
            return;
        }

        try
        {
            _pending[id] = editor.Build();
        }
        catch (FormatException error)
        {
            Feedback.Text = ErrorText(error.Message);
            return;
        }

        Feedback.Text = "";
        _previewTimer.Stop();
        _previewTimer.Start();
        // Not awaited, because PersistChangesAsync catches its own errors and returns at once
        // while a save loop is already running.
        _ = PersistChangesAsync();
    }

    private async Task PersistChangesAsync()
    {
        if (_autoSaving || _pending.Count == 0)
        {
            return;
        }

        _autoSaving = true;
        try
        {
            await _queue.Enqueue(async () =>
            {
                // The loop runs until _pending is empty. Edits made during a save are added to
                // _pending and picked up in the next pass, and the 160 ms wait batches rapid edits
                // into one save.
                while (_pending.Count > 0)
                {
                    await Task.Delay(160);
                    // Take a snapshot and clear the dictionary before awaiting, so edits that
                    // arrive during the saves are kept for the next pass.
                    var updates = new List<TrailManifest>(_pending.Values);
                    _pending.Clear();
                    foreach (var manifest in updates)
                    {
                        await Task.Run(() => _store.Save(manifest));
                        // State is read again for each manifest, and only the preset that is
                        // currently running is re-applied.
                        var latest = _trails.GetState();
                        if (latest.IsOn && latest.PresetId == manifest.Id.ToString(CultureInfo.InvariantCulture))
                        {
                            await _trails.TurnOnAsync(manifest);
                        }
                    }
                }
            });
        }
        catch (Exception error)
        {
            Feedback.Text = T("Could not save changes: ", "Не вдалося зберегти зміни: ") + error.Message;
        }
        finally
        {
            _autoSaving = false;
            // Re-run after _autoSaving is cleared, so the editor and catalogue return to the state
            // the queue alone implies.
            BusyChanged(this, EventArgs.Empty);
            RefreshState();
        }
    }

    private void UpdatePreview()
    {
        if (_editor is null)
        {
            return;
        }

        try
        {
            Preview.Preset = _editor.Build().ToPreset();
        }
        catch (FormatException error)
        {
            Feedback.Text = ErrorText(error.Message);
        }
    }

    /// <summary>
    /// Rebuilds every swatch row from Colors. Each palette edit calls it again, so the row indexes
    /// always match the list.
    /// </summary>
    private void BuildPalette()
    {
        Palette.Children.Clear();
        if (_editor is null)
        {
            return;
        }
        for (var index = 0; index < _editor.Colors.Count; index++)
        {
            // A copy of the index for the Click lambdas, so each row edits or removes its own
            // entry.
            var i = index;
            var value = TrailEditor.ParseColor(_editor.Colors[index]);
            var row = new global::System.Windows.Controls.StackPanel
            {
                Orientation = global::System.Windows.Controls.Orientation.Horizontal,
                Margin = new(0, 0, 10, 8)
            };
            var swatch = new global::System.Windows.Controls.Button
            {
                Width = 38,
                Height = 32,
                Background = new global::System.Windows.Media.SolidColorBrush(
                    global::System.Windows.Media.Color.FromRgb(
                        (byte)(value >> 16 & 255), (byte)(value >> 8 & 255), (byte)(value & 255))),
                ToolTip = _editor.Colors[index]
            };
            global::System.Windows.Automation.AutomationProperties.SetName(
                swatch, T("Edit color ", "Змінити колір ") + (index + 1));
            swatch.Click += (_, _) =>
            {
                if (PickColor(value, out var replacement))
                {
                    _editor.Colors[i] = Hex(replacement);
                    BuildPalette();
                    DraftChanged();
                }
            };
            var remove = new global::System.Windows.Controls.Button { Content = "×", Width = 25, Height = 32 };
            global::System.Windows.Automation.AutomationProperties.SetName(
                remove, T("Remove color ", "Видалити колір ") + (index + 1));
            remove.Click += (_, _) => { _editor.Colors.RemoveAt(i); BuildPalette(); DraftChanged(); };
            row.Children.Add(swatch);
            row.Children.Add(remove);
            Palette.Children.Add(row);
        }
        // Adding is disabled at TrailLimits.MaxColors, and AddColor checks the same limit again.
        AddColorButton.IsEnabled = _editor.Colors.Count < TrailLimits.MaxColors;
    }

    /// <summary>
    /// Drops the alpha byte and writes six uppercase hex digits. For example 0xff123456 gives
    /// "#123456".
    /// </summary>
    private static string Hex(uint color) => "#" + (color & 0xffffffu).ToString("X6", CultureInfo.InvariantCulture);

    /// <summary>
    /// Opens the WinForms color dialog starting from the initial RGB, forced opaque. It is owned by
    /// the page's WPF window when there is one, so it stays modal over that window.
    /// </summary>
    private bool PickColor(uint initial, out uint chosen)
    {
        var owner = global::System.Windows.Window.GetWindow(this);
        using var dialog = new global::System.Windows.Forms.ColorDialog
        {
            FullOpen = true,
            Color = global::System.Drawing.Color.FromArgb(unchecked((int)(0xff000000u | initial)))
        };
        var result = owner is null
            ? dialog.ShowDialog()
            : dialog.ShowDialog(new WindowHandle(new global::System.Windows.Interop.WindowInteropHelper(owner).Handle));
        // chosen is set even when the dialog is cancelled. Callers use it only when the method
        // returns true.
        chosen = (uint)dialog.Color.ToArgb();
        return result == global::System.Windows.Forms.DialogResult.OK;
    }

    private sealed class WindowHandle(nint handle) : global::System.Windows.Forms.IWin32Window
    {
        public nint Handle { get; } = handle;
    }

    private void AddColor(object sender, RoutedEventArgs e)
    {
        // Adding stops if there is no draft, the palette is full, or the user cancels the dialog.
        if (_editor is null || _editor.Colors.Count >= TrailLimits.MaxColors || !PickColor(0xffff69b4u, out var chosen))
        {
            return;
        }

        _editor.Colors.Add(Hex(chosen));
        BuildPalette();
        DraftChanged();
    }

    /// <summary>
    /// Replaces the palette with the preset's original colors, written as #RRGGBB strings.
    /// </summary>
    private void DefaultColors(object sender, RoutedEventArgs e)
    {
        if (_editor is null)
        {
            return;
        }

        _editor.Colors.Clear();
        foreach (var color in TrailEditor.Original(_selected).Colors)
        {
            _editor.Colors.Add(Hex(color));
        }

        BuildPalette();
        DraftChanged();
    }

    private void ChooseOutline(object sender, RoutedEventArgs e)
    {
        if (_editor is null || !PickColor(TrailEditor.ParseColor(_editor.Outline), out var chosen))
        {
            return;
        }

        // The picked RGB is combined with the opacity the slider already shows, and written as
        // eight lowercase hex digits with no '#'. For example slider 50 gives round(127.5) = 128,
        // which is alpha 0x80.
        var alpha = (uint)Math.Round(OutlineOpacity.Value * 255 / 100);
        _editor.Outline = (alpha << 24 | chosen & 0xffffffu).ToString("x8", CultureInfo.InvariantCulture);
        DraftChanged();
    }

    private void OutlineOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading || _editor is null)
        {
            return;
        }

        // Keeps the outline RGB and replaces only its alpha with the new slider value.
        var rgb = TrailEditor.ParseColor(_editor.Outline) & 0xffffffu;
        var alpha = (uint)Math.Round(e.NewValue * 255 / 100);
        _editor.Outline = (alpha << 24 | rgb).ToString("x8", CultureInfo.InvariantCulture);
        DraftChanged();
    }

    private async Task EnableSelectedAsync()
    {
        if (_screenshot || _editor is null || _queue.IsBusy)
        {
            return;
        }

        try
        {
            // A binding validation error, such as an unparsable number, means the draft does not
            // hold what the user typed. Enabling is refused and the toggle is set back to the real
            // state.
            if (HasValidationError(EditorPanel))
            {
                Feedback.Text = T("Enter a valid number before enabling the trail.",
                    "Введіть коректне число перед увімкненням трейлу.");
                SyncEnableToggle();
                return;
            }

            var manifest = _editor.Build();
            await _queue.Enqueue(async () =>
            {
                await Task.Run(() => _store.Save(manifest));
                await _trails.TurnOnAsync(manifest);
                // TrailsAllowed is set only after the save and the turn-on both succeed.
                _home.TrailsAllowed = true;
            });
            Feedback.Text = "";
            RefreshState();
        }
        catch (Exception error)
        {
            Feedback.Text = T("Could not save/apply: ", "Не вдалося зберегти/увімкнути: ") + error.Message;
            RefreshState();
        }
    }

    private async void EnableTrailChanged(object sender, RoutedEventArgs e)
    {
        // Changes made by SyncEnableToggle, during a screenshot run, or while the queue is busy
        // are ignored.
        if (_syncingToggle || _screenshot || _queue.IsBusy)
        {
            return;
        }

        if (EnableTrail.IsChecked == true)
        {
            await EnableSelectedAsync();
            return;
        }

        // Unchecking while trails are already off needs no work.
        if (!_trails.GetState().IsOn)
        {
            return;
        }

        try
        {
            await _queue.Enqueue(() => _trails.TurnOffAsync());
            RefreshState();
        }
        catch (Exception error)
        {
            Feedback.Text = error.Message;
        }
    }

    /// <summary>
    /// Searches the visual tree depth-first and returns true at the first element that has a
    /// validation error.
    /// </summary>
    private static bool HasValidationError(DependencyObject node)
    {
        if (global::System.Windows.Controls.Validation.GetHasError(node))
        {
            return true;
        }

        for (var i = 0; i < global::System.Windows.Media.VisualTreeHelper.GetChildrenCount(node); i++)
        {
            if (HasValidationError(global::System.Windows.Media.VisualTreeHelper.GetChild(node, i)))
            {
                return true;
            }
        }

        return false;
    }

    private void OnTrailStateChanged(object? sender, EventArgs e) => RefreshState();

    private void RefreshState()
    {
        var state = _trails.GetState();
        SyncEnableToggle(state);
        foreach (var tile in _tiles)
        {
            var active = state.IsOn && state.PresetId == tile.Key.ToString(CultureInfo.InvariantCulture);
            tile.Value.Icon = active
                ? new global::Wpf.Ui.Controls.SymbolIcon(global::Wpf.Ui.Controls.SymbolRegular.Checkmark24, 14)
                : null;
            global::System.Windows.Automation.AutomationProperties.SetItemStatus(
                tile.Value, active ? T("Active", "Увімкнено") : "");
        }

        // When running, a paused state uses the home strings' state line; otherwise the text is
        // plain On or Off.
        RunningText.Text = state.IsOn
            ? state.IsPaused ? _home.S.TrailStateLine(state) : T("On", "Увімкнено")
            : T("Off", "Вимкнено");
    }

    /// <summary>
    /// Skipped while the queue is busy, so the toggle keeps the user's pending choice; RefreshState
    /// after the queued work sets it to the real state.
    /// </summary>
    private void SyncEnableToggle(TrailUiState? current = null)
    {
        if (_queue.IsBusy)
        {
            return;
        }
        var state = current ?? _trails.GetState();
        _syncingToggle = true;
        EnableTrail.IsChecked = state.IsOn;
        _syncingToggle = false;
    }

    private void BusyChanged(object? sender, EventArgs e)
    {
        var idle = !_queue.IsBusy;
        // Do not lock the effect list during autosave; only a user toggle/apply must queue.
        EditorPanel.IsEnabled = Catalogue.IsEnabled = idle || _autoSaving;
        // A policy that allows trails locks the Allow switch but not this one.
        EnableTrail.IsEnabled = idle && !_screenshot && !_home.IsChangingSystem
            && (_home.CanChangeTrailsAllowed || _home.TrailsAllowed);
        // Hidden keeps the bar's slot, so the page height does not change.
        Progress.Visibility = idle ? Visibility.Hidden : Visibility.Visible;
    }
}
