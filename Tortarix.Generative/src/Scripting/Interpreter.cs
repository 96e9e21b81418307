using System.Runtime.InteropServices;
using Tortarix.Generative.Arrangement;
using Tortarix.Generative.Background;
using Tortarix.Generative.Generated;
using Tortarix.Generative.Groove;
using Tortarix.Generative.Texture;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

namespace Tortarix.Generative.Scripting;

/// <summary>
/// Runs a track's script through all of its handlers. It reads the source notes,
/// the harmony, the key and the mix so far; it writes notes, a mute flag and log
/// lines, and nothing else.
/// </summary>
internal sealed class Interpreter
{
	private const int MaxRepeat = 100000;
	private static readonly long BeatTicks = SequencerClock.TicksPerBeat; // n beat = a quarter note
	private static readonly int BeatsPerBar = (int)(SequencerClock.TicksPerBar / BeatTicks);

	private readonly GeneratedTrackContext _ctx;
	private readonly Random _random;
	private readonly List<NoteEvent> _notes = new();
	private readonly List<string> _log = new();
	private readonly Dictionary<string, ScriptValue> _vars = new(StringComparer.Ordinal);

	// Context derived once from the track/key: the source's read-only values (density,
	// range) and the mix so far, which is the track's layers before the script runs.
	// The mix density also counts the drum hits.
	private readonly List<NoteEvent> _sourceNotes;
	private readonly int _barCount;
	private readonly int _totalBeats;
	private readonly double _density;
	private readonly int _sourceLow;
	private readonly int _sourceHigh;
	private readonly List<NoteEvent> _mixPitched;
	private readonly double _mixDensity;
	private readonly int _mixLow;
	private readonly int _mixHigh;
	// Built lazily from the track's layers on first use.
	private RegisterOccupancy? _occupancy;
	private OnsetField? _mixOnsets;

	// Harmony: chords identified from the source notes sounding together at each onset.
	private readonly List<CurrentChord> _sourceChords;

	// Mutated while the handlers run.
	private bool _muted;
	private HandlerKind _kind;
	private int _barStartBeats; // zero-based beat offset of the bar being walked
	private int _barIndex; // zero-based within handler kind (bar/beat handlers)
	private int _beatIndex;
	private bool _inSourceNote;
	private NoteEvent _sourceNote;
	private int _sourceIndex;
	private CurrentChord? _chord;

	private Interpreter(GeneratedTrackContext ctx)
	{
		_ctx = ctx;
		_random = new Random(ctx.Seed);
		_sourceNotes = ctx.MasterNotes.OrderBy(n => n.StartTick).ToList();
		// At least one bar and one beat, even for an empty or zero-length track, so the loops run
		// and the densities below never divide by zero.
		_barCount = Math.Max(1, (int)Math.Ceiling(ctx.LengthTicks / (double)SequencerClock.TicksPerBar));
		_totalBeats = Math.Max(1, (int)Math.Ceiling(ctx.LengthTicks / (double)BeatTicks));
		// Notes per beat, capped at 1; a note on every beat already reads as fully dense.
		_density = Math.Clamp(_sourceNotes.Count / (double)_totalBeats, 0, 1);
		// With no source notes both ends of the range are 0, the same value a real note 0 would
		// give.
		_sourceLow = _sourceNotes.Count > 0 ? _sourceNotes.Min(n => n.MidiNote) : 0;
		_sourceHigh = _sourceNotes.Count > 0 ? _sourceNotes.Max(n => n.MidiNote) : 0;
		_sourceChords = DetectSourceChords();
		// Direction, movement, then background notes.
		var layerNotes = ctx.Layers.DirectionNotes.Concat(ctx.Layers.MovementNotes)
			.Concat(ctx.Layers.BackgroundNotes).ToList();
		_mixPitched = layerNotes;
		_mixDensity = Math.Clamp(
			(layerNotes.Count + ctx.Layers.PercussionOnsets.Count) / (double)_totalBeats, 0, 1);
		_mixLow = _mixPitched.Count > 0 ? _mixPitched.Min(n => n.MidiNote) : 0;
		_mixHigh = _mixPitched.Count > 0 ? _mixPitched.Max(n => n.MidiNote) : 0;
	}

