/*
 * Holds the form for starting a new project. The host calls Initialize with genre and key entries,
 * which fills the genre list for the current arrangement mode, selects a key and sets the tempo.
 * Picking a genre runs UpdateGenrePanel: it shows the name and description, draws the genre's
 * tempo range over the slider and jumps to a random tempo inside it, suggests keys and picks one
 * at random, and lists instruments. The summary line is rebuilt after most changes. OnCreate reads
 * the current genre, tempo, key and mode and passes them to ProjectCreated.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Tortarix.Projects;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Studio.Projects;

public partial class NewProjectPanel : UserControl
{
    /// <summary>
    /// Used as the track width when the slider's parent has no laid-out width yet, and as the
    /// divisor that turns BPM into pixels: each BPM above 20 is trackWidth/280 pixels.
    /// </summary>
    private const double SliderTrackWidth = 280d;
    private const int BpmMin = 20, BpmMax = 300;

    private ArrangementMode _mode = ArrangementMode.Sections;
    private GenreEntry[] _genres = [];
    private KeyEntry[] _keys = [];
    /// <summary>
    /// The genres the ListBox actually shows. ListBox indices refer to this array, not to _genres,
    /// so every SelectedIndex lookup goes through it.
    /// </summary>
    private GenreEntry[] _visibleGenres = [];
    /// <summary>
    /// Set only inside SetBpm, so a tempo set in code does not also run the slider handler.
    /// </summary>
    private bool _syncingBpm;

    public Tortarix.Projects.ArrangementMode Mode
    {
        get => _mode;
        set
        {
            if (_mode == value) return;
            _mode = value;
            // Before Initialize there are no genres, so only the mode is stored; Initialize fills
            // the list later using it.
            if (_genres.Length == 0) return;
            PopulateGenreList();
            UpdateSummary();
        }
    }

    public event Action<NewProjectResult>? ProjectCreated;

    public NewProjectPanel()
    {
        AvaloniaXamlLoader.Load(this);
        var createBtn = this.FindControl<Button>("CreateButton")!;
        createBtn.Background = Brush.Parse(KiwiPalette.AccentBright);
        createBtn.Foreground = Brush.Parse(KiwiPalette.Bg);
        KiwiStyle.ApplyListItemSelectionStyles(this.FindControl<ListBox>("GenreList")!);

        this.FindControl<KeySelector>("KeyCombo")!.SelectionChanged += UpdateSummary;
    }

    public void Initialize(
        GenreEntry[] genres,
        KeyEntry[] keys,
        int initialBpm = 120,
        Theory.Scales.MusicalKey? initialKey = null)
    {
        // The key and BPM are applied after the genre list is filled. Any key or tempo that a
        // genre hint picks during that step is then replaced by initialKey and initialBpm.
        _genres = genres;
        _keys = keys;
        PopulateGenreList();
        PopulateKeyCombo(initialKey);
        SetBpm(initialBpm);
    }

    private void OnBpmSliderChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (_syncingBpm) return;
        // The cast truncates, so a slider value of 119.9 shows as 119 BPM.
        var bpm = (int)e.NewValue;
        this.FindControl<TextBlock>("BpmLabel")!.Text = $"{bpm} BPM";
        UpdateSummary();
    }

    private void OnCreate(object? sender, RoutedEventArgs e)
    {
        var genreList = this.FindControl<ListBox>("GenreList")!;
        // With nothing selected, the first visible genre is used.
        var entry = genreList.SelectedIndex >= 0 ? _visibleGenres[genreList.SelectedIndex] : _visibleGenres[0];
        var bpm = (int)this.FindControl<Slider>("BpmSlider")!.Value;
        var keyCombo = this.FindControl<KeySelector>("KeyCombo")!;
        var key = keyCombo.SelectedIndex >= 0 ? _keys[keyCombo.SelectedIndex] : _keys[0];
        ProjectCreated?.Invoke(new(entry, bpm, key, _mode));
    }

    private void OnGenreSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_visibleGenres.Length == 0) return;
        var list = this.FindControl<ListBox>("GenreList")!;
        if (list.SelectedIndex < 0) return;
        UpdateGenrePanel(_visibleGenres[list.SelectedIndex]);
    }

    private void PopulateGenreList()
    {
        var list = this.FindControl<ListBox>("GenreList")!;
        // The current entry is kept by reference so it can be selected again if it is still
        // visible after the refilter.
        var selectedEntry = list.SelectedIndex >= 0 && list.SelectedIndex < _visibleGenres.Length
            ? _visibleGenres[list.SelectedIndex]
            : null;
        // Sections mode hides entries without a Profile (the no-genre entry). Other modes show
        // every genre.
        _visibleGenres = _mode == ArrangementMode.Sections
            ? [.. _genres.Where(g => g.Profile is not null)]
            : _genres;
        list.ItemsSource = _visibleGenres;
        var preservedIdx = selectedEntry is null ? -1 : Array.IndexOf(_visibleGenres, selectedEntry);
        // Resetting to -1 first means the next assignment always counts as a change, even when it
        // is the same index. The genre panel then refreshes after a mode switch.
        list.SelectedIndex = -1;
        list.SelectedIndex = preservedIdx >= 0 ? preservedIdx : 0;
    }

    private void PopulateKeyCombo(Theory.Scales.MusicalKey? initialKey)
    {
        var combo = this.FindControl<KeySelector>("KeyCombo")!;
        // The key is matched with ==. If there is no match, or no initialKey, the first key is
        // used.
        var idx = initialKey is null ? 0 : Array.FindIndex(_keys, k => k.Key == initialKey);
        combo.SelectedIndex = idx >= 0 ? idx : 0;
    }

    private void SetBpm(int bpm)
    {
        _syncingBpm = true;
        this.FindControl<Slider>("BpmSlider")!.Value = bpm;
        this.FindControl<TextBlock>("BpmLabel")!.Text = $"{bpm} BPM";
        _syncingBpm = false;
        UpdateSummary();
    }

    private void UpdateBpmHint(GenreEntry entry)
    {
        var rangeFill = this.FindControl<Border>("BpmRangeFill")!;
        var suggestion = this.FindControl<Border>("BpmSuggestion")!;
        if (entry.Profile is null)
        {
            rangeFill.Width = 0;
            suggestion.Margin = new Avalonia.Thickness(0);
            return;
        }
        var (min, max) = entry.Profile.TempoRange;
        // The upper bound of Next is exclusive, so the +1 makes max reachable: a 90–140 range can
        // suggest anything from 90 to 140.
        var sugg = Random.Shared.Next(min, max + 1);

        var trackWidth = (rangeFill.Parent as Control)?.Bounds.Width is > 0 and var w ? w : SliderTrackWidth;
        // Example with a 560-pixel track and a 90–140 range: the fill starts at 140 pixels and is
        // 100 pixels wide.
        var gapLeft = (min - BpmMin) / SliderTrackWidth * trackWidth;
        var gapWidth = (max - min) / SliderTrackWidth * trackWidth;
        var suggLeft = (sugg - BpmMin) / SliderTrackWidth * trackWidth;

        rangeFill.Width = gapWidth;
        rangeFill.Margin = new Avalonia.Thickness(gapLeft, 0, 0, 0);
        suggestion.Margin = new Avalonia.Thickness(suggLeft, 0, 0, 0);

        // Choosing a genre always replaces the user's tempo with the suggestion.
        SetBpm(sugg);
    }

    private void UpdateGenrePanel(GenreEntry entry)
    {
        // A null Profile marks the no-genre entry.
        this.FindControl<TextBlock>("GenreNameText")!.Text = entry.Profile?.Name ?? "No Genre";
        this.FindControl<TextBlock>("GenreDescText")!.Text = entry.Profile?.Description
            ?? "No genre overlay — start with a blank canvas.";
        UpdateBpmHint(entry);
        UpdateKeyHint(entry);
        UpdateInstruments(entry);
        UpdateSummary();
    }

    private void UpdateInstruments(GenreEntry entry)
    {
        var sigList = this.FindControl<ItemsControl>("SignatureInstrumentList")!;
        var typList = this.FindControl<ItemsControl>("TypicalInstrumentList")!;
        var sigHeader = this.FindControl<TextBlock>("InstrumentsHeader")!;
        var typHeader = this.FindControl<TextBlock>("TypicalHeader")!;

        if (entry.Profile is null)
        {
            sigList.ItemsSource = null;
            typList.ItemsSource = null;
            sigHeader.IsVisible = false;
            typHeader.IsVisible = false;
            return;
        }

        var sig = entry.Profile.SignatureInstruments;
        var typ = entry.Profile.TypicalInstruments;
        sigHeader.IsVisible = sig.Length > 0;
        typHeader.IsVisible = typ.Length > 0;
        // Null hides an empty list. The cast gives both branches a common type.
        sigList.ItemsSource = sig.Length > 0 ? (System.Collections.IEnumerable)sig : null;

        // Typical instruments are matched by name against the signature ones and removed, so each
        // instrument appears only once.
        var sigNames = sig.Select(i => i.Name).ToHashSet();
        var typNames = typ.Where(i => !sigNames.Contains(i.Name)).ToList();
        typList.ItemsSource = typNames.Count > 0 ? (System.Collections.IEnumerable)typNames : null;
    }

    private void UpdateKeyHint(GenreEntry entry)
    {
        var hint = this.FindControl<TextBlock>("KeyHint")!;

        if (entry.Profile is null || entry.Profile.PreferredScales.IsDefaultOrEmpty)
        {
            // No-Genre genre or profile with no scale hints — don't narrow the key.
            hint.Text = "";
            return;
        }

        // Build the preferred-quality set from the profile's scale types.
        var prefQualities = entry.Profile.PreferredScales
            .Select(f => f(Theory.Core.PitchClass.C).Quality)
            .ToHashSet();

        // Filter keys to only those whose scale's quality matches; carry the index
        // through so we can set the SelectedIndex after a pick.
        var matching = _keys.Select((k, i) => (k, i))
            .Where(x => prefQualities.Contains(x.k.Key.Scale.Quality))
            .ToList();
        var names = matching.Select(x => x.k.DisplayName).ToList();

        // Keys qualify by scale quality alone, whatever their tonic. If every preferred scale is
        // minor, every minor key in _keys is listed.
        hint.Text = names.Count > 0 ? "try " + string.Join(", ", names) : "";

        if (matching.Count > 0)
        {
            // Picks a random matching key, using its index in _keys, and selects it in the combo.
            var (_, oldIdx) = matching[Random.Shared.Next(matching.Count)];
            this.FindControl<KeySelector>("KeyCombo")!.SelectedIndex = oldIdx;
        }
    }

    private void UpdateSummary()
    {
        var list = this.FindControl<ListBox>("GenreList")!;
        var slider = this.FindControl<Slider>("BpmSlider")!;
        var combo = this.FindControl<KeySelector>("KeyCombo")!;
        var summary = this.FindControl<TextBlock>("SummaryText")!;

        if (list is null || slider is null || combo is null || summary is null) return;

        var bpm = (int)slider.Value;
        // The bounds check keeps the lookup valid while the list is being refilled and
        // SelectedIndex may still point past the new items.
        var genreName = list.SelectedIndex >= 0 && list.SelectedIndex < _visibleGenres.Length
            ? _visibleGenres[list.SelectedIndex].Name
            : "None";
        // With no key selected, the key part of the summary is left blank.
        var keyName = combo.SelectedIndex >= 0 ? _keys[combo.SelectedIndex].DisplayName : "";
        // Every mode other than Sections is labelled Free-form.
        var modeLabel = _mode == ArrangementMode.Sections ? "Sections" : "Free-form";
        summary.Text = $"{genreName}  ·  {bpm} BPM  ·  {keyName}  ·  {modeLabel}";
    }
}
