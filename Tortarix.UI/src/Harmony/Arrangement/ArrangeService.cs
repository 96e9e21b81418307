/*
 * Turns the chord progression of the current section into up to four staged layers (groove, bass,
 * melody, background) and writes them into that section's track data. Generate builds one
 * ArrangeContext from the section, rebases its chords to section-relative ticks, and runs the
 * layers it is asked to regenerate in the fixed Order. Each generator sees the other layers
 * already staged, through a LayerContext. The resulting immutable ArrangeDraft is later passed to
 * Apply, which writes note layers through the open editor or a PartialReplaceCommand, and drum
 * layers row by row, matched on voice role. Track suggestion and creation pick tracks and
 * instruments by General MIDI family.
 */
namespace Tortarix.UI.Harmony.Arrangement;

using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Tortarix.Audio;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.Generative.Arrangement;
using Tortarix.Generative.Background;
using Tortarix.Generative.Composed;
using Tortarix.Generative.Groove;
using Tortarix.Genre.Model;
using Tortarix.Projects;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Scales;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Harmony.Style;
using Tortarix.UI.Instruments.Shared;
using Tortarix.UI.Studio.Projects;

/// <summary>
/// Owns all business logic for the Arrange tab. Reads composition state from <see
/// cref="CompositionService" />, does the model work, and writes results back to the
/// project. The panel's ViewModel stays a display/edit mirror; generation and apply
/// logic lives here so it is testable without Avalonia.
/// </summary>
internal sealed class ArrangeService
{
   /// <summary>
   /// Fixes the order for both generation and apply. A regenerated layer sees fresh notes from
   /// layers regenerated before it, sees kept layers as they were, and sees nothing for layers that
   /// are still waiting to be regenerated.
   /// </summary>
   private static readonly ArrangeLayer[] Order =
      [ArrangeLayer.Groove, ArrangeLayer.Bass, ArrangeLayer.Melody, ArrangeLayer.Background];

   private readonly SongArrangementService _arrangement;
   private readonly CompositionService _composition;
   private readonly GenreService _genreService;
   private readonly IInstrumentLibrary _instrumentLibrary;
   private readonly IInstrumentLoader _instrumentLoader;
   private readonly ProjectService _projectService;

   public ArrangeService(
      CompositionService composition,
      GenreService genreService,
      ProjectService projectService,
      SongArrangementService arrangement,
      IInstrumentLibrary instrumentLibrary,
      IInstrumentLoader instrumentLoader)
   {
      _composition = composition;
      _genreService = genreService;
      _projectService = projectService;
      _arrangement = arrangement;
      _instrumentLibrary = instrumentLibrary;
      _instrumentLoader = instrumentLoader;
   }

   /// <summary>
   /// Generate returns its input draft unchanged when this is false.
   /// </summary>
   public bool HasChordProgression => _composition.ChordProgression.Count > 0;

   /// <summary>
   /// Falls back to the neutral profile when no genre is active, so generation always has a
   /// profile. GenreName stays null in that case.
   /// </summary>
   public GenreProfile Genre => _genreService.ActiveGenre ?? GenreProfile.Neutral;

   public string? GenreName => _genreService.ActiveGenre?.Name;

   /// <summary>
   /// Recomputed from the current genre on every read.
   /// </summary>
   public RegisterPlan Registers => RegisterPlanner.For(this.Genre);

   public IReadOnlyList<Track> MelodicTracks()
   {
      return _composition.Tracks.Where(t => t.Type == TrackType.Melodic).ToList();
   }

   public IReadOnlyList<Track> DrumTracks()
   {
      return _composition.Tracks.Where(t => t.Type == TrackType.Drums).ToList();
   }

   public IReadOnlyList<Track> TracksFor(ArrangeLayer layer)
   {
      return layer == ArrangeLayer.Groove ? this.DrumTracks() : this.MelodicTracks();
   }