	private RegisterOccupancy Occupancy =>
		_occupancy ??= new RegisterOccupancy(_ctx.Layers, _ctx.LengthTicks);

	/// <summary>Every onset that is here before the script runs — the track's own
	/// layers and the drum hits — for the onset query (mix_busy_at).</summary>
	private OnsetField MixOnsets =>
		_mixOnsets ??= new OnsetField([.. _mixPitched, .. _ctx.Layers.PercussionOnsets], _ctx.LengthTicks);

	private List<CurrentChord> DetectSourceChords()
	{
		var chords = new List<CurrentChord>();
		int i = 0;
		while (i < _sourceNotes.Count)
		{
			long onset = _sourceNotes[i].StartTick;
			var pcs = new HashSet<PitchClass>();
			long duration = 0;
			int j = i;
			// Notes starting within 60 ticks (an eighth of a beat) of the group's first onset
			// count as sounding together; the window is measured from that first onset, not from
			// the previous note.
			while (j < _sourceNotes.Count && _sourceNotes[j].StartTick - onset <= 60)
			{
				pcs.Add(_sourceNotes[j].Note.Pitch);
				duration = Math.Max(duration, _sourceNotes[j].DurationTicks);
				j++;
			}
			// Fewer than three distinct pitch classes are not treated as a chord, and groups the
			// identifier cannot name are dropped without a script error.
			if (pcs.Count >= 3)
			{
				var chord = ChordIdentifier.Identify(pcs, _ctx.Key);
				if (chord is not null) chords.Add(new CurrentChord(chord, onset, duration));
			}
			// Always moves forward: the inner loop takes at least the note at i, so j > i holds
			// and each source note belongs to exactly one group.
			i = j > i ? j : i + 1;
		}
		return chords;
	}

	/// <summary>Interprets a script once and returns what its handlers emitted.</summary>
	public static ScriptRunResult Run(ScriptNode script, GeneratedTrackContext ctx)
	{
		var interpreter = new Interpreter(ctx);
		interpreter.Execute(script);
		// Handlers emit in run order, so notes are sorted here before they are returned.
		interpreter._notes.Sort();
		return new ScriptRunResult(interpreter._notes, interpreter._muted, interpreter._log);
	}

	private void Execute(ScriptNode script)
	{
		foreach (var handler in script.Handlers) RunHandler(handler);
	}

	// ------------------------------------------------------------- handlers

	private void RunHandler(Handler handler)
	{
		// Set first so CurrentTick reads the right index for this handler; values left over from
		// an earlier handler are not reset.
		_kind = handler.Kind;
		switch (handler.Kind)
		{
			case HandlerKind.Init:
				_barStartBeats = 0;
				_inSourceNote = false;
				ExecBlock(handler.Body);
				break;
			case HandlerKind.Bar:
				_inSourceNote = false;
				for (_barIndex = 0; _barIndex < _barCount; _barIndex++)
				{
					_barStartBeats = _barIndex * BeatsPerBar;
					ExecBlock(handler.Body);
				}
				break;
			case HandlerKind.Beat:
				_inSourceNote = false;
				for (_beatIndex = 0; _beatIndex < _totalBeats; _beatIndex++)
				{
					// The bar start follows the beat, so emit_note beats stay bar-relative here
					// too.
					_barStartBeats = (_beatIndex / BeatsPerBar) * BeatsPerBar;
					ExecBlock(handler.Body);
				}
				break;
			case HandlerKind.SourceNote:
				_inSourceNote = true;
				// Source-note and chord handlers place emitted beats from the start of the track,
				// not from the start of the bar.
				_barStartBeats = 0;
				for (_sourceIndex = 0; _sourceIndex < _sourceNotes.Count; _sourceIndex++)
				{
					_sourceNote = _sourceNotes[_sourceIndex];
					ExecBlock(handler.Body);
				}
				_inSourceNote = false;
				break;
			case HandlerKind.SourceChord:
				RunChordHandler(handler.Body, _sourceChords);
				break;
			case HandlerKind.HarmonicChord:
				RunChordHandler(handler.Body,
					_ctx.Chords.OrderBy(s => s.StartTick).Select(s =>
						new CurrentChord(s.Chord, s.StartTick, s.DurationTicks)));
				break;
		}
	}

