/*
 * Turns the studio's current section and track into a generation request, runs it through either
 * the AI pattern service or the catalog MIDI generator, imports the returned MIDI as patterns and
 * writes them into the section. Each public Run method goes through RunWithFeedbackAsync. That
 * method captures a snapshot of section, track, project, instrument category and AI context before
 * the generation body runs, and it also handles the busy flag and errors. Results pass through
 * HandleResultWithRewriteCheck on the UI thread. If new notes overlap existing ones, the result
 * waits in _pendingRewrite until the user accepts or cancels. ApplyResult then writes through the
 * editor's undo recorder or straight into the section's placement.
 */
using Avalonia.Threading;
using Tortarix.Catalog.MidiGeneration;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Studio.Projects;
using Tortarix.Core.Instruments;
using Tortarix.Genre.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Projects;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Guitar;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using static Tortarix.Sequencer.SequencerClock;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// Shared business logic for generating patterns from AI prompts, chord progressions, and continuation.
/// Dispatches by <see cref="AiPromptBuilder.InstrumentCategory"/> instead of relying on inheritance.
/// </summary>
internal sealed class PatternGeneratorService
{
    /// <summary>
    /// The catalog generator serves prompt, chord and continuation requests, and the MIDI it
    /// returns is turned into a Pattern by _midiImporter.
    /// </summary>
    private readonly CatalogMidiGenerationService _catalogMidiService;
    private readonly AiPatternService _aiService;
    /// <summary>
    /// The importer sizes imported patterns to the section length. The exporter goes the other way,
    /// turning existing patterns into the MIDI text used as a continuation prompt and as
    /// conditioning.
    /// </summary>
    private readonly MidiPatternImporter _midiImporter;
    private readonly PatternMidiExporter _midiExporter;
    private readonly CompositionService _compositionService;
    private readonly ProjectService _projectService;
    private readonly IInstrumentCapabilities _instrumentCapabilities;
    private readonly IInstrumentLibrary _instrumentLibrary;

    public PatternGeneratorService(
        CatalogMidiGenerationService catalogMidiService,
        AiPatternService aiService,
        MidiPatternImporter midiImporter,
        PatternMidiExporter midiExporter,
        CompositionService compositionService,
        ProjectService projectService,
        IInstrumentCapabilities instrumentCapabilities,
        IInstrumentLibrary instrumentLibrary)
    {
        _catalogMidiService = catalogMidiService;
        _aiService = aiService;
        _midiImporter = midiImporter;
        _midiExporter = midiExporter;
        _compositionService = compositionService;
        _projectService = projectService;
        _instrumentCapabilities = instrumentCapabilities;
        _instrumentLibrary = instrumentLibrary;
    }

    /// <summary>Resets per-generation AI summary state.</summary>
    public void ClearSummaries() => _aiService.ClearSummaries();

    /// <summary>Generates from prompt and imports into the active editor.</summary>
    /// <param name="isResume">Appends new bars after the existing content (used by Resume).</param>
    public async Task RunFromDescriptionAsync(IGeneratorFeedback feedback, IMelodicEditor? activeEditor, bool isResume = false)
    {
        await RunWithFeedbackAsync(feedback, activeEditor, async (snapshot, fb) =>
        {
            // A blank prompt shows an error and ends the run before any request is made. The
            // finally block in RunWithFeedbackAsync still clears the busy flag.
            var prompt = fb.VM.Prompt.Trim();
            if (string.IsNullOrEmpty(prompt)) { fb.ShowError("Type a description first."); return; }

            // The shift is computed from the snapshot before generation. For example, if existing
            // notes end at tick 3840, every generated note moves 3840 ticks later so the new bars
            // follow the old content.
            long resumeShift = isResume ? ComputeResumeShift(snapshot.CurrentData) : 0;

            // Melodic, wind and bowed-string categories go to the AI pattern service. Every other
            // category, such as guitar and drums from the snapshot switch, uses catalog prompt
            // generation with variations.
            if (snapshot.Category is AiPromptBuilder.InstrumentCategory.Melodic
                or AiPromptBuilder.InstrumentCategory.Wind
                or AiPromptBuilder.InstrumentCategory.BowedStrings)
            {
                // The service call starts on a thread-pool thread, so the UI thread is not held
                // while the request is built.
                AiGenerationResult result = await Task.Run(() =>
                    _aiService.GeneratePatternAsync(prompt, snapshot.Category, snapshot.Ctx, default));
                // Only Pattern results are shifted on resume. Other pattern kinds are passed on at
                // their original positions.
                if (resumeShift > 0 && result.Pattern is Pattern gPat)
                    gPat.ShiftAllNotes(resumeShift);
                await HandleResultWithRewriteCheck(result, snapshot.Cs, snapshot.Section,
                    snapshot.Track, snapshot.SectionIndex, snapshot.CurrentData, activeEditor, fb);
            }
            else
            {
                var variations = await GenerateFromPromptAsync(
                    snapshot.Ctx, snapshot.Project, snapshot.Section, snapshot.Track, fb);
                // GenerateFromPromptAsync has already shown "No notes generated." for an empty
                // list, so this only stops the run.
                if (variations.Count == 0) return;
                if (resumeShift > 0)
                    foreach (var p in variations) p.ShiftAllNotes(resumeShift);
                // The first variation is applied as a plain result with an empty summary, no strum
                // pattern and no rewrite flag. All variations are then offered for picking.
                var firstResult = new AiGenerationResult(variations[0], string.Empty, false, null);
                await HandleResultWithRewriteCheck(firstResult, snapshot.Cs, snapshot.Section,
                    snapshot.Track, snapshot.SectionIndex, snapshot.CurrentData, activeEditor, fb);
                PublishVariations(variations, snapshot.Cs, snapshot.Section, snapshot.Track,
                    snapshot.SectionIndex, snapshot.CurrentData, activeEditor, fb);
            }
        });
    }