   /// <summary>
   /// Unknown when the track has no instrument or its id is not in the library. The library list is
   /// scanned on each call.
   /// </summary>
   public GeneralMidiFamily FamilyOf(Track track)
   {
      if (track.InstrumentId == null)
      {
         return GeneralMidiFamily.Unknown;
      }

      InstrumentInfo? info = _instrumentLibrary.GetAll().FirstOrDefault(i => i.Id == track.InstrumentId);

      return info?.MidiFamily ?? GeneralMidiFamily.Unknown;
   }

   /// <summary>
   /// Bass and Background take the first melodic track whose instrument is in the bass or synth pad
   /// family. Groove takes the first drum track. Null means no candidate was found.
   /// </summary>
   public string? SuggestForLayer(ArrangeLayer layer)
   {
      IReadOnlyList<Track> melodic = this.MelodicTracks();

      return layer switch
      {
         ArrangeLayer.Melody => this.ResolveMelodyTrack(melodic)?.Id,
         ArrangeLayer.Bass => melodic.FirstOrDefault(t => this.FamilyOf(t) == GeneralMidiFamily.Bass)?.Id,
         ArrangeLayer.Groove => this.DrumTracks().FirstOrDefault()?.Id,
         ArrangeLayer.Background => melodic.FirstOrDefault(t => this.FamilyOf(t) == GeneralMidiFamily.SynthPad)?.Id,
         _ => null,
      };
   }

   /// <summary>
   /// The track is added to the project before any instrument search, so it is returned even when
   /// no instrument matches. Melody, and any layer not listed below, gets the SynthLead family and
   /// the name "Melody".
   /// </summary>
   public Track CreateTrack(ArrangeLayer layer)
   {
      GeneralMidiFamily family = FamilyForLayer(layer);
      TrackType type = layer == ArrangeLayer.Groove ? TrackType.Drums : TrackType.Melodic;
      Track track = _projectService.AddTrack(NameForLayer(layer), type);

      // Instrument search goes from plugins of the Tortarix vendor, to any plugin, to any
      // instrument, all within the layer's General MIDI family, taking the first match in library
      // order.
      InstrumentInfo? preset = this.FindKiwiSynthPreset(family) ??
                               this.FindAnySynth(family) ??
                               this.FindAnyInstrument(family);

      if (preset != null)
      {
         // Load runs before Activate; Activate also receives the library.
         _instrumentLoader.Load(track, preset);
         _instrumentLoader.Activate(track, _instrumentLibrary);
      }

      return track;
   }

   public ArrangeDraft Generate(
      ArrangeSelection selection,
      ArrangeOptions options,
      ArrangeDraft? previous,
      IReadOnlySet<ArrangeLayer> regenerate,
      System.Random random)
   {
      // A null previous draft starts from an empty one. Every early return below hands back this
      // draft untouched, so a missing progression, section, length or chord leaves the prior
      // staging as it was.
      ArrangeDraft existing = previous ?? ArrangeDraft.Empty;

      if (!this.HasChordProgression)
      {
         return existing;
      }

      SectionRegion? section = _composition.CurrentSection;

      if (section == null)
      {
         return existing;
      }

      long length = section.LengthTicks;

      if (length <= 0)
      {
         return existing;
      }

      // Chords are clipped to the section and rebased so that tick 0 is the section start (see
      // SliceChords).
      IReadOnlyList<HarmonicSlot> chords = this.SliceChords(_composition.SectionStartTick(section), length);

      if (chords.Count == 0)
      {
         return existing;
      }

      GenreProfile genre = this.Genre;

      // A one-entry form that describes only the current section. It carries the melody contour
      // and peak overrides from the options.
      ImmutableArray<FormSection> form =
      [
         new FormSection
         {
            Role = section.Role,
            Bars = section.LengthBars,
            ContourOverride = options.MelodyContour,
            PeakHeightOverride = options.MelodyPeak,
         },
      ];

      ArrangeContext context = new(
         length,
         chords,
         _composition.Key,
         genre,
         form,
         _arrangement.SliceFor(section),
         RegisterPlanner.For(genre));

      // Works on a builder copy of the previous layers, so the previous draft itself is not
      // changed.
      ImmutableDictionary<ArrangeLayer, StagedLayer>.Builder staged =
         existing.Layers.ToBuilder();

      // Requested layers are removed up front so none of them conditions on its own old notes, or
      // on an old sibling that is about to be replaced.
      foreach (ArrangeLayer layer in regenerate)
      {
         staged.Remove(layer);
      }

      foreach (ArrangeLayer layer in Order)
      {
         string? trackId = selection.TrackFor(layer);

         // A layer with no selected track is dropped from the draft even when it was not asked to
         // regenerate.
         if (trackId == null)
         {
            staged.Remove(layer);
            continue;
         }

         // A kept layer keeps its notes and only follows a changed track selection. A kept layer
         // that was never staged stays absent.
         if (!regenerate.Contains(layer))
         {
            if (staged.TryGetValue(layer, out StagedLayer? existingLayer) &&
                existingLayer.TrackId != trackId)
            {
               staged[layer] = existingLayer with { TrackId = trackId };
            }

            continue;
         }

         // Built from the staged layers as they are at this moment, which is why the Order of the
         // loop matters.
         LayerContext siblings = BuildLayerContext(layer, staged);
         ITrackPattern? generated = GenerateLayer(layer, context, options, siblings, random);

         // A null result removes the layer, so the draft never holds an empty entry for it.
         if (generated == null)
         {
            staged.Remove(layer);
         }
         else
         {
            staged[layer] = new StagedLayer(layer, trackId, generated);
         }
      }

      return new ArrangeDraft(staged.ToImmutable());
   }