	private void RunChordHandler(IReadOnlyList<Stmt> body, IEnumerable<CurrentChord> chords)
	{
		_inSourceNote = false;
		_barStartBeats = 0;
		foreach (var chord in chords)
		{
			_chord = chord;
			ExecBlock(body);
		}
		// Cleared so chord values throw once the chord handler has finished.
		_chord = null;
	}

	// ------------------------------------------------------------ statements

	private void ExecBlock(IReadOnlyList<Stmt> body)
	{
		foreach (var stmt in body) ExecStmt(stmt);
	}

	private void ExecStmt(Stmt stmt)
	{
		switch (stmt)
		{
			case VarDecl v:
				_vars[v.Name] = Eval(v.Value);
				break;
			case IfStmt i:
				ExecBlock(Eval(i.Condition).IsTruthy ? i.Then : i.Else);
				break;
			case RepeatStmt r:
				// Rounded to the nearest whole number; zero or negative counts run the body no
				// times. Only large counts are rejected.
				int count = (int)Math.Round(Eval(r.Count).AsNumber(r.Line));
				if (count > MaxRepeat)
					throw new ScriptException($"repeat count {count} is too large (max {MaxRepeat})", r.Line);
				for (int k = 0; k < count; k++)
				{
					// The index variable counts from 0 and stays set in _vars after the loop ends.
					if (r.IndexVar is not null) _vars[r.IndexVar] = ScriptValue.Num(k);
					ExecBlock(r.Body);
				}
				break;
			case ExprStmt e:
				Eval(e.Expression);
				break;
		}
	}

	// ----------------------------------------------------------- expressions

	private ScriptValue Eval(Expr expr) => expr switch
	{
		NumberLit n => ScriptValue.Num(n.Value),
		StringLit s => ScriptValue.Text(s.Value),
		BoolLit b => ScriptValue.Bool(b.Value),
		VarRef v => EvalVar(v),
		Unary u => EvalUnary(u),
		Binary b => EvalBinary(b),
		Call c => EvalCall(c),
		_ => throw new ScriptException("unsupported expression", expr.Line),
	};

