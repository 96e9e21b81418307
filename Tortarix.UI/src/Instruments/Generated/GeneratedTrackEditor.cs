/*
 * Edits, checks and previews the script that produces a generated track's notes, or shows the
 * track's recipe when it has no script. LoadTrack, reached through the bus messages registered in
 * Subscribe, chooses between the recipe panel and the script editor. The script is held in
 * _scopes, split by handler header; the editor shows either the whole assembled script or one
 * handler body without its indent. Typing restarts a debounce timer that calls Validate, and Apply
 * saves the source through ProjectService; both run BuildPreview against the source track's first
 * clip. Error lines are mapped back to a handler and local line so that a click on the console
 * jumps there, while the two piano rolls share one pitch window and follow the playhead relative
 * to their own clip starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit;
using Tortarix.Audio;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.Generative.Generated;
using Tortarix.Generative.Scripting;
using Tortarix.Projects;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Scales;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Instruments.Shared;
using Tortarix.UI.Playback.Engine;
using Tortarix.UI.Studio.Projects;
using AvControl = Avalonia.Controls.Control;
using AvTextWrapping = Avalonia.Media.TextWrapping;

namespace Tortarix.UI.Instruments.Generated;

using Track = Tortarix.Sequencer.Model.Track;

/// <summary>
/// The generated track's script editor, a view over the project model and its own preview.
///
/// - The script can be edited as a whole or one handler at a time.
/// - The grids show the source track's first clip on top and the generated track's below.
/// - The transport auditions the track, with its source so the two can be heard together.
/// </summary>
internal sealed class GeneratedTrackEditor : ContentControl, IPatternEditor
{
    /// <summary>
    /// A comma-separated Avalonia font family is a fallback chain, tried in order until one is
    /// installed.
    /// </summary>
    private static readonly FontFamily Mono = new("Cascadia Mono, Consolas, Menlo, monospace");
    private readonly ProjectService _projects;
    private readonly CompositionService _composition;
    private readonly TransportService _transport;
    private readonly PlayheadObserver _playhead;
    /// <summary>
    /// Neither roll can be edited; RefreshGrids gives both the same key and pitch window so the
    /// source and generated notes line up.
    /// </summary>
    private readonly ReadOnlyPianoRoll _sourceRoll = new();
    private readonly ReadOnlyPianoRoll _genRoll = new();
    private readonly TextEditor _scriptBox;
    private readonly TextBlock _console;
    private readonly TextBlock _argHint;
    private readonly KiwiComboBox _handlerPicker;
    private readonly InstrumentNavigatorButton _instrumentPicker;
    private readonly TextBlock _sourceLabel;
    private readonly Panel _recipePanel;
    private readonly TextBlock _recipeTitle;
    private readonly TextBlock _recipeBody;
    private readonly Panel _scriptArea;
    private readonly Button _referenceButton;
    private readonly Button _applyButton;
    /// <summary>
    /// Restarted on every text change, so Validate runs only once typing has paused for the
    /// interval.
    /// </summary>
    private readonly DispatcherTimer _debounce;
    /// <summary>
    /// Start ticks of the first clips; OnPlayheadTick subtracts them so each roll's cursor is local
    /// to its own clip.
    /// </summary>
    private long _sourceClipStart;
    private long _genClipStart;
    /// <summary>
    /// The generated track on show. It is null until the first LoadTrack of a generated track, and
    /// most actions return early while it is null.
    /// </summary>
    private Track? _current;
    /// <summary>
    /// Parsed from empty so it is never null before a track loads.
    /// </summary>
    private ScriptScopeModel _scopes = ScriptScopeModel.Parse("");
    private string? _currentHeader;     // null means "the whole script" (raw mode)
    /// <summary>
    /// True while code changes the picker's items or selection, so that OnHandlerSelected ignores
    /// the SelectionChanged events this raises.
    /// </summary>
    private bool _suppressPicker;

    // Set when validation reports an error line, cleared otherwise. Clicking the console jumps here.
    private string? _jumpHeader;
    /// <summary>
    /// One-based line in the view named by _jumpHeader; 0 means there is nothing to jump to.
    /// </summary>
    private int _jumpLine;

    // Handler bodies are stored one level indented; the editor shows them without it.
    private const string BodyIndent = "    ";

    // Handlers offered up front so you are not staring at an all-raw box.
    private static readonly string[] CanonicalHandlers =
    {
        "on init", "on bar", "on beat",
        "on source_note", "on source_chord", "on harmonic_chord",
    };

    public GeneratedTrackEditor(
        ProjectService projects,
        CompositionService composition,
        TransportService transport,
        IInstrumentLibrary instrumentLibrary,
        IInstrumentLoader instrumentLoader)
    {
        _projects = projects;
        _composition = composition;
        _transport = transport;

        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        // The timer is stopped before validating so it fires once per pause, not every interval.
        _debounce.Tick += (_, _) =>
        {
            _debounce.Stop();
            Validate();
        };

        _playhead = new PlayheadObserver(_composition, OnPlayheadTick, 16);

        // The track is read through a delegate, so the picker always sees whichever track
        // LoadTrack last set; before any load it returns null despite the null-forgiving operator.
        _instrumentPicker = new InstrumentNavigatorButton(instrumentLibrary, instrumentLoader, projects, () => _current!, TrackType.Melodic)
        {
            VerticalAlignment = VerticalAlignment.Center,
        };

        _handlerPicker = new KiwiComboBox { VerticalAlignment = VerticalAlignment.Center };
        // This also fires on selection changes made in code, which _suppressPicker filters out.
        _handlerPicker.SelectionChanged += (_, _) => OnHandlerSelected();

        _referenceButton = HeaderButton("Reference", KiwiPalette.Surface);
        // Built once here from the script vocabulary, so its rows do not change while the editor
        // lives.
        _referenceButton.Flyout = BuildReferenceFlyout();

        Button auditionButton = HeaderButton("▶ Audition", KiwiPalette.Surface);
        auditionButton.Click += (_, _) => Audition();

        _applyButton = HeaderButton("Apply", KiwiPalette.Primary);
        _applyButton.Click += (_, _) => Apply();

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { _referenceButton, auditionButton, _applyButton },
        };

        var pickers = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { _instrumentPicker, _handlerPicker },
        };

        // Actions are docked right and added first; pickers, the last child, fill the remaining
        // width.
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(actions, Dock.Right);
        header.Children.Add(actions);
        header.Children.Add(pickers);

        _scriptBox = new TextEditor
        {
            FontFamily = Mono,
            FontSize = 13,
            Background = Brush.Parse(KiwiPalette.Surface),
            Foreground = Brush.Parse(KiwiPalette.Text),
            Margin = new Thickness(0, 0, 0, 8),
            ShowLineNumbers = true,
            LineNumbersForeground = Brush.Parse(KiwiPalette.SubText1),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Options = new TextEditorOptions
            {
                ConvertTabsToSpaces = true,
                IndentationSize = 4,
                HighlightCurrentLine = true,
            },
        };
        _scriptBox.TextArea.TextView.LineTransformers.Add(new ScriptSyntaxColorizer());
        // Each edit restarts the countdown, so a burst of typing yields a single Validate.
        _scriptBox.TextChanged += (_, _) =>
        {
            _debounce.Stop();
            _debounce.Start();
        };

        _console = new TextBlock
        {
            FontFamily = Mono,
            FontSize = 11,
            Foreground = Brush.Parse(KiwiPalette.SubText1),
            TextWrapping = AvTextWrapping.Wrap,
        };
        // A click does nothing unless RecordDiagnostic has stored an error line.
        _console.PointerPressed += (_, _) => JumpToError();

        var consoleScroller = new ScrollViewer
        {
            Height = 110,
            Background = Brush.Parse(KiwiPalette.Surface),
            Padding = new Thickness(8),
            Content = _console,
        };
        DockPanel.SetDock(consoleScroller, Dock.Bottom);

        _argHint = new TextBlock
        {
            FontFamily = Mono,
            FontSize = 11,
            Foreground = Brush.Parse(KiwiPalette.SubText1),
            TextWrapping = AvTextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };

        // The hint is docked top and the console bottom, and the script box is added last so it
        // fills the space between them.
        var scriptArea = new DockPanel();
        DockPanel.SetDock(_argHint, Dock.Top);
        scriptArea.Children.Add(_argHint);
        scriptArea.Children.Add(consoleScroller);
        scriptArea.Children.Add(_scriptBox);
        _scriptArea = scriptArea;

        _recipeTitle = new TextBlock
        {
            FontSize = 18,
            Foreground = Brush.Parse(KiwiPalette.Text),
            TextWrapping = AvTextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };

        _recipeBody = new TextBlock
        {
            FontSize = 13,
            Foreground = Brush.Parse(KiwiPalette.SubText1),
            TextWrapping = AvTextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16),
        };

        Button customiseButton = HeaderButton("Customise with a script", KiwiPalette.Surface);
        customiseButton.HorizontalAlignment = HorizontalAlignment.Left;
        customiseButton.Click += (_, _) => UnlockScripting();

        _recipePanel = new StackPanel
        {
            Margin = new Thickness(4, 8, 0, 0),
            IsVisible = false,
            Children = { _recipeTitle, _recipeBody, customiseButton },
        };

        // The script area and recipe panel overlap in one cell; ShowRecipe and ShowScript flip
        // their visibility so only one is seen.
        var editorHost = new Panel { Children = { _scriptArea, _recipePanel } };

        var rightColumn = new DockPanel { Margin = new Thickness(8, 0, 0, 0) };
        DockPanel.SetDock(header, Dock.Top);
        rightColumn.Children.Add(header);
        rightColumn.Children.Add(editorHost);

        _sourceLabel = GridLabel("Source");
        TextBlock generatedLabel = GridLabel("Generated");

        // Label, source roll, label, generated roll; the two star rows split the remaining height
        // equally.
        var grids = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto,*") };
        Grid.SetRow(_sourceLabel, 0);
        Grid.SetRow(_sourceRoll, 1);
        Grid.SetRow(generatedLabel, 2);
        Grid.SetRow(_genRoll, 3);
        grids.Children.Add(_sourceLabel);
        grids.Children.Add(_sourceRoll);
        grids.Children.Add(generatedLabel);
        grids.Children.Add(_genRoll);

        // The grids take the free width, the 4-pixel column holds the splitter and the right
        // column starts 560 wide until dragged.
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,4,560"),
            Margin = new Thickness(12),
        };
        Grid.SetColumn(grids, 0);

        var splitter = new GridSplitter
        {
            Background = Brush.Parse(KiwiPalette.Surface),
            Width = 4,
        };
        Grid.SetColumn(splitter, 1);
        Grid.SetColumn(rightColumn, 2);

        root.Children.Add(grids);
        root.Children.Add(splitter);
        root.Children.Add(rightColumn);

        Content = root;
    }

    /// <summary>
    /// Track and section changes both reload; LoadTrack ignores non-generated tracks, so the last
    /// generated track stays on screen.
    /// </summary>
    public void Subscribe(IMessageBus bus)
    {
        // Any edit elsewhere in the app -- undo, a new note -- has to refresh the grids. A
        // content change against another track is treated as unrelated.
        bus.Subscribe<TrackChangedMessage>(msg => LoadTrack(msg.Track));
        bus.Subscribe<SectionChangedMessage>(msg => LoadTrack(msg.Track));
        bus.Subscribe<TrackContentChangedMessage>(msg =>
        {
            // Identity, not equality: only the exact track instance on show triggers a refresh.
            if (_current is not null && ReferenceEquals(msg.Track, _current))
            {
                RefreshGrids();
            }
        });
    }

    private void LoadTrack(Track track)
    {
        if (track.Type != TrackType.Generated)
        {
            return;
        }

        // Jump state is reset because error lines from the previous script do not apply to this
        // one.
        _current = track;
        _jumpHeader = null;
        _jumpLine = 0;
        _instrumentPicker.SyncToTrack(track);

        GeneratedDerivation? derivation = track.Derivation as GeneratedDerivation;

        // This only picks where the script text comes from -- the script the track is using,
        // or failing that the recipe's own.
        _scriptingUnlocked = false;
        string? scriptSource = ScriptSourceFor(derivation);

        // No script means the recipe panel is shown and no validation runs.
        if (scriptSource is null)
        {
            ShowRecipe(derivation);
            RefreshGrids();
            return;
        }

        // The editor is filled first so that Validate checks the new text at once, without waiting
        // for the debounce.
        ShowScript(scriptSource);
        RefreshGrids();
        Validate();
    }

    // Whether the user has asked to replace the recipe with a script.
    private bool _scriptingUnlocked;

    /// <summary>
    /// Picks, in order: the track's own script, the source of a ScriptRecipe found by RecipeId,
    /// and, only when scripting is unlocked, a starter skeleton for "on source_note". Otherwise it
    /// returns null, which selects the recipe view.
    /// </summary>
    private string? ScriptSourceFor(GeneratedDerivation? derivation)
    {
        if (!string.IsNullOrEmpty(derivation?.Script))
        {
            return derivation.Script;
        }

        if (GeneratedTrackRecipes.Find(derivation?.RecipeId) is ScriptRecipe scripted)
        {
            return scripted.Source;
        }

        if (!_scriptingUnlocked)
        {
            return null;
        }

        return ScriptStarters.Skeleton("on source_note");
    }

    private void ShowRecipe(GeneratedDerivation? derivation)
    {
        // An unknown or missing recipe id, including a null derivation, falls back to the default
        // recipe.
        IGeneratedTrackRecipe recipe =
            GeneratedTrackRecipes.Find(derivation?.RecipeId) ?? GeneratedTrackRecipes.Default;

        _recipeTitle.Text = recipe.DisplayName;
        _recipeBody.Text = recipe.Description
            + "\n\nThis track's notes come from the recipe, so there is no script to edit. "
            + "Change the master and they follow.";

        // All script-only controls are hidden, so no header button can act on the recipe view.
        _recipePanel.IsVisible = true;
        _scriptArea.IsVisible = false;
        _handlerPicker.IsVisible = false;
        _referenceButton.IsVisible = false;
        _applyButton.IsVisible = false;
    }

    private void ShowScript(string script)
    {
        _recipePanel.IsVisible = false;
        _scriptArea.IsVisible = true;
        _handlerPicker.IsVisible = true;
        _referenceButton.IsVisible = true;
        _applyButton.IsVisible = true;

        // The picker is rebuilt to reflect which handlers exist, and the view opens on the first
        // scope, or on raw mode when the script has none.
        _scopes = ScriptScopeModel.Parse(script);
        RebuildPicker();
        ShowView(_scopes.Scopes.Count > 0 ? _scopes.Scopes[0].Header : null);
    }

    /// <summary>
    /// Only the editor changes here; the project keeps the recipe until Apply saves the script.
    /// </summary>
    private void UnlockScripting()
    {
        if (_current is null)
        {
            return;
        }

        _scriptingUnlocked = true;
        ShowScript(ScriptStarters.Skeleton("on source_note"));
        SetConsole("Applying this script replaces the recipe. Clear it to go back.", isError: false);
        Validate();
    }

    /// <summary>
    /// The first item carries a null Tag for raw mode. A "  +" suffix marks a canonical handler not
    /// yet in the script, which selecting it will add. Clearing the items changes the selection,
    /// hence the suppression.
    /// </summary>
    private void RebuildPicker()
    {
        _suppressPicker = true;
        _handlerPicker.Items.Clear();
        _handlerPicker.Items.Add(new ComboBoxItem { Content = "All handlers (raw)", Tag = null });

        foreach (string handler in CanonicalHandlers)
        {
            _handlerPicker.Items.Add(new ComboBoxItem
            {
                Content = _scopes.Contains(handler) ? handler : handler + "  +",
                Tag = handler,
            });
        }

        _suppressPicker = false;
    }

    /// <summary>
    /// The outgoing view's text is written into the model before switching; otherwise edits made in
    /// it would be lost.
    /// </summary>
    private void OnHandlerSelected()
    {
        if (_suppressPicker || _current is null)
        {
            return;
        }

        SyncEditorIntoModel();
        ShowView(SelectedHeader());
        Validate();
    }

    /// <summary>
    /// Picking a missing handler adds it with its starter body and rebuilds the picker so its "+"
    /// disappears. SelectPicker runs last because the rebuild clears the selection.
    /// </summary>
    private void ShowView(string? header)
    {
        _currentHeader = header;
        _argHint.Text = header is null
            ? "Editing the whole script (all handlers)."
            : ScriptStarters.HandlerDoc(header);

        if (header is null)
        {
            SetEditorText(_scopes.Assemble());
        }
        else
        {
            if (!_scopes.Contains(header))
            {
                _scopes.AddScope(header, ScriptStarters.Body(header));
                RebuildPicker();
            }

            // The stored body is shown without its one level of indent, with the starter body used
            // when GetBody returns null.
            SetEditorText(Dedent(_scopes.GetBody(header) ?? ScriptStarters.Body(header)));
        }

        SelectPicker(header);
    }

    /// <summary>
    /// In raw mode the whole model is replaced by reparsing the text; in handler mode only that
    /// handler's body is stored, re-indented.
    /// </summary>
    private void SyncEditorIntoModel()
    {
        string text = _scriptBox.Text ?? "";
        if (_currentHeader is null)
        {
            _scopes = ScriptScopeModel.Parse(text);
            return;
        }

        _scopes.SetBody(_currentHeader, Indent(text));
    }

    /// <summary>
    /// Unlike SyncEditorIntoModel, raw mode returns the text directly without reparsing; handler
    /// mode stores the body into _scopes as a side effect before assembling.
    /// </summary>
    private string CurrentFullSource()
    {
        if (_currentHeader is null)
        {
            return _scriptBox.Text ?? "";
        }

        _scopes.SetBody(_currentHeader, Indent(_scriptBox.Text ?? ""));
        return _scopes.Assemble();
    }

    /// <summary>
    /// A null Tag (the raw item) and no selection both give null, which means raw mode.
    /// </summary>
    private string? SelectedHeader() =>
        (_handlerPicker.SelectedItem as ComboBoxItem)?.Tag as string;

    private void SelectPicker(string? header)
    {
        _suppressPicker = true;
        foreach (object? item in _handlerPicker.Items)
        {
            // Tags compare as strings, so a null header matches the raw item.
            if (item is ComboBoxItem comboItem && (string?)comboItem.Tag == header)
            {
                _handlerPicker.SelectedItem = comboItem;
                break;
            }
        }

        _suppressPicker = false;
    }

    private void SetEditorText(string text)
    {
        _scriptBox.Text = text;
    }

    /// <summary>
    /// Strips up to four leading spaces per line and nothing else; tabs stay. For example, six
    /// spaces before "x" become two, and one space before "y" becomes none.
    /// </summary>
    private static string Dedent(string text)
    {
        string[] lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            int strip = 0;
            while (strip < BodyIndent.Length && strip < lines[i].Length && lines[i][strip] == ' ')
            {
                strip++;
            }

            lines[i] = lines[i].Substring(strip);
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Adds four spaces to each non-blank line and leaves blank lines untouched, so "a\n\n  b"
    /// becomes "    a\n\n      b".
    /// </summary>
    private static string Indent(string text)
    {
        string[] lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i].Trim().Length > 0)
            {
                lines[i] = BodyIndent + lines[i];
            }
        }

        return string.Join("\n", lines);
    }

    private void Apply()
    {
        if (_current is null)
        {
            return;
        }

        // Whitespace-only source clears the script, putting the track back on its recipe.
        string source = CurrentFullSource();
        if (string.IsNullOrWhiteSpace(source))
        {
            _projects.SetGeneratorScript(_current, null);
            _jumpLine = 0;
            LoadTrack(_current);
            // Set after LoadTrack because LoadTrack may itself validate and write the console;
            // this message is the one left showing.
            SetConsole("Cleared — this track is back on its recipe.", isError: false);
            return;
        }

        // Only a parse failure blocks saving; a runtime error has ParsedOk true, so the script is
        // still saved and the error is shown.
        PreviewResult preview = BuildPreview(source, applied: true);
        RecordDiagnostic(preview);
        if (!preview.ParsedOk)
        {
            SetConsole(preview.Message, isError: true);
            return;
        }

        _projects.SetGeneratorScript(_current, source);
        SetConsole(preview.Message, preview.IsError);
    }

    /// <summary>
    /// Same preview as Apply but with nothing written to the project; it runs from the debounce, on
    /// load and when the handler changes.
    /// </summary>
    private void Validate()
    {
        if (_current is null)
        {
            return;
        }

        PreviewResult preview = BuildPreview(CurrentFullSource(), applied: false);
        RecordDiagnostic(preview);
        SetConsole(preview.Message, preview.IsError);
    }

    private PreviewResult BuildPreview(string source, bool applied)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return new PreviewResult("Empty — Apply clears the script and the track returns to its recipe.", false, true, 0);
        }

        GeneratorScript script;
        try
        {
            script = GeneratorScript.Parse(source);
        }
        catch (ScriptException ex)
        {
            return new PreviewResult(ex.Message, true, false, ex.Line);
        }

        Track? sourceTrack = _projects.Project.Tracks.FirstOrDefault(
            t => t.Id == (_current!.Derivation as GeneratedDerivation)?.SourceTrackId);
        PatternPlacement? placement = sourceTrack?.Placements.FirstOrDefault();

        // With no source clip there is nothing to run against, so a successful parse is reported
        // alone.
        if (placement is null)
        {
            return new PreviewResult(applied ? "Applied." : "Looks good — press Apply to update.", false, true, 0);
        }

        try
        {
            // Only the source track's first placement is previewed; the script's log lines come
            // before the summary line.
            ScriptRunResult result = script.Run(GeneratedTrackRecompute.ContextFor(_projects.Project, _current!, placement));
            var lines = new List<string>(result.Log);
            string muted = result.Muted ? ", track muted" : "";
            lines.Add(applied
                ? $"Applied — {result.Notes.Count} note(s) in the first clip{muted}."
                : $"{result.Notes.Count} note(s) in the first clip{muted} — press Apply to update.");
            return new PreviewResult(string.Join("\n", lines), false, true, 0);
        }
        catch (ScriptException ex)
        {
            return new PreviewResult(ex.Message, true, true, ex.Line);
        }
    }

    /// <summary>
    /// Must run before SetConsole, which reads _jumpLine to decide on the hand cursor. Non-errors
    /// and errors without a line clear the target.
    /// </summary>
    private void RecordDiagnostic(PreviewResult preview)
    {
        if (!preview.IsError || preview.ErrorLine <= 0)
        {
            _jumpHeader = null;
            _jumpLine = 0;
            return;
        }

        // In raw mode the editor holds the assembled text, so the reported line is already an
        // editor line.
        if (_currentHeader is null)
        {
            _jumpHeader = null;
            _jumpLine = preview.ErrorLine;
            return;
        }

        // In handler mode the line counts through the assembled script, so it is mapped back to a
        // scope and a line inside it; an out-of-range scope index falls back to the handler on
        // show.
        ScopeLine mapped = _scopes.MapAssembledLine(preview.ErrorLine);
        _jumpHeader = mapped.ScopeIndex < _scopes.Scopes.Count
            ? _scopes.Scopes[mapped.ScopeIndex].Header
            : _currentHeader;
        _jumpLine = mapped.LocalLine;
    }

    private void JumpToError()
    {
        if (_jumpLine <= 0 || _current is null)
        {
            return;
        }

        // An error in another handler switches the view first, saving the current edits into the
        // model.
        if (_jumpHeader is not null && _jumpHeader != _currentHeader)
        {
            SyncEditorIntoModel();
            ShowView(_jumpHeader);
        }

        // After a switch or further edits the line may no longer exist, so the jump is dropped
        // instead of asking for a missing line.
        if (_jumpLine > _scriptBox.LineCount)
        {
            return;
        }

        _scriptBox.CaretOffset = _scriptBox.Document.GetLineByNumber(_jumpLine).Offset;
        _scriptBox.ScrollToLine(_jumpLine);
        _scriptBox.Focus();
    }

    private void SetConsole(string text, bool isError)
    {
        _console.Text = text;
        _console.Foreground = Brush.Parse(isError ? KiwiPalette.Poor : KiwiPalette.SubText1);
        // A hand cursor is shown only when a click would actually jump.
        _console.Cursor = isError && _jumpLine > 0
            ? new Cursor(StandardCursorType.Hand)
            : Cursor.Default;
    }

    private void Audition()
    {
        if (_current is null)
        {
            return;
        }

        // The generated track is auditioned together with its source when the source is found, so
        // both are heard at once.
        var tracks = new List<Track> { _current };
        Track? sourceTrack = _projects.Project.Tracks.FirstOrDefault(
            t => t.Id == (_current!.Derivation as GeneratedDerivation)?.SourceTrackId);
        if (sourceTrack is not null)
        {
            tracks.Add(sourceTrack);
        }

        _transport.ToggleTracksSolo(tracks, 0, 0);
    }

    private void OnPlayheadTick(long tick)
    {
        // A negative tick means no playhead and becomes -1 on both rolls. Otherwise it is made
        // clip-local: playhead 1920 with the source clip at 960 puts the source cursor at 960.
        _sourceRoll.PlaybackCursorTick = tick < 0 ? -1 : tick - _sourceClipStart;
        _genRoll.PlaybackCursorTick = tick < 0 ? -1 : tick - _genClipStart;
    }

    private void RefreshGrids()
    {
        if (_current is null)
        {
            return;
        }

        Track? sourceTrack = _projects.Project.Tracks.FirstOrDefault(
            t => t.Id == (_current!.Derivation as GeneratedDerivation)?.SourceTrackId);
        PatternPlacement? sourcePlacement = sourceTrack is not null ? sourceTrack.Placements.FirstOrDefault() : null;
        PatternPlacement? genPlacement = _current.Placements.FirstOrDefault();
        // A placement whose pattern is not a Pattern gives a null pattern but still supplies its
        // length.
        Pattern? sourcePattern = sourcePlacement?.Pattern as Pattern;
        Pattern? genPattern = genPlacement?.Pattern as Pattern;

        _sourceClipStart = sourcePlacement?.StartTick ?? 0;
        _genClipStart = genPlacement?.StartTick ?? 0;

        // One window for both rolls, so equal pitches sit at equal heights.
        ComputeWindow(sourcePattern, genPattern, out int low, out int count);

        _sourceLabel.Text = sourceTrack is null ? "Source" : "Source — " + sourceTrack.Name;

        MusicalKey key = _composition.Key;
        ApplyToRoll(_sourceRoll, sourcePattern, sourcePlacement?.Pattern.LengthTicks ?? 0, key, low, count);
        ApplyToRoll(_genRoll, genPattern, genPlacement?.Pattern.LengthTicks ?? 0, key, low, count);
    }

    private static void ApplyToRoll(ReadOnlyPianoRoll roll, Pattern? pattern, long length, MusicalKey key, int low, int count)
    {
        roll.LowMidi = low;
        roll.KeyCount = count;
        roll.Key = key;
        roll.LengthTicks = length;
        roll.Pattern = pattern;
    }

    /// <summary>
    /// Spans the lowest to highest MIDI note across both patterns: notes 60 to 67 give low 60,
    /// count 8. With no notes at all, min stays above max and the default octave from 60, twelve
    /// keys, is used.
    /// </summary>
    private static void ComputeWindow(Pattern? source, Pattern? generated, out int low, out int count)
    {
        int min = int.MaxValue;
        int max = int.MinValue;
        foreach (Pattern? pattern in new[] { source, generated })
        {
            if (pattern is null)
            {
                continue;
            }

            foreach (NoteEvent note in pattern.Events)
            {
                min = Math.Min(min, note.MidiNote);
                max = Math.Max(max, note.MidiNote);
            }
        }

        if (min > max)
        {
            low = 60;
            count = 12;
            return;
        }

        low = min;
        count = max - min + 1;
    }

    private Flyout BuildReferenceFlyout()
    {
        var flyout = new Flyout { Placement = PlacementMode.Bottom };
        var list = new StackPanel { Spacing = 2, Width = 320 };

        // A group header is added whenever the kind differs from the previous symbol's, so a kind
        // listed in two separate runs would get two headers.
        ScriptSymbolKind? lastKind = null;
        foreach (ScriptSymbol symbol in ScriptVocabulary.All)
        {
            if (symbol.Kind != lastKind)
            {
                list.Children.Add(new TextBlock
                {
                    Text = GroupLabel(symbol.Kind),
                    FontSize = 11,
                    Foreground = Brush.Parse(KiwiPalette.SubText1),
                    Margin = new Thickness(8, 8, 0, 2),
                });
                lastKind = symbol.Kind;
            }

            list.Children.Add(BuildReferenceRow(symbol, flyout));
        }

        flyout.Content = new ScrollViewer { MaxHeight = 380, Content = list };
        return flyout;
    }

    private AvControl BuildReferenceRow(ScriptSymbol symbol, Flyout flyout)
    {
        var content = new StackPanel();
        content.Children.Add(new TextBlock
        {
            Text = symbol.Signature,
            FontFamily = Mono,
            FontSize = 13,
            Foreground = Brush.Parse(KiwiPalette.Text),
        });

        string summary = symbol.ScopeNote is null
            ? symbol.Summary
            : symbol.Summary + "  (" + symbol.ScopeNote + ")";
        content.Children.Add(new TextBlock
        {
            Text = summary,
            FontSize = 11,
            Foreground = Brush.Parse(KiwiPalette.SubText1),
            TextWrapping = AvTextWrapping.Wrap,
        });

        var row = new Button
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
            Padding = new Thickness(8, 4),
        };
        // Inserts the symbol's name, not its signature, and closes the flyout.
        row.Click += (_, _) =>
        {
            InsertAtCaret(symbol.Name);
            flyout.Hide();
        };
        return row;
    }

    /// <summary>
    /// Any other kind gets an empty header.
    /// </summary>
    private static string GroupLabel(ScriptSymbolKind kind) => kind switch
    {
        ScriptSymbolKind.Handler => "HANDLERS",
        ScriptSymbolKind.Keyword => "KEYWORDS",
        ScriptSymbolKind.Function => "FUNCTIONS",
        ScriptSymbolKind.Value => "VALUES",
        _ => "",
    };

    private void InsertAtCaret(string textToInsert)
    {
        // Clamped to the document bounds before inserting; the caret then moves past the inserted
        // text.
        int offset = Math.Clamp(_scriptBox.CaretOffset, 0, _scriptBox.Document.TextLength);
        _scriptBox.Document.Insert(offset, textToInsert);
        _scriptBox.CaretOffset = offset + textToInsert.Length;
        _scriptBox.Focus();
    }

    private static Button HeaderButton(string text, string background) => new()
    {
        Content = text,
        Padding = new Thickness(12, 6),
        FontSize = 15,
        Background = Brush.Parse(background),
        Foreground = Brush.Parse(KiwiPalette.Text),
        CornerRadius = new CornerRadius(8),
    };

    private static TextBlock GridLabel(string text) => new()
    {
        Text = text,
        FontSize = 11,
        Foreground = Brush.Parse(KiwiPalette.SubText1),
        Margin = new Thickness(2, 4, 0, 2),
    };

    public void FocusEditor()
    {
        _scriptBox.Focus();
    }

    /// <summary>
    /// No playback range is kept here, so both ends report tick 0.
    /// </summary>
    public long GetFromTick() => 0;

    public long GetStopAtTick() => 0;

    /// <summary>
    /// ParsedOk separates parse failures, which stop Apply, from runtime errors; an ErrorLine of 0
    /// means there is no line to jump to.
    /// </summary>
    private sealed record PreviewResult(string Message, bool IsError, bool ParsedOk, int ErrorLine);
}