   /// <summary>
   /// Does nothing without a current section. Layers whose track no longer exists in the project
   /// are skipped without notice.
   /// </summary>
   public void Apply(ArrangeDraft draft, IMelodicEditor? activeEditor)
   {
      SectionRegion? section = _composition.CurrentSection;

      if (section == null)
      {
         return;
      }

      long sectionStart = _composition.SectionStartTick(section);

      foreach (ArrangeLayer layer in Order)
      {
         StagedLayer? staged = draft[layer];

         if (staged == null)
         {
            continue;
         }

         Track? track = _projectService.Project.Tracks.FirstOrDefault(t => t.Id == staged.TrackId);

         if (track == null)
         {
            continue;
         }

         switch (staged.Data)
         {
            case Pattern generated:
            {
               // If the section data for this track is not a note Pattern, for example a drum
               // track, the layer is skipped rather than converted.
               if (_projectService.Project.GetOrCreateData(section, track) is not Pattern pattern)
               {
                  continue;
               }

               // The whole generated event list is written as the new note content of the section
               // pattern.
               WriteNotes(pattern, generated.Events.ToArray(), activeEditor);
            }

               break;
            case DrumPattern generated:
               this.WriteDrums(section, track, generated);
               break;
         }
      }
   }

   /// <summary>
   /// Only makes sure every track named in the draft has data for the current section; no notes are
   /// written. Each track is handled independently, so the dictionary's order does not matter.
   /// </summary>
   public void EnsureSectionPatterns(ArrangeDraft draft)
   {
      SectionRegion? section = _composition.CurrentSection;

      if (section == null)
      {
         return;
      }

      foreach (StagedLayer staged in draft.Layers.Values)
      {
         Track? track = _projectService.Project.Tracks.FirstOrDefault(t => t.Id == staged.TrackId);

         if (track == null)
         {
            continue;
         }

         _projectService.Project.GetOrCreateData(section, track);
      }
   }

   /// <summary>
   /// Null for any layer not listed here, which Generate treats as dropping that layer.
   /// </summary>
   private static ITrackPattern? GenerateLayer(
      ArrangeLayer layer,
      ArrangeContext context,
      ArrangeOptions options,
      LayerContext siblings,
      System.Random random)
   {
      return layer switch
      {
         ArrangeLayer.Melody => GenerateMelody(context, options, siblings, random),
         ArrangeLayer.Bass => GenerateBass(context, options, siblings, random),
         ArrangeLayer.Groove => GenerateGroove(context, options, siblings, random),
         ArrangeLayer.Background => GenerateBackground(context, options, siblings, random),
         _ => null,
      };
   }