	private ScriptValue EvalVar(VarRef v)
	{
		switch (v.Name)
		{
			// how far along — the bar (bar handler) or the beat (beat handler) walked now
			case "bar_index": return ScriptValue.Num(_barIndex + 1);
			case "beat_index": return ScriptValue.Num(_beatIndex + 1);
			case "bar_count": return ScriptValue.Num(_barCount);
			// read-only shape of the source
			case "source_density": return ScriptValue.Num(_density);
			case "source_low": return ScriptValue.Num(_sourceLow);
			case "source_high": return ScriptValue.Num(_sourceHigh);
			// the mix so far: the track's layers before the script runs
			case "mix_density": return ScriptValue.Num(_mixDensity);
			case "mix_low": return ScriptValue.Num(_mixLow);
			case "mix_high": return ScriptValue.Num(_mixHigh);
			// the note being played over (source_note handler only)
			case "source_pitch": return ScriptValue.Num(SourceNote(v.Line).MidiNote);
			case "source_beat": return ScriptValue.Num(SourceNote(v.Line).StartTick / (double)BeatTicks + 1.0);
			case "source_length": return ScriptValue.Num(SourceNote(v.Line).DurationTicks / (double)BeatTicks);
			case "source_velocity": return ScriptValue.Num(SourceNote(v.Line).Velocity);
			// Integer division truncates, giving a 1-based bar number.
			case "source_bar": return ScriptValue.Num(SourceNote(v.Line).StartTick / SequencerClock.TicksPerBar + 1);
			case "source_beat_in_bar":
				return ScriptValue.Num(SourceNote(v.Line).StartTick % SequencerClock.TicksPerBar / (double)BeatTicks + 1);
			// position in the bar: where the walking handler is right now
			case "is_downbeat": return ScriptValue.Bool(CurrentTick() % SequencerClock.TicksPerBar == 0);
			case "is_offbeat": return ScriptValue.Bool(CurrentTick() % BeatTicks != 0);
			case "position_in_bar":
				return ScriptValue.Num((double)(CurrentTick() % SequencerClock.TicksPerBar) / SequencerClock.TicksPerBar);
			// harmony
			case "chord_root": return ScriptValue.Num(ChordToneMidi(ChordCtx(v.Line), 0));
			case "chord_quality": return ScriptValue.Text(QualityWord(ChordCtx(v.Line).Chord.Quality));
			case "chord_size": return ScriptValue.Num(ChordCtx(v.Line).Chord.Intervals.Length);
			case "chord_beat": return ScriptValue.Num(ChordCtx(v.Line).StartTick / (double)BeatTicks + 1.0);
			case "chord_length": return ScriptValue.Num(ChordCtx(v.Line).DurationTicks / (double)BeatTicks);
			case "has_harmony": return ScriptValue.Bool(ActiveHarmonyChord() is not null);
			// key & musical values
			case "key": return ScriptValue.Text(_ctx.Key?.Scale.ToString() ?? "");
			case "whole": return ScriptValue.Num(4);
			case "half": return ScriptValue.Num(2);
			case "quarter": return ScriptValue.Num(1);
			case "eighth": return ScriptValue.Num(0.5);
			case "sixteenth": return ScriptValue.Num(0.25);
			default:
				// Script variables are looked up only after every built-in name, so a variable
				// named bar_index is shadowed.
				if (_vars.TryGetValue(v.Name, out var value)) return value;
				throw new ScriptException($"unknown name '{v.Name}'", v.Line);
		}
	}

	private NoteEvent SourceNote(int line)
	{
		if (!_inSourceNote)
			throw new ScriptException("source_* values are only available inside 'on source_note'", line);
		return _sourceNote;
	}

	/// <summary>The source run the 'on source_note' handler is standing on, as its
	/// length in beats: consecutive source notes of the same pitch joined while the
	/// gap between them stays within <c>max_gap</c> beats. Outside a source-note
	/// handler this is a script error.</summary>
	private double SourceRunLengthBeats(Call c)
	{
		SourceNote(c.Line);
		long maxGap = MaxGapTicks(c);
		var note = _sourceNotes[_sourceIndex];
		long end = note.StartTick + note.DurationTicks;
		for (int k = _sourceIndex + 1; k < _sourceNotes.Count; k++)
		{
			var next = _sourceNotes[k];
			// A run ends at the first note of a different pitch or a gap wider than maxGap,
			// measured from the furthest end reached so far, so overlapping notes extend the run.
			if (next.MidiNote != note.MidiNote || next.StartTick - end > maxGap) break;
			end = Math.Max(end, next.StartTick + next.DurationTicks);
		}
		return (end - note.StartTick) / (double)BeatTicks;
	}

	/// <summary>True when the source note the 'on source_note' handler is standing on
	/// opens its run — the first note, a pitch change, or a gap longer than
	/// <c>max_gap</c> beats since the previous one — so a part gates its entry to
	/// once per run instead of once per repeated note.</summary>
	private bool IsSourceRunStart(Call c)
	{
		SourceNote(c.Line);
		// The first source note always opens a run.
		if (_sourceIndex == 0) return true;
		long maxGap = MaxGapTicks(c);
		var previous = _sourceNotes[_sourceIndex - 1];
		var note = _sourceNotes[_sourceIndex];
		if (previous.MidiNote != note.MidiNote) return true;
		return note.StartTick - (previous.StartTick + previous.DurationTicks) > maxGap;
	}