    /// <summary>
    /// Returns the latest end tick among existing notes, or 0 when there is no pattern or it has no
    /// events. A resume with nothing to follow therefore behaves like a fresh generation.
    /// </summary>
    private static long ComputeResumeShift(Pattern? existing)
    {
        if (existing?.Events is null || existing.Events.Count == 0) return 0;
        return existing.Events.Max(n => n.EndTick);
    }

    /// <summary>Generates bass line from project chord progression.</summary>
    public async Task RunFromChordsAsync(IGeneratorFeedback feedback, IMelodicEditor? activeEditor, int? targetOctave = null)
    {
        await RunWithFeedbackAsync(feedback, activeEditor, async (snapshot, fb) =>
        {
            // A null pattern means either no chords were found (an error is already shown) or the
            // import produced nothing. In both cases nothing is applied.
            var bassPattern = await GenerateFromChordsAsync(snapshot.Ctx, targetOctave, fb);
            if (bassPattern is null) return;
            var bassResult = new AiGenerationResult(bassPattern, string.Empty, false, null);
            await HandleResultWithRewriteCheck(bassResult, snapshot.Cs, snapshot.Section,
                snapshot.Track, snapshot.SectionIndex, snapshot.CurrentData, activeEditor, fb);
        });
    }

    /// <summary>Generates a continuation appended after the last note.</summary>
    public async Task RunContinuationAsync(IGeneratorFeedback feedback, IMelodicEditor? activeEditor)
    {
        await RunWithFeedbackAsync(feedback, activeEditor, async (snapshot, fb) =>
        {
            // The continuation is already shifted to start after the last existing note. Like the
            // other paths, it still passes the overlap check against the snapshot's data.
            var continuationPattern = await GenerateContinuationAsync(
                snapshot.Ctx, snapshot.CurrentData, snapshot.Project, snapshot.Section, snapshot.Track, fb);
            if (continuationPattern is null) return;
            var continuationResult = new AiGenerationResult(continuationPattern, string.Empty, false, null);
            await HandleResultWithRewriteCheck(continuationResult, snapshot.Cs, snapshot.Section,
                snapshot.Track, snapshot.SectionIndex, snapshot.CurrentData, activeEditor, fb);
        });
    }