   private static Pattern GenerateMelody(
      ArrangeContext context,
      ArrangeOptions options,
      LayerContext siblings,
      System.Random random)
   {
      // The melody range comes from the genre's register plan. The sibling layers let the melody
      // react to the bass, groove and background already staged.
      ComposedMelodyGenerator generator = new(new ComposedOptions
      {
         Key = context.Key,
         LengthTicks = context.LengthTicks,
         Genre = context.Genre,
         Form = context.Form,
         Chords = context.Chords.ToImmutableArray(),
         Plan = context.Plan,
         Layers = siblings,
         TauMelody = options.MelodyFreedom,
         SeedMotifSteps = options.MelodyMotifNotes,
         LowMidi = context.Registers.Melody.Low,
         HighMidi = context.Registers.Melody.High,
      });

      ComposedResult result = generator.GenerateBoth(random);

      // Only the notes of the composed result are kept.
      return PatternOf("Melody", context.LengthTicks, result.Notes);
   }

   private static Pattern GenerateBass(
      ArrangeContext context,
      ArrangeOptions options,
      LayerContext siblings,
      System.Random random)
   {
      MelodicGrooveOptions bassOptions = new()
      {
         LengthTicks = context.LengthTicks,
         Chords = context.Chords,
         Genre = context.Genre,
         Form = context.Form,
         Plan = context.Plan,
         Layers = siblings,
         Voice = options.BassVoice,
         Density = options.BassDensity,
         OnsetsPerBar = options.BassOnsetsPerBar,
         LockToKick = options.BassKickLock,
         RootLock = options.BassRootLock,
         HumanizeVelocity = options.Humanize,
         Octave = options.BassVoice == MelodicGrooveVoice.Bass
            ? null
            : context.Registers.Bass.Octave,
      };

      MelodicGrooveResult result = new MelodicGrooveGenerator(bassOptions).Generate(random);

      return PatternOf("Bass", context.LengthTicks, result.Notes);
   }

   private static DrumPattern? GenerateGroove(
      ArrangeContext context,
      ArrangeOptions options,
      LayerContext siblings,
      System.Random random)
   {
      DrumGrooveOptions grooveOptions = new()
      {
         LengthTicks = context.LengthTicks,
         Genre = context.Genre,
         Form = context.Form,
         Plan = context.Plan,
         Layers = siblings,
         Density = options.GrooveDensity,
         Swing = options.GrooveSwing,
         IncludeFill = options.GrooveFill,
         HumanizeVelocity = options.Humanize,
      };

      DrumGrooveResult result = new DrumGrooveGenerator(grooveOptions).Generate(random);

      // Only the first section's pattern is used. When there are no sections the layer is dropped.
      return result.Sections.IsDefaultOrEmpty ? null : result.Sections[0].Pattern;
   }

   private static Pattern GenerateBackground(
      ArrangeContext context,
      ArrangeOptions options,
      LayerContext siblings,
      System.Random random)
   {
      BackgroundOptions backgroundOptions = new()
      {
         LengthTicks = context.LengthTicks,
         Chords = context.Chords,
         Key = context.Key,
         Genre = context.Genre,
         Form = context.Form,
         Plan = context.Plan,
         Layers = siblings,
         Richness = options.BackgroundRichness,
         Extensions = options.BackgroundExtensions,
         UsePedalTones = options.BackgroundPedalTones,
         UseModalDrone = options.BackgroundModalDrone,
         LowMidi = context.Registers.Pad.Low,
         HighMidi = context.Registers.Pad.High,
      };

      IReadOnlyList<NoteEvent> notes = new BackgroundGenerator(backgroundOptions).Generate(random);

      return PatternOf("Background", context.LengthTicks, notes);
   }