	private long MaxGapTicks(Call c)
	{
		double gap = c.Args.Count > 0 ? Arg(c, 0) : 0;
		// A missing argument means a gap of 0 beats, and negative gaps count as 0: only touching
		// or overlapping notes join.
		return (long)Math.Round(Math.Max(0, gap) * BeatTicks);
	}

	/// <summary>Tick the current handler is standing on (0 for tick-less handlers).</summary>
	private long CurrentTick() => _kind switch
	{
		HandlerKind.SourceNote => _sourceNote.StartTick,
		HandlerKind.Bar => _barIndex * SequencerClock.TicksPerBar,
		HandlerKind.Beat => _beatIndex * BeatTicks,
		HandlerKind.SourceChord or HandlerKind.HarmonicChord => _chord?.StartTick ?? 0,
		_ => 0,
	};

	private CurrentChord ChordCtx(int line) =>
		_chord ?? throw new ScriptException(
			"chord values are only available inside 'on source_chord' or 'on harmonic_chord'", line);

	/// <summary>Absolute MIDI of chord tone N, wrapping over octaves (negative N
	/// counts from the top: -1 is the chord's highest tone).</summary>
	private int ChordToneMidi(CurrentChord c, int toneIndex)
	{
		var intervals = c.Chord.Intervals;
		int count = intervals.Length;
		// DivRem truncates toward zero, so a negative index leaves a negative remainder; the next
		// line shifts it up one octave step. For a triad, index -1 gives octave -1 and position 2,
		// the fifth an octave down.
		int octave = Math.DivRem(toneIndex, count, out int position);
		if (position < 0) { position += count; octave--; }
		return RootBaseMidi(c.Chord.Root) + intervals[position] + 12 * octave;
	}

	private int RootBaseMidi(PitchClass root)
	{
		int low = _ctx.LowMidi;
		// Double modulo keeps the offset in 0..11 even when the root's pitch class is below
		// LowMidi's; the result is the lowest MIDI note at or above LowMidi with that pitch class.
		int offset = (((int)root - low) % 12 + 12) % 12;
		return low + offset;
	}

	private Chord? ActiveHarmonyChord() => HarmonicSlot.ActiveChordAt(_ctx.Chords, CurrentTick());

	/// <summary>The chord tone closest to a pitch, preferring the one above on a tie.</summary>
	private static int NearestChordTone(int pitch, Chord chord)
	{
		var tones = chord.PitchClasses();
		// Checks above before below at each distance, which gives the tie to the tone above; after
		// twelve steps every pitch class has been tried.
		for (int offset = 0; offset < 12; offset++)
		{
			if (tones.Contains((PitchClass)((((pitch + offset) % 12) + 12) % 12))) return pitch + offset;
			if (tones.Contains((PitchClass)((((pitch - offset) % 12) + 12) % 12))) return pitch - offset;
		}
		return pitch;
	}

	private static string QualityWord(ChordQuality quality) => quality switch
	{
		ChordQuality.Major => "major",
		ChordQuality.Minor => "minor",
		ChordQuality.Diminished => "dim",
		ChordQuality.Augmented => "aug",
		ChordQuality.Major7 => "maj7",
		ChordQuality.Minor7 => "min7",
		ChordQuality.Dominant7 => "dom7",
		ChordQuality.Diminished7 => "dim7",
		ChordQuality.HalfDiminished7 => "halfdim7",
		ChordQuality.Sus2 => "sus2",
		ChordQuality.Sus4 => "sus4",
		ChordQuality.Major9 => "maj9",
		ChordQuality.Minor9 => "min9",
		ChordQuality.Dominant9 => "dom9",
		ChordQuality.MinorFlat9 => "minb9",
		ChordQuality.HalfDiminishedFlat9 => "halfdimb9",
		_ => "major",
	};

	// chord tone N is the Nth note of the 1-3-5-7 stack above the chord root
	private static int ToneIndex(double toneNumber) => ((int)Math.Round(toneNumber) - 1) / 2;