    private async Task RunWithFeedbackAsync(
        IGeneratorFeedback feedback,
        IMelodicEditor? activeEditor,
        Func<GenerationSnapshot, IGeneratorFeedback, Task> body)
    {
        // The snapshot is taken once, before any await, so every step of the run sees the same
        // section, track and context even if the selection changes meanwhile. It is outside the
        // try block, so a failure here reaches the caller before busy is set.
        var snapshot = SnapshotForGeneration();
        // These two calls run directly on the caller's thread. The later updates are sent to the
        // UI thread explicitly.
        feedback.SetBusy(true);
        feedback.ClearError();
        try
        {
            await body(snapshot, feedback);
        }
        catch (Exception ex)
        {
            // The error text and the busy reset are dispatched to the UI thread, so feedback is
            // updated there whichever thread the body finished on.
            await Dispatcher.UIThread.InvokeAsync(() => feedback.ShowError($"Generation failed: {ex.Message}"));
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() => feedback.SetBusy(false));
        }
    }

    private GenerationSnapshot SnapshotForGeneration()
    {
        var cs = _compositionService;
        Projects.SectionRegion section = cs.CurrentSection;
        Track track = cs.CurrentTrack;
        Project project = _projectService.Project;

        // Type patterns never match null, so a section with no data, like any other unlisted type,
        // is treated as Melodic.
        AiPromptBuilder.InstrumentCategory category = cs.CurrentData switch
        {
            Tortarix.Sequencer.Wind.WindPattern => AiPromptBuilder.InstrumentCategory.Wind,
            Tortarix.Sequencer.BowedStrings.BowedStringsPattern => AiPromptBuilder.InstrumentCategory.BowedStrings,
            Tortarix.Sequencer.Guitar.GuitarSectionPattern => AiPromptBuilder.InstrumentCategory.Guitar,
            Tortarix.Sequencer.Drums.DrumPattern => AiPromptBuilder.InstrumentCategory.Drums,
            _ => AiPromptBuilder.InstrumentCategory.Melodic,
        };
        // FindIndex gives -1 when the section is not in the project structure. The context then
        // has no previous or next section role, and the chord string counts the section as
        // starting at tick 0.
        int sectionIndex = project.Structure.Sections.FindIndex(s => s.Id == section.Id);
        AiGenerationContext ctx = BuildAiGenerationContext(cs, section, track, project, category, sectionIndex);
        // Null when the section has no placement for the track or when the placed pattern is not a
        // Pattern. In that case no overlap check happens later.
        Pattern? currentData = cs.FindPlacement(section, track)?.Pattern as Pattern;

        return new GenerationSnapshot(cs, section, track, project, category, sectionIndex, ctx, currentData);
    }

    /// <summary>
    /// Returns the events from <paramref name="current"/> whose tick falls within the tick
    /// range spanned by <paramref name="aiNotes"/>. These existing events will be replaced
    /// when the AI result overwrites the section.
    /// </summary>
    internal static NoteEvent[] ComputeNotesToRemove(Pattern current, IReadOnlyList<NoteEvent> aiNotes)
    {
        // For example, AI notes with earliest start 960 and latest end 2880 select existing notes
        // starting in [960, 2880). A note starting at 2880 stays, and so does a note starting at
        // 480 that lasts into the range, because only start ticks are compared.
        if (aiNotes.Count == 0) return [];
        long minTick = aiNotes.Min(n => n.StartTick);
        long maxTick = aiNotes.Max(n => n.EndTick);
        return current.Events
            .Where(n => n.StartTick >= minTick && n.StartTick < maxTick)
            .ToArray();
    }

    private async Task<IReadOnlyList<Pattern>> GenerateFromPromptAsync(
        AiGenerationContext ctx, Project project, Projects.SectionRegion section, Track track,
        IGeneratorFeedback feedback)
    {
        GeneratorPanelViewModel vm = feedback.VM;
        // A blank prompt is sent as no idea at all rather than an empty string. Likewise, a
        // missing or empty instrument name sends no instrument list.
        string? userIdea = string.IsNullOrWhiteSpace(vm.Prompt) ? null : vm.Prompt.Trim();
        string? instrument = ctx.InstrumentName;
        string[]? instruments = instrument is { Length: > 0 } ? [instrument] : null;

        // For example, variety 0.5 gives temperature 0.75 and no top-p, since top-p is set only
        // above 0.5. Variety 1.0 gives 1.2 with top-p 0.95.
        double temperature = 0.3 + vm.Variety * 0.9; // 0.3 .. 1.2
        double? topP = vm.Variety > 0.5 ? 0.95 : null;

        // Panel overrides win over the project genre and the section-role mood. The variation
        // count is clamped, so 0 becomes 1 and 7 becomes 4.
        MidiGenerationOutputs result = await _catalogMidiService.GenerateFromPromptAsync(
            userIdea: userIdea,
            genre: vm.GenreOverride ?? project.Genre?.Name,
            mood: vm.MoodOverride ?? MoodForRole(section.Role),
            instruments: instruments,
            key: FormatKeyForApi(project.Key),
            timeSignature: ParseTimeSignature(project.Genre?.TimeSignature),
            tempo: TempoDescriptor(project.Bpm),
            chords: ctx.CatalogChordString,
            useCase: UseCaseForRole(section.Role),
            temperature: temperature,
            topP: topP,
            variations: Math.Clamp(vm.Variations, 1, 4));

        // Outputs that fail to import are skipped, so the list can be shorter than the generator's
        // output, and its indices need not match the outputs.
        var patterns = new List<Pattern>(result.Outputs.Count);
        for (int i = 0; i < result.Outputs.Count; i++)
        {
            Pattern? pattern = _midiImporter.Import(result.Outputs[i], ctx.LengthTicks, "Generated");
            if (pattern is null) continue;
            patterns.Add(pattern);
        }

        if (patterns.Count == 0)
            await Dispatcher.UIThread.InvokeAsync(() => feedback.ShowError("No notes generated."));

        return patterns;
    }

    private async Task<Pattern?> GenerateFromChordsAsync(
        AiGenerationContext ctx, int? targetOctave, IGeneratorFeedback feedback)
    {
        // The chord string is empty when the project has no chord slots or no chord sounds at any
        // bar start of the section.
        if (string.IsNullOrEmpty(ctx.CatalogChordString))
        {
            await Dispatcher.UIThread.InvokeAsync(() => feedback.ShowError("No chord progression found in this section."));
            return null;
        }

        // The seed is null unless seed locking is on, in which case the same seed is reused across
        // runs.
        int? seed = ResolveSeed(feedback.VM);
        MidiGenerationResult result = await _catalogMidiService.GenerateFromChordsAsync(
            ctx.CatalogChordString, bpm: ctx.Bpm, variety: feedback.VM.Variety, seed: seed);

        Pattern? bassPattern = _midiImporter.Import(result, ctx.LengthTicks, "Generated");
        // The octave move happens only when a target octave is given and the import returned a
        // pattern.
        if (bassPattern is not null && targetOctave.HasValue)
            ShiftPatternToOctave(bassPattern, targetOctave.Value);
        return bassPattern;
    }

    private async Task<Pattern?> GenerateContinuationAsync(
        AiGenerationContext ctx, Pattern? existing, Project project, Projects.SectionRegion section, Track track,
        IGeneratorFeedback feedback)
    {
        // Existing notes are exported at the project tempo and become the prompt. With no notes
        // there is nothing to continue, and an error is shown.
        string? prompt = existing?.Events is { Count: > 0 }
            ? _midiExporter.Export(existing, project.Bpm)
            : null;

        if (prompt is null)
        {
            await Dispatcher.UIThread.InvokeAsync(() => feedback.ShowError("No existing notes to continue from."));
            return null;
        }

        // For example, at 120 BPM a beat lasts 0.5 s. If the last note ends four beats in,
        // startSec is 2.0. A continuation length of 8 beats adds 4.0 s, giving endSec 6.0. Lengths
        // below 0.5 beats are raised to 0.5.
        long insertAt = existing!.Events.Max(n => n.EndTick);
        double secondsPerBeat = 60.0 / project.Bpm;
        double startSec = TicksToSeconds(insertAt, project.Bpm);
        double append = Math.Max(0.5, feedback.VM.ContinuationLengthBeats) * secondsPerBeat;
        double endSec = startSec + append;

        // Forward another track of the section as conditioning when there is one.
        string? controlsBase64 = BuildControlsBase64(project, section, track);

        MidiGenerationResult result = await _catalogMidiService.GenerateContinuationAsync(
            prompt, startSec, endSec,
            variety: feedback.VM.Variety,
            controlsBase64: controlsBase64);

        Pattern? continuationPattern = _midiImporter.Import(result, ctx.LengthTicks, "Generated");
        // The imported notes are moved insertAt ticks later so they sit after the existing notes.
        // The import itself is sized to the section length before this shift.
        if (continuationPattern is not null && insertAt > 0)
            continuationPattern.ShiftAllNotes(insertAt);
        return continuationPattern;
    }

    /// <summary>
    /// MIDI-text-encodes the first other pattern track in the current section so it can ride
    /// along as <c>controls_base64</c>. Returns null for pattern tracks or when there's nothing
    /// worth passing.
    /// </summary>
    private string? BuildControlsBase64(Project project, Projects.SectionRegion section, Track track)
    {
        // Only the first other melodic track in project order is tried. If its placement is
        // missing or empty, no later track is used as a fallback.
        if (track.Type == TrackType.Melodic) return null;

        Track? other = project.Tracks.FirstOrDefault(t =>
            !ReferenceEquals(t, track) && t.Type == TrackType.Melodic);
        if (other is null) return null;

        Pattern? otherPattern = _compositionService
            .FindPlacement(section, other)?.Pattern as Pattern;
        if (otherPattern is null || otherPattern.Events.Count == 0) return null;

        return _midiExporter.Export(otherPattern, project.Bpm);
    }

    private void PublishVariations(
        IReadOnlyList<Pattern> variations, CompositionService cs, Projects.SectionRegion section, Track track,
        int sectionIndex, Pattern? currentData, IMelodicEditor? activeEditor, IGeneratorFeedback feedback)
    {
        // Selection resets to 0 because the first variation has already been applied by the
        // caller. Both UI updates are posted without waiting.
        feedback.VM.LastVariations = variations;
        feedback.VM.SelectedVariation = 0;
        if (variations.Count <= 1)
        {
            // Ensure stack row is hidden when only one variation.
            Dispatcher.UIThread.Post(() => feedback.HideVariations());
            return;
        }
        Dispatcher.UIThread.Post(() =>
        {
            feedback.ShowVariations(variations.Count, async pickedIndex =>
            {
                // Out-of-range picks are ignored.
                if (pickedIndex < 0 || pickedIndex >= variations.Count) return;
                feedback.VM.SelectedVariation = pickedIndex;
                var pickResult = new AiGenerationResult(variations[pickedIndex], string.Empty, false, null);
                // The section's data is read again at pick time, since an earlier variation may
                // already have been applied.
                Pattern? liveData = cs.FindPlacement(section, track)?.Pattern as Pattern;
                // Every pick goes through the overlap check, so picking over an earlier variation
                // asks before replacing its notes.
                await HandleResultWithRewriteCheck(pickResult, cs, section,
                    track, sectionIndex, liveData, activeEditor, feedback);
            });
        });
    }

    private static int? ResolveSeed(GeneratorPanelViewModel vm)
    {
        // With locking off, no seed is sent and each run varies.
        if (!vm.LockSeed) return null;
        if (vm.LockedSeed is { } existing) return existing;
        // First generation under "lock on" — pick a real number and lock it so
        // subsequent variations of the same prompt produce the same initial state.
        int seed = Random.Shared.Next(int.MinValue, int.MaxValue);
        // The seed is stored on the view model, so later runs with locking on reuse it instead of
        // drawing again.
        vm.LockedSeed = seed;
        return seed;
    }

    private static double TicksToSeconds(long ticks, double bpm)
    {
        // Ticks become beats by dividing by TicksPerBeat, and beats become seconds by multiplying
        // by 60/bpm.
        double spb = 60.0 / bpm;
        return ticks / (double)TicksPerBeat * spb;
    }

    /// <summary>
    /// Captured once per run by SnapshotForGeneration and handed to the generation body unchanged.
    /// </summary>
    private sealed record GenerationSnapshot(
        CompositionService Cs,
        Projects.SectionRegion Section,
        Track Track,
        Project Project,
        AiPromptBuilder.InstrumentCategory Category,
        int SectionIndex,
        AiGenerationContext Ctx,
        Pattern? CurrentData);

    // ---- policy helpers ----

    private static string FormatKeyForApi(Tortarix.Theory.Scales.MusicalKey key)
    {
        // Capital tonic, lowercase mode, e.g. "C major".
        string display = key.ToString(); // e.g. "F Lydian", "C Major"
        // Only the text after the first space is lowercased, so "F Lydian" becomes "F lydian". A
        // name with no space is returned unchanged.
        int space = display.IndexOf(' ');
        if (space < 0) return display;
        return display[..space] + " " + display[(space + 1)..].ToLowerInvariant();
    }

    /// <summary>
    /// "7/8" gives [7, 8]. A blank value, a missing slash or a non-numeric part on either side
    /// gives null, so no time signature is sent.
    /// </summary>
    private static int[]? ParseTimeSignature(string? timeSig)
    {
        if (string.IsNullOrWhiteSpace(timeSig)) return null;
        int slash = timeSig.IndexOf('/');
        if (slash < 0) return null;
        if (!int.TryParse(timeSig.AsSpan(0, slash), out int num)) return null;
        if (!int.TryParse(timeSig.AsSpan(slash + 1), out int den)) return null;
        return [num, den];
    }

    /// <summary>
    /// Each bound is exclusive: 90 BPM is "medium" and 140 BPM is "fast".
    /// </summary>
    private static string TempoDescriptor(double bpm) => bpm switch
    {
        < 70 => "very slow",
        < 90 => "slow",
        < 110 => "medium",
        < 140 => "upbeat",
        _ => "fast",
    };

    /// <summary>
    /// Roles not listed map to "balanced".
    /// </summary>
    private static string MoodForRole(SectionRole role) => role switch
    {
        SectionRole.Intro => "atmospheric",
        SectionRole.Verse => "introspective",
        SectionRole.PreChorus => "building",
        SectionRole.Chorus => "energetic",
        SectionRole.Bridge => "transitional",
        SectionRole.Solo => "expressive",
        SectionRole.Drop => "intense",
        SectionRole.Breakdown => "stripped-back",
        SectionRole.Outro => "resolving",
        SectionRole.Head => "thematic",
        SectionRole.Interlude => "reflective",
        _ => "balanced",
    };

    /// <summary>
    /// Roles not listed map to "song section".
    /// </summary>
    private static string UseCaseForRole(SectionRole role) => role switch
    {
        SectionRole.Intro => "song intro",
        SectionRole.Verse => "song verse",
        SectionRole.PreChorus => "pre-chorus lift",
        SectionRole.Chorus => "song chorus",
        SectionRole.Bridge => "song bridge",
        SectionRole.Solo => "instrumental solo",
        SectionRole.Drop => "song drop",
        SectionRole.Breakdown => "breakdown section",
        SectionRole.Outro => "song outro",
        SectionRole.Head => "jazz head",
        SectionRole.Interlude => "interlude",
        _ => "song section",
    };

    private async Task HandleResultWithRewriteCheck(
        AiGenerationResult result, CompositionService cs, Projects.SectionRegion section, Track track,
        int sectionIndex, Pattern? currentData, IMelodicEditor? activeEditor, IGeneratorFeedback feedback)
    {
        // The whole decision, including showing the prompt, runs on the UI thread.
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // A confirmation is needed only when both the existing data and the result contain
            // notes and at least one existing note starts inside the result's span.
            if (currentData?.Events is { Count: > 0 } && result.Pattern is Pattern aiPattern && aiPattern.Events.Count > 0)
            {
                NoteEvent[] notesToRemove = ComputeNotesToRemove(currentData, aiPattern.Events);
                if (notesToRemove.Length > 0)
                {
                    // For example, a 7680-tick section of 4 bars gives barLen 1920. Overlapped
                    // notes starting at 1920 and 5000 fall in bars 2 and 3, so the text reads
                    // "bars 2–3".
                    long barLen = section.LengthTicks / section.LengthBars;
                    int fromBar = (int)(notesToRemove.Min(n => n.StartTick) / barLen) + 1;
                    int toBar = (int)(notesToRemove.Max(n => n.StartTick) / barLen) + 1;
                    string barRange = fromBar == toBar ? $"bar {fromBar}" : $"bars {fromBar}–{toBar}";
                    // The copy is marked as a rewrite so that ApplyResult removes the overlapped
                    // notes when it writes through the editor.
                    var confirmed = new AiGenerationResult(result.Pattern, result.Summary, true, result.StrumPattern);
                    // Only one pending rewrite is held, so a newer one replaces an unanswered
                    // earlier one. Accepting reads and clears the field before applying, so a
                    // second accept does nothing.
                    _pendingRewrite = new PendingRewrite(confirmed, cs, section, track, sectionIndex);
                    feedback.ShowRewrite(
                        $"{notesToRemove.Length} existing note(s) in {barRange} will be replaced. OK?",
                        async () =>
                        {
                            PendingRewrite? p = _pendingRewrite;
                            _pendingRewrite = null;
                            if (p is not null)
                                await ApplyResult(p.Result, p.Cs, p.Section, p.Track, p.SectionIndex, activeEditor);
                        },
                        () =>
                        {
                            _pendingRewrite = null;
                            feedback.HideRewriteConfirm();
                        });
                    return;
                }
            }
            // With no overlap, the result is applied unmarked, so the editor path removes no
            // notes.
            await ApplyResult(result, cs, section, track, sectionIndex, activeEditor);
        });
    }

    private async Task ApplyResult(AiGenerationResult result, CompositionService cs, Projects.SectionRegion section,
        Track track, int sectionIndex, IMelodicEditor? activeEditor)
    {
        // The placement is prepared for editing before either write path runs.
        await cs.ResolveForEditing(section, track);

        // When the editor is live and the result is a Pattern, route the change through
        // the editor's recorder so it can be undone and redone like any other edit.
        if (result.Pattern is Pattern aiPattern && activeEditor?.Pattern is { } currentPattern
            && activeEditor.Recorder is { } recorder)
        {
            // Notes to remove are computed against the editor's current pattern, not the snapshot,
            // so edits made while waiting for confirmation are taken into account.
            NoteEvent[] addNotes = aiPattern.Events.ToArray();
            NoteEvent[] removeNotes = result.IsRewrite
                ? ComputeNotesToRemove(currentPattern, addNotes)
                : [];
            var cmd = new PartialReplaceCommand(removeNotes, addNotes);
            // The command runs inside the recorder's undo/redo scope and is then recorded, so one
            // undo reverses the whole replacement.
            recorder.RunUndoRedo(() => cmd.Execute(currentPattern));
            recorder.Record(cmd);
            activeEditor.RefreshAll();
        }
        else
        {
            ITrackPattern writePattern = result.Pattern;
            // A drum result merges into an existing drum pattern instead of replacing it.
            if (writePattern is DrumPattern aiDrum)
            {
                PatternPlacement? existingPlacement = cs.FindPlacement(section, track);
                if (existingPlacement?.Pattern is DrumPattern existingDrum)
                    writePattern = existingDrum.MergeFrom(aiDrum);
            }
            // The placement is looked up again after any merge. If there is none, nothing is
            // written, but the section is still selected and the summary recorded.
            PatternPlacement? placement = cs.FindPlacement(section, track);
            if (placement != null) placement.Pattern = writePattern;
            // A strum pattern is applied only when the placement now holds a guitar section
            // pattern.
            if (result.StrumPattern is StrumPattern strumResult && placement?.Pattern is GuitarSectionPattern guitarSection)
                guitarSection.StrumPatternOverride = strumResult;
            cs.SelectSection(section);
        }
        // Summaries are recorded per section index, role and track name, including empty ones, and
        // they feed the summary chain in later contexts.
        _aiService.RecordSummary(sectionIndex, section.Role, track.Name, result.Summary);
    }

    private AiGenerationContext BuildAiGenerationContext(
        CompositionService cs, Projects.SectionRegion section, Track track, Project project,
        AiPromptBuilder.InstrumentCategory category, int sectionIndex)
    {
        InstrumentInfo? instrument = track.InstrumentId is not null
            ? _instrumentLibrary.GetAll().FirstOrDefault(i => i.Id == track.InstrumentId)
            : null;
        // A plugin name takes priority over the instrument library's name.
        string? instrumentName = track.PluginName ?? instrument?.Name;

        // Include the melody of another pattern track as a reference.
        string? secondaryMelody = null;
        // The reference melody is skipped when the category equals the enum's default value.
        // Otherwise the first other melodic track's notes in this section are serialised.
        if (category != default(AiPromptBuilder.InstrumentCategory))
        {
            Track? melodicTrack = project.Tracks.FirstOrDefault(t => !ReferenceEquals(t, track) && t.Type == TrackType.Melodic);
            if (melodicTrack is not null)
            {
                var events = (cs.FindPlacement(section, melodicTrack)?.Pattern as Pattern)?.Events?.ToList();
                if (events is { Count: > 0 })
                    secondaryMelody = AiPromptBuilder.SerializeMelodySpine(events, section.LengthBars);
            }
        }

        // Melody of previous section for continuity context.
        string? previousMelody = null;
        SectionRole? previousSectionRole = null;
        // Continuity comes from the same track's notes in the section just before this one.
        if (sectionIndex > 0)
        {
            SectionRegion prevSection = project.Structure.Sections[sectionIndex - 1];
            previousSectionRole = prevSection.Role;
            var prevEvents = (cs.FindPlacement(prevSection, track)?.Pattern as Pattern)?.Events;
            if (prevEvents is { Count: > 0 })
                previousMelody = AiPromptBuilder.SerializeMelodySpine(prevEvents, prevSection.LengthBars);
        }

        string? ownMelody = null;
        var placement = cs.FindPlacement(section, track);
        if (placement?.Pattern is Pattern ownPattern && ownPattern.Events is { Count: > 0 })
            ownMelody = AiPromptBuilder.SerializeMelodySpine(ownPattern.Events, section.LengthBars);

        // Build plain chord string for MIDI generation API
        string? catalogChordString = null;
        string? harmonicOutline = null;
        if (project.Chords.Slots is { Count: > 0 } slots)
        {
            // The harmonic outline lists every chord slot in the project, while the catalog string
            // covers only this section's bars.
            harmonicOutline = string.Join(", ", project.Chords.Slots.Select(s =>
                $"{s.Chord.Root} {s.Chord.Quality} at beat {AiPromptBuilder.FormatBeats(s.StartTick)} for {AiPromptBuilder.FormatBeats(s.DurationTicks)} beats"));
            catalogChordString = BuildCatalogChordString(project, sectionIndex, section);
        }

        // Next section role for soft closure hints on transitional sections
        SectionRole? nextSectionRole = null;
        // A next role is set only when a following section exists.
        if (sectionIndex >= 0 && sectionIndex < project.Structure.Sections.Count - 1)
            nextSectionRole = project.Structure.Sections[sectionIndex + 1].Role;

        (int Lo, int Hi)? keyRange = track.InstrumentId is not null
            ? _instrumentCapabilities.GetKeyRange(track.InstrumentId)
            : null;

        var genre = project.Genre;
        // Without a project genre, the genre name falls back to "Pop".
        return new AiGenerationContext(
            cs.Key,
            section.Role,
            0.5f,
            (int)project.Bpm,
            section.LengthBars,
            section.LengthTicks,
            genre?.Name ?? "Pop",
            genre?.MainGenre,
            instrumentName,
            harmonicOutline,
            _aiService.GetSummaryChain(sectionIndex, track.Name),
            previousMelody,
            ownMelody,
            previousSectionRole,
            nextSectionRole,
            null,
            secondaryMelody,
            genre?.TimeSignature,
            keyRange?.Lo,
            keyRange?.Hi,
            catalogChordString);
    }

    /// <summary>Builds a plain chord string like "G D Em C G D Em C" for the MIDI generation API.</summary>
    private static string? BuildCatalogChordString(Project project, int sectionIndex, SectionRegion section)
    {
        // The section start is taken as the sum of all earlier section lengths, so sections are
        // assumed to lie back to back. For example, the third section after two 7680-tick sections
        // starts at 15360.
        long sectionStartTick = project.Structure.Sections.Take(sectionIndex).Sum(s => s.LengthTicks);
        var tokens = new List<string>(section.LengthBars);
        for (int bar = 0; bar < section.LengthBars; bar++)
        {
            // Each bar is sampled at its first tick using the fixed TicksPerBar. Bars without a
            // chord there are left out, so there can be fewer tokens than bars.
            long barAbsTick = sectionStartTick + bar * TicksPerBar;
            Chord? chord = project.Chords.ChordAt(barAbsTick);
            if (chord is not null)
                tokens.Add(ToCatalogChordToken(chord));
        }
        return tokens.Count > 0 ? string.Join(" ", tokens) : null;
    }

    /// <summary>Converts a Chord to a token string e.g. "CM", "Dm", "G7", "F#dim", "Bbsus4".</summary>
    private static string ToCatalogChordToken(Chord chord)
    {
        // C# and F# stay sharp while the other black keys are spelled as flats. Unlisted roots use
        // their enum name.
        string root = chord.Root switch
        {
            PitchClass.Cs => "C#",
            PitchClass.Ds => "Eb",
            PitchClass.Fs => "F#",
            PitchClass.Gs => "Ab",
            PitchClass.As => "Bb",
            _ => chord.Root.ToString()
        };
        // Qualities not listed, including the major triad, become "M".
        string quality = chord.Quality switch
        {
            ChordQuality.Minor          => "m",
            ChordQuality.Dominant7      => "7",
            ChordQuality.Minor7         => "m7",
            ChordQuality.Major7         => "M7",
            ChordQuality.HalfDiminished7 => "m7b5",
            ChordQuality.Sus2           => "sus2",
            ChordQuality.Sus4           => "sus4",
            ChordQuality.Diminished     => "dim",
            ChordQuality.Diminished7    => "dim0",
            _                           => "M"
        };
        return root + quality;
    }

    /// <summary>Pitch-class shift by octaves so the active register lands in the target octave (e.g. C2–C3 for bass).</summary>
    private static void ShiftPatternToOctave(Pattern pattern, int targetOctave)
    {
        if (pattern.Events.Count == 0) return;
        // For an even number of notes this takes the upper of the two middle notes.
        int medianNote = pattern.Events.OrderBy(n => n.MidiNote).ElementAt(pattern.Events.Count / 2).MidiNote;
        int currentOctave = medianNote / 12 - 1; // MIDI 24 = C1, 36 = C2, 48 = C3
        // For example, a median note of 52 gives 52/12−1 = 3. Target octave 2 then shifts by −12
        // semitones, and the whole pattern moves by whole octaves.
        int semitones = (targetOctave - currentOctave) * 12;
        if (semitones != 0) pattern.Transpose(semitones);
    }

    // ---- pending rewrite state ----

    private PendingRewrite? _pendingRewrite;

    /// <summary>
    /// Keeps the target section, track and index from generation time, so accepting writes to them
    /// rather than to whatever is selected when the user answers.
    /// </summary>
    private sealed record PendingRewrite(
        AiGenerationResult Result,
        CompositionService Cs,
        Projects.SectionRegion Section,
        Track Track,
        int SectionIndex);
}