   /// <summary>
   /// Maps staged layers onto the roles the generators read: melody to DirectionNotes, bass to
   /// MovementNotes, groove to PercussionOnsets, background to BackgroundNotes. The layer being
   /// generated always gets an empty list in its own slot.
   /// </summary>
   private static LayerContext BuildLayerContext(
      ArrangeLayer self,
      IDictionary<ArrangeLayer, StagedLayer> staged)
   {
      IReadOnlyList<NoteEvent> NotesOf(ArrangeLayer layer)
      {
         if (layer == self)
         {
            return [];
         }

         return staged.TryGetValue(layer, out StagedLayer? entry) ? entry.Notes : [];
      }

      return new LayerContext
      {
         DirectionNotes = NotesOf(ArrangeLayer.Melody),
         MovementNotes = NotesOf(ArrangeLayer.Bass),
         PercussionOnsets = NotesOf(ArrangeLayer.Groove),
         BackgroundNotes = NotesOf(ArrangeLayer.Background),
      };
   }

   /// <summary>
   /// Builds a pattern as long as the section and adds the notes one at a time in the given order.
   /// </summary>
   private static Pattern PatternOf(string name, long lengthTicks, IEnumerable<NoteEvent> notes)
   {
      Pattern pattern = new(name, lengthTicks);

      foreach (NoteEvent note in notes)
      {
         pattern.AddNote(note);
      }

      return pattern;
   }

   private static void WriteNotes(Pattern pattern, NoteEvent[] notes, IMelodicEditor? activeEditor)
   {
      // When the open editor shows this same pattern object, the write goes through the editor,
      // replacing everything from tick 0, so its view stays in step.
      if (ReferenceEquals(activeEditor?.Pattern, pattern))
      {
         activeEditor!.ReplaceNotesFrom(0, notes);
         return;
      }

      // Otherwise the command is built from a snapshot of the current events and the new notes,
      // and runs directly on the pattern.
      PartialReplaceCommand command = new(pattern.Events.ToArray(), notes);
      command.Execute(pattern);
   }

   /// <summary>
   /// Every step is cleared first, so rows whose role has no match in the generated pattern end up
   /// empty. It returns without writing when the track's section data is not a drum pattern.
   /// </summary>
   private void WriteDrums(SectionRegion section, Track track, DrumPattern generated)
   {
      if (_projectService.Project.GetOrCreateData(section, track) is not DrumPattern pattern)
      {
         return;
      }

      pattern.ClearSteps();

      for (int generatedRow = 0; generatedRow < generated.Voices.Length; generatedRow++)
      {
         // Rows are matched on drum role, not on row index. If several target rows share a role,
         // only the first one receives the data.
         int targetRow = System.Array.FindIndex(
            pattern.Voices,
            v => v.Role == generated.Voices[generatedRow].Role);

         if (targetRow < 0)
         {
            continue;
         }

         // Copies only the overlap. A 32-step generated pattern written into a 16-step target
         // keeps steps 0 to 15 and drops the rest.
         int steps = System.Math.Min(generated.StepCount, pattern.StepCount);

         for (int step = 0; step < steps; step++)
         {
            pattern.Steps[targetRow, step] = generated.Steps[generatedRow, step];
            pattern.Velocities[targetRow, step] = generated.Velocities[generatedRow, step];
         }
      }

      // The fill is rebuilt against a clone of the target's voices so it addresses the target's
      // rows. A generated pattern with no fill clears the target's fill.
      pattern.Fill = generated.Fill?.RebuildWithVoices((DrumVoice[])pattern.Voices.Clone());
      pattern.FillBar = generated.FillBar;
   }

   /// <summary>
   /// The final fallback is the first melodic track whose family is neither bass nor pad. A track
   /// with no instrument counts as Unknown, so it can be chosen.
   /// </summary>
   private Track? ResolveMelodyTrack(IReadOnlyList<Track> melodic)
   {
      // Prefer the track selected in the sequencer, as long as it is a melodic track
      // whose instrument is not a bass or pad.
      Track? current = _composition.CurrentTrack;

      if (current != null &&
          current.Type == TrackType.Melodic &&
          !IsBassOrPad(this.FamilyOf(current)))
      {
         return current;
      }

      return melodic.FirstOrDefault(t => !IsBassOrPad(this.FamilyOf(t)));
   }