	private ScriptValue ArpTone(Call c)
	{
		var ctx = ChordCtx(c.Line);
		int step = (int)Math.Round(Arg(c, 0));
		int octaves = Math.Max(1, (int)Math.Round(Arg(c, 1)));
		// The arpeggio cycles through every chord tone in each octave before wrapping; a triad
		// over two octaves has a period of 6, so step 7 gives index 1.
		int period = ctx.Chord.Intervals.Length * octaves;
		// Wraps negative steps into 0..period-1, so the arpeggio runs up cyclically instead of
		// falling below the root.
		int index = ((step % period) + period) % period;
		return ScriptValue.Num(ChordToneMidi(ctx, index));
	}

	private ScriptValue Euclid(Call c)
	{
		int index = (int)Math.Round(Arg(c, 0));
		int onsets = (int)Math.Round(Arg(c, 1));
		int steps = (int)Math.Round(Arg(c, 2));
		if (steps <= 0) return ScriptValue.Bool(false);
		var pattern = EuclideanRhythm.Pattern(onsets, steps, 0);
		// The index wraps into the pattern, so a script can pass a running beat count; steps of
		// zero or less were already answered false above.
		return ScriptValue.Bool(pattern[((index % steps) + steps) % steps]);
	}

	/// <summary>The metric weight at a 1-based beat, read at sixteenth-note steps
	/// within the bar.</summary>
	private double MetricAccent(double beat)
	{
		// Wraps the 1-based beat into a 0-based offset inside one bar, so beats past the first bar
		// or below 1 fold back in; with four beats per bar, beat 6.5 gives 1.5 and beat 0 gives 3.
		double withinBar = beat - 1 - Math.Floor((beat - 1) / BeatsPerBar) * BeatsPerBar; // 0-based
		int quarterDiv = BeatsPerBar * 4;
		// Quarters the beat into sixteenth steps and wraps again, because rounding can land one
		// past the bar's last step; withinBar 3.9 rounds to step 16, which wraps to 0.
		int step = ((int)Math.Round(withinBar * 4) % quarterDiv + quarterDiv) % quarterDiv;
		return MetricWeights.At(step);
	}

	private ScriptValue Pick(Call c)
	{
		if (c.Args.Count == 0) throw new ScriptException("pick needs at least one value", c.Line);
		// NextDouble is below 1, so the index is below Count; the Min is a guard. Only the chosen
		// argument is evaluated, so the others run none of their effects.
		int i = Math.Min((int)(_random.NextDouble() * c.Args.Count), c.Args.Count - 1);
		return Eval(c.Args[i]);
	}

	private static PitchClass PitchClassOf(double midi) =>
		(PitchClass)((((int)Math.Round(midi)) % 12 + 12) % 12);

	private Scale KeyScale(int line) => _ctx.Key?.Scale
		?? throw new ScriptException("this needs a project key (scale_degree / in_key / snap_to_key)", line);

	private ScriptValue EvalUnary(Unary u)
	{
		var operand = Eval(u.Operand);
		return u.Op switch
		{
			"-" => ScriptValue.Num(-operand.AsNumber(u.Line)),
			"not" => ScriptValue.Bool(!operand.IsTruthy),
			_ => throw new ScriptException($"unknown operator '{u.Op}'", u.Line),
		};
	}

	private ScriptValue EvalBinary(Binary b)
	{
		// short-circuit logic
		if (b.Op == "and") return ScriptValue.Bool(Eval(b.Left).IsTruthy && Eval(b.Right).IsTruthy);
		if (b.Op == "or") return ScriptValue.Bool(Eval(b.Left).IsTruthy || Eval(b.Right).IsTruthy);

		var left = Eval(b.Left);
		var right = Eval(b.Right);
		switch (b.Op)
		{
			case "==": return ScriptValue.Bool(AreEqual(left, right));
			case "!=": return ScriptValue.Bool(!AreEqual(left, right));
		}
		double x = left.AsNumber(b.Line), y = right.AsNumber(b.Line);
		return b.Op switch
		{
			"+" => ScriptValue.Num(x + y),
			"-" => ScriptValue.Num(x - y),
			"*" => ScriptValue.Num(x * y),
			// divide by zero yields 0 rather than an error
			"/" => ScriptValue.Num(y == 0 ? 0 : x / y),
			"<" => ScriptValue.Bool(x < y),
			"<=" => ScriptValue.Bool(x <= y),
			">" => ScriptValue.Bool(x > y),
			">=" => ScriptValue.Bool(x >= y),
			_ => throw new ScriptException($"unknown operator '{b.Op}'", b.Line),
		};
	}

	private static bool AreEqual(ScriptValue a, ScriptValue b)
	{
		if (a.IsString && b.IsString) return a.Str == b.Str;
		// A string never equals a number, so "1" == 1 is false.
		if (!a.IsString && !b.IsString) return a.Number == b.Number;
		return false;
	}

	private ScriptValue EvalCall(Call c) => c.Name switch
	{
		// effects
		"emit_note" => EmitNote(c),
		"mute" => Mute(c),
		"log" => Log(c),
		// source relationships
		"source_run_length" => ScriptValue.Num(SourceRunLengthBeats(c)),
		"is_run_start" => ScriptValue.Bool(IsSourceRunStart(c)),
		// whether the mix so far is crowded in the register band of a pitch
		"mix_crowded" => ScriptValue.Bool(MixCrowdedAt(Arg(c, 0))),
		// whether the mix so far has an onset at this beat's position in the bar
		"mix_busy_at" => ScriptValue.Bool(MixBusyAtBeat(Arg(c, 0))),
		// the nearest occupant-free register above a pitch, or the pitch itself
		"place_open" => ScriptValue.Num(PlaceOpen(Arg(c, 0))),
		// numbers
		"random" => ScriptValue.Num(_random.NextDouble()),
		"min" => ScriptValue.Num(Math.Min(Arg(c, 0), Arg(c, 1))),
		"max" => ScriptValue.Num(Math.Max(Arg(c, 0), Arg(c, 1))),
		"clamp" => ScriptValue.Num(Math.Clamp(Arg(c, 0), Arg(c, 1), Arg(c, 2))),
		"round" => ScriptValue.Num(Math.Round(Arg(c, 0))),
		"floor" => ScriptValue.Num(Math.Floor(Arg(c, 0))),
		"ceil" => ScriptValue.Num(Math.Ceiling(Arg(c, 0))),
		"abs" => ScriptValue.Num(Math.Abs(Arg(c, 0))),
		"sin" => ScriptValue.Num(Math.Sin(Arg(c, 0))),
		"cos" => ScriptValue.Num(Math.Cos(Arg(c, 0))),
		// harmony
		"chord_tone" => ScriptValue.Num(ChordToneMidi(ChordCtx(c.Line), ToneIndex(Arg(c, 0)))),
		"arp_tone" => ArpTone(c),
		"nearest_harmony_tone" => ScriptValue.Num(ActiveHarmonyChord() is { } chord
			? NearestChordTone((int)Math.Round(Arg(c, 0)), chord)
			: Arg(c, 0)),
		// key
		"scale_degree" => ScriptValue.Num(RootBaseMidi(KeyScale(c.Line).GetDegree((int)Math.Round(Arg(c, 0))))),
		"in_key" => ScriptValue.Bool(KeyScale(c.Line).Contains(PitchClassOf(Arg(c, 0)))),
		"snap_to_key" => ScriptValue.Num(KeyScale(c.Line).SnapToScale(Note.FromMidi((int)Math.Round(Arg(c, 0)))).MidiNote),
		// rhythm
		"subdivide" => ScriptValue.Num(Arg(c, 0) == 0 ? 0 : 1.0 / Arg(c, 0)),
		"euclid" => Euclid(c),
		"metric_accent" => ScriptValue.Num(MetricAccent(Arg(c, 0))),
		// randomness
		"humanize" => ScriptValue.Num(Arg(c, 0) + ((_random.NextDouble() * 2 - 1) * Arg(c, 1))),
		"chance" => ScriptValue.Bool(_random.NextDouble() < Arg(c, 0)),
		"pick" => Pick(c),
		_ => throw new ScriptException($"unknown function '{c.Name}'", c.Line),
	};