   private static bool IsBassOrPad(GeneralMidiFamily family)
   {
      return family == GeneralMidiFamily.Bass || family == GeneralMidiFamily.SynthPad;
   }

   private static GeneralMidiFamily FamilyForLayer(ArrangeLayer layer)
   {
      return layer switch
      {
         ArrangeLayer.Bass => GeneralMidiFamily.Bass,
         ArrangeLayer.Groove => GeneralMidiFamily.Drums,
         ArrangeLayer.Background => GeneralMidiFamily.SynthPad,
         _ => GeneralMidiFamily.SynthLead,
      };
   }

   private static string NameForLayer(ArrangeLayer layer)
   {
      return layer switch
      {
         ArrangeLayer.Bass => "Bass",
         ArrangeLayer.Groove => "Drums",
         ArrangeLayer.Background => "Background",
         _ => "Melody",
      };
   }

   /// <summary>
   /// First synth-format entry from vendor "Tortarix" in the given family, in library order.
   /// </summary>
   private Tortarix.Core.Instruments.InstrumentInfo? FindKiwiSynthPreset(GeneralMidiFamily family)
   {
      return _instrumentLibrary.GetAll().FirstOrDefault(i =>
         i.FormatType == InstrumentFormatType.Synth &&
         i.Vendor == "Tortarix" &&
         i.MidiFamily == family);
   }

   private Tortarix.Core.Instruments.InstrumentInfo? FindAnySynth(GeneralMidiFamily family)
   {
      // The or-pattern belongs to the is test, so the rule reads (Vst or Synth) and the family
      // matches.
      return _instrumentLibrary.GetAll().FirstOrDefault(i =>
         i.FormatType is InstrumentFormatType.Vst or InstrumentFormatType.Synth &&
         i.MidiFamily == family);
   }

   private Tortarix.Core.Instruments.InstrumentInfo? FindAnyInstrument(GeneralMidiFamily family)
   {
      return _instrumentLibrary.GetAll().FirstOrDefault(i => i.MidiFamily == family);
   }

   private Pattern? ResolvePattern(string trackId, long sectionStart)
   {
      Track? track = _projectService.Project.Tracks.FirstOrDefault(t => t.Id == trackId);
      PatternPlacement? placement = track?.GetPlacementAt(sectionStart);
      return placement?.Pattern as Pattern;
   }

   /// <summary>
   /// Keeps the chords that overlap the half-open range from sectionStart to sectionStart + length,
   /// clipped and rebased. Example: start 1920, length 3840, so the end is 5760. A chord from 960
   /// to 2880 becomes the slot (0, 960), and a chord starting at 5760 is skipped.
   /// </summary>
   private IReadOnlyList<HarmonicSlot> SliceChords(long sectionStart, long length)
   {
      long sectionEnd = sectionStart + length;
      List<HarmonicSlot> result = new();

      foreach (HarmonicSlot chord in _composition.ChordProgression)
      {
         if (chord.EndTick <= sectionStart || chord.StartTick >= sectionEnd)
         {
            continue;
         }

         long clampedStart = System.Math.Max(chord.StartTick, sectionStart) - sectionStart;
         long clampedEnd = System.Math.Min(chord.EndTick, sectionEnd) - sectionStart;
         result.Add(new HarmonicSlot(chord.Chord, clampedStart, clampedEnd - clampedStart));
      }

      return result;
   }

   /// <summary>
   /// Per-call inputs that every layer generator reads, built once in Generate so all layers share
   /// the same section, chords and plan.
   /// </summary>
   private sealed record ArrangeContext(
      long LengthTicks,
      IReadOnlyList<HarmonicSlot> Chords,
      MusicalKey Key,
      GenreProfile Genre,
      ImmutableArray<FormSection> Form,
      ArrangementPlan Plan,
      RegisterPlan Registers);
}