	private double Arg(Call c, int index)
	{
		if (index >= c.Args.Count)
			throw new ScriptException($"'{c.Name}' is missing argument {index + 1}", c.Line);
		return Eval(c.Args[index]).AsNumber(c.Line);
	}

	// ---------------------------------------------------------- mix-so-far

	/// <summary>Is the mix so far crowded in the register band of this pitch? A pitch
	/// outside the MIDI range is never crowded.</summary>
	private bool MixCrowdedAt(double pitch)
	{
		int p = (int)Math.Round(pitch);
		if (p < 0 || p > 127) return false;
		return Occupancy.IsCrowded(RegisterBands.Of(p));
	}

	private bool MixBusyAtBeat(double beat)
	{
		// the beat's position within the bar, in sixteenth-note steps
		long withinBar = (long)Math.Round((beat - 1) * BeatTicks);
		if (withinBar < 0) withinBar = 0;
		// 120 ticks is a sixteenth at 480 ticks per beat, so beat 2.5 is 720 ticks into the bar,
		// which is step 6.
		return MixOnsets.IsBusyAt((int)(withinBar % SequencerClock.TicksPerBar / SequencerClock.SixteenthNote));
	}

	/// <summary>The nearest occupant-free register above a pitch, at that pitch's
	/// pitch class. Returns the pitch itself when the pitch is not playable or
	/// nothing above is clear — the script's own fallback decides what to do then.</summary>
	private double PlaceOpen(double pitch)
	{
		int p = (int)Math.Round(pitch);
		if (p < 0 || p > 127) return pitch;
		// The search starts an octave below the pitch, so the pitch's own register counts as a
		// candidate.
		var window = TextureTarget.Above(p - 12, Occupancy, _ctx.LowMidi, _ctx.HighMidi);
		if (window is null) return pitch;
		int placed = RegisterBands.PlacePitchClass(Note.FromMidi(p).Pitch,
			window.TargetMidi, window.LowMidi, window.HighMidi);
		return placed;
	}

	private ScriptValue EmitNote(Call c)
	{
		if (c.Args.Count < 2)
			throw new ScriptException("emit_note needs at least a pitch and a beat", c.Line);
		int midi = (int)Math.Round(Arg(c, 0));
		double beat = Arg(c, 1);
		double length = c.Args.Count > 2 ? Arg(c, 2) : 1; // n beats
		float velocity = c.Args.Count > 3 ? (float)Arg(c, 3) : 0.8f;

		if (midi is < 0 or > 127) return ScriptValue.Num(0);
		// Beat 1 is the start of the current bar; the beat is added to the bar offset the handler
		// set.
		long start = (long)Math.Round((_barStartBeats + (beat - 1)) * BeatTicks);
		// Notes outside the track are dropped without a message, and so are pitches outside 0..127
		// above.
		if (start < 0 || start >= _ctx.LengthTicks) return ScriptValue.Num(0);
		long duration = Math.Max(1, (long)Math.Round(length * BeatTicks));
		// Duration is at least one tick and is cut at the end of the track.
		duration = Math.Min(duration, _ctx.LengthTicks - start);
		// Velocity is kept in 0.05..1, so a note never ends up silent.
		_notes.Add(new NoteEvent(Note.FromMidi(midi), start, duration, Math.Clamp(velocity, 0.05f, 1f)));
		return ScriptValue.Num(0);
	}

	private ScriptValue Mute(Call c)
	{
		if (c.Args.Count < 1) throw new ScriptException("mute needs an argument (true or false)", c.Line);
		// The last mute call wins, in whichever handler it runs.
		_muted = Eval(c.Args[0]).IsTruthy;
		return ScriptValue.Num(0);
	}

	private ScriptValue Log(Call c)
	{
		string message = c.Args.Count > 0 ? Eval(c.Args[0]).Display() : "";
		_log.Add(message);
		return ScriptValue.Num(0);
	}

	private readonly record struct CurrentChord(Chord Chord, long StartTick, long DurationTicks);
}
