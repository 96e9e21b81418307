using Tortarix.Core;
using Tortarix.Generative.Generated;
using Tortarix.Genre.Model;
using Tortarix.Projects;
using Tortarix.Sequencer.Guitar;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Playback;

namespace Tortarix.UI.Studio.Projects;

/// <summary>
/// Application service for mutating and querying the project aggregate.
/// </summary>
/// <remarks>
/// Methods on this service mutate properties on <see cref="Tortarix.Projects.Project"/>,
/// <see cref="Tortarix.Projects.ProjectStructure"/>, and
/// <see cref="Tortarix.Projects.TransportConfig"/> aggregate roots. Aggregate-internal
/// invariants (e.g., <see cref="Tortarix.Projects.SectionRegion.LengthBars"/> validation)
/// are enforced inside the aggregate type itself.
/// </remarks>
public sealed class ProjectService
{
    private static int _nextClipTrackId = 20000;

    private readonly IMessageBus _bus;
    private readonly PlaybackSequencer _sequencer;

    public ProjectService(PlaybackSequencer sequencer, IMessageBus bus)
    {
        _sequencer = sequencer;
        _bus = bus;
    }

    /// <summary>The current project aggregate root.</summary>
    internal Project Project { get; private set; }

    /// <summary>Appends a new section to the end of the timeline.</summary>
    /// <remarks>
    /// Creates a fresh <see cref="TrackPattern"/> for every track so the new section
    /// has clean, untouched per-track content — no copied material carries over.
    /// </remarks>
    public SectionRegion AddSection(string name, SectionRole role, int lengthBars)
    {
        var section = new SectionRegion(name, role, lengthBars);
        Project.Structure.Sections.Add(section);

        long startTick = Project.Structure.SectionStartTick(section);
        foreach (var track in Project.Tracks)
        {
            // Layer tracks have no own content — they re-host the leader's
            // placements (cloned + transposed) regardless of section ops. Skip
            // creating a TrackPattern for them.
            // Generated tracks compute their content from the leader via the recipe,
            // so new sections automatically pick up content after an explicit
            // RecomputeGeneratedTrack call. Skip the placement-add at section-insert
            // time — there's no user content to fresh-create here.
            if (track.Derivation is LayerDerivation || track.Derivation is GeneratedDerivation) continue;
            // A new section is always appended, so its start tick is the old end of the timeline.
            // No existing placement needs shifting.
            var pattern = TrackPatternFactory.CreateFresh(
                track,
                section.Name + " — " + track.Name,
                section.LengthTicks);
            // Placement length comes from the section's length in ticks, so the pattern always
            // fills its section exactly.
            track.AddPlacement(new PatternPlacement(pattern, startTick));
        }

        _bus.Publish(new SectionListChangedMessage());
        return section;
    }

    /// <summary>Adds a new empty track. Type defaults to <see cref="TrackType.Melodic"/>.</summary>
    public Track AddTrack(string? name = null, TrackType type = TrackType.Melodic)
    {
        // The number is used up even when a name is passed in, so numbering can skip values.
        int trackNumber = Project.NextTrackNumber++;
        var track = new Track(name ?? $"Track {trackNumber}")
        {
            Type = type,
            Volume = Track.DefaultVolume(type),
        };

        if (type == TrackType.Guitar)
        {
            track.SetConfig(new GuitarTrackConfig
            {
                StrumPattern = StrumPattern.SimpleFourOnFloor()
            });
        }

        // Give the new track a freshly-built pattern in every section. The
        // matching engine renderer is constructed inside PlaybackSequencer.AddTrack.
        foreach (var section in Project.Structure.Sections)
        {
            var pattern = TrackPatternFactory.CreateFresh(
                track,
                section.Name + " — " + track.Name,
                section.LengthTicks);
            long startTick = Project.Structure.SectionStartTick(section);
            track.AddPlacement(new PatternPlacement(pattern, startTick));
        }

        // Clip tracks need stable registry ids — set it before AddTrack so
        // the sequencer can hand them to the processor's registration buffer.
        if (type is TrackType.AudioClip)
        {
            // The ids come from a static counter shared by every ProjectService instance and every
            // project, starting after 20000. Interlocked keeps two concurrent adds from getting
            // the same id.
            track.NativeTrackId = Interlocked.Increment(ref _nextClipTrackId);
        }
        // The sequencer gets the track before it is added to Project.Tracks and before the message
        // is published, so subscribers never see a track that the engine does not know about.
        _sequencer.AddTrack(track);
        Project.Tracks.Add(track);

        _bus.Publish(new TrackListChangedMessage());

        return track;
    }

    /// <summary>
    /// Adds a <see cref="LayerDerivation"/> track that mirrors <paramref name="leader"/>'s
    /// note events at <paramref name="semitoneOffset"/>. The new track gets an empty
    /// per-section pattern list since layer playback is driven by indirection,
    /// not by per-track patterns.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// <paramref name="leader"/> is itself a layer (chains aren't supported), or
    /// <paramref name="leader"/>'s type doesn't support layering.
    /// </exception>
    public Track AddLayer(Track leader, string name, int semitoneOffset)
    {
        if (leader.Derivation is LayerDerivation)
        {
            throw new InvalidOperationException(
                "Cannot layer on top of a layer — chains aren't supported. " +
                "Layer on the leader directly.");
        }
        if (!IsLayerableType(leader.Type))
        {
            throw new InvalidOperationException(
                $"Track type {leader.Type} can't be layered. " +
                "Only pitched melodic/wind/strings tracks support layering.");
        }

        // NextTrackNumber is still advanced even though the number is not used, so layers use up
        // track numbers like other tracks.
        int trackNumber = Project.NextTrackNumber++;
        // A null name falls back to the leader's name plus " layer".
        var layer = new Track(name ?? leader.Name + " layer")
        {
            Type = leader.Type,
            Volume = Track.DefaultVolume(leader.Type),
            Derivation = new LayerDerivation(leader.Id, semitoneOffset),
        };

        _sequencer.AddTrack(layer);
        // Insert right after the leader in the track list so the popover/timeline
        // shows them as a family.
        int leaderIdx = Project.Tracks.IndexOf(leader);
        // A leader that is not in this project still gets its layer, appended at the end.
        if (leaderIdx < 0) Project.Tracks.Add(layer);
        else Project.Tracks.Insert(leaderIdx + 1, layer);

        _bus.Publish(new TrackListChangedMessage());
        return layer;
    }

    /// <summary>
    /// Turns a layer track into an independent track: the leader's placements are
    /// cloned onto it (transposed by the layer's semitone offset) and the layer
    /// link is cleared. No-op if <paramref name="layer"/> isn't a layer.
    /// </summary>
    public void BreakLayerLink(Track layer)
    {
        if (layer.Derivation is not LayerDerivation derivation) return;

        // If the leader cannot be found, the link is still cleared and the track is left with no
        // placements.
        var leader = Project.Tracks.FirstOrDefault(t => t.Id == derivation.SourceTrackId);
        if (leader is not null)
        {
            foreach (var placement in leader.Placements)
            {
                var copy = placement.Pattern.Clone();
                // A zero offset skips Transpose. The clone alone is the copy.
                if (derivation.SemitoneOffset != 0)
                    copy.Transpose(derivation.SemitoneOffset);
                layer.AddPlacement(new PatternPlacement(copy, placement.StartTick));
            }
        }

        layer.Derivation = null;
        _bus.Publish(new TrackListChangedMessage());
    }

    /// <summary>Whether tracks of <paramref name="type"/> can have layers.</summary>
    public static bool IsLayerableType(TrackType type)
    {
        return type is TrackType.Melodic or TrackType.Wind or TrackType.BowedStrings;
    }

    /// <summary>
    /// Adds a <see cref="GeneratedDerivation"/> track that hosts output from a
    /// registered <see cref="IGeneratedTrackRecipe"/> against <paramref name="master"/>.
    /// Per-section pattern is empty — generated content lives on
    /// <see cref="Track.GeneratedPlacements"/> and is rebuilt via
    /// <see cref="RecomputeGeneratedTrack"/> when inputs change.
    /// </summary>
    public Track AddGeneratedTrack(Track master, string recipeId)
    {
        if (master.Derivation is GeneratedDerivation)
        {
            throw new InvalidOperationException(
                "Cannot derive a generated track from another generated track — " +
                "chains aren't supported.");
        }

        // The number is taken before Rebuild and stored in the derivation as GeneratedTrackNumber.
        int trackNumber = Project.NextTrackNumber++;
        var recipe = GeneratedTrackRecipes.Find(recipeId);
        // An unknown recipe id is still accepted. Only the display name falls back to "Generated".
        var generated = new Track(master.Name + " " + (recipe?.DisplayName ?? "Generated"))
        {
            Type = TrackType.Generated,
            Volume = Track.DefaultVolume(TrackType.Generated),
            Derivation = new GeneratedDerivation(
                SourceTrackId: master.Id,
                RecipeId: recipeId,
                Script: null,
                Seed: trackNumber),
        };

        // Rebuild runs before the sequencer registration, so the engine first sees the track with
        // its generated content already in place.
        GeneratedTrackRecompute.Rebuild(Project, generated);

        _sequencer.AddTrack(generated);
        int masterIdx = Project.Tracks.IndexOf(master);
        if (masterIdx < 0) Project.Tracks.Add(generated);
        else Project.Tracks.Insert(masterIdx + 1, generated);

        _bus.Publish(new TrackListChangedMessage());
        return generated;
    }

    /// <summary>
    /// Re-runs the generator on a <see cref="TrackType.Generated"/> track, replacing
    /// its <see cref="Track.GeneratedPlacements"/> from the master + active recipe.
    /// No-op if <paramref name="generated"/> isn't a generated track.
    /// </summary>
    public void RecomputeGeneratedTrack(Track generated)
    {
        if (generated.Derivation is not GeneratedDerivation) return;
        GeneratedTrackRecompute.Rebuild(Project, generated);
    }

    /// <summary>
    /// Replaces the JS expression body on a generated track's
    /// <see cref="GeneratedDerivation"/>. Passing null or whitespace clears
    /// the override back to the recipe-supplied default. No-op if
    /// <paramref name="generated"/> isn't a generated track. Triggers a
    /// full recompute.
    /// </summary>
    public void SetGeneratorScript(Track generated, string? script)
    {
        if (generated.Derivation is not GeneratedDerivation current) return;
        // This is a with-copy of the derivation record. The source, recipe and number carry over,
        // and only Script changes.
        generated.Derivation = current with
        {
            Script = string.IsNullOrWhiteSpace(script) ? null : script,
        };
        GeneratedTrackRecompute.Rebuild(Project, generated);

        // The script body lives on derivation, which TrackContentChangedMessage
        // doesn't normally cover — publish a meta change so subscribers (the
        // inspector, notably) can refresh their dependent UI.
        _bus.Publish(new TrackContentChangedMessage(generated));
    }

    /// <summary>
    /// Returns every <see cref="GeneratedDerivation"/> track whose
    /// <see cref="GeneratedDerivation.SourceTrackId"/> equals <paramref name="masterId"/>.
    /// Used by the timeline's master-edit hook to fan out recomputes when a
    /// master's content changes.
    /// </summary>
    public IEnumerable<Track> GeneratedTracksMasteredTo(string masterId)
    {
        return Project.Tracks.Where(
            t => t.Derivation is GeneratedDerivation d && d.SourceTrackId == masterId);
    }

    /// <summary>
    /// Splits a <see cref="TrackType.Drums"/> master by piece: creates a
    /// new <see cref="TrackType.Drums"/> channel that captures only the
    /// specified <paramref name="role"/>'s hits from the kit. The kit stays
    /// unchanged in the timeline and event graph — the new channel is an
    /// independent track you can route separately.
    /// </summary>
    public Track AddDrumPieceChannel(Track kit, Tortarix.Sequencer.Drums.DrumVoiceRole role, string name)
    {
        var track = new Track(name)
        {
            Type = TrackType.Drums,
            Volume = kit.Volume,
            InstrumentId = kit.InstrumentId,
            PluginName = kit.PluginName,
            PluginState = kit.PluginState,
            Derivation = new DrumPieceDerivation(SourceTrackId: kit.Id, Role: role),
        };

        _sequencer.AddTrack(track);
        int kitIdx = Project.Tracks.IndexOf(kit);
        if (kitIdx < 0) Project.Tracks.Add(track);
        else Project.Tracks.Insert(kitIdx + 1, track);

        _bus.Publish(new TrackListChangedMessage());
        return track;
    }

    /// <summary>
    /// Returns every drum-piece channel whose
    /// <see cref="DrumPieceDerivation.SourceTrackId"/> equals
    /// <paramref name="kit"/>'s id. Used by the context menu to decide
    /// which voices to expose as "split off" options.
    /// </summary>
    public IReadOnlyList<Track> DrumPieceChannelsFor(Track kit)
    {
        return Project.Tracks
            .Where(t => t.Derivation is DrumPieceDerivation d && d.SourceTrackId == kit.Id)
            .ToList();
    }

    /// <summary>
    /// Copies the harmonic progression from <paramref name="sourceSection"/> to
    /// every other section of the same <see cref="SectionRole"/>.
    /// </summary>
    /// <remarks>
    /// The source may have no existing slots (e.g., all slots were removed via the
    /// Chord Track case) — in that scenario, every other matching section's existing
    /// slots in its range are replaced with empty slots, propagating the gap consistently.
    /// </remarks>
    public void CopyChordsToAllSections(SectionRegion sourceSection)
    {
        long sourceStart = Project.Structure.SectionStartTick(sourceSection);
        long sourceEnd = sourceStart + sourceSection.LengthTicks;
        // The source slots are listed before any target is cleared. ToList snapshots them so the
        // RemoveAll calls below cannot change the list.
        var sourceSlots = Project.Chords.SlotsInRange(sourceStart, sourceEnd).ToList();

        foreach (var targetSection in Project.Structure.Sections.Where(
            s => s.Role == sourceSection.Role && s.Id != sourceSection.Id))
        {
            long targetStart = Project.Structure.SectionStartTick(targetSection);
            long targetEnd = targetStart + targetSection.LengthTicks;

            // Remove the target section's existing slots in its range.
            Project.Chords.Slots.RemoveAll(s => s.StartTick >= targetStart && s.StartTick < targetEnd);

            // Add copies at the offset positions.
            foreach (var sourceSlot in sourceSlots)
            {
                // Offsets are relative to the section start. Example: a slot 960 ticks into the
                // source lands 960 ticks into each target. Slot durations are not clipped, so a
                // source longer than a target can spill past the target's end.
                long offset = sourceSlot.StartTick - sourceStart;
                Project.Chords.Slots.Add(new HarmonicSlot(
                    sourceSlot.Chord,
                    targetStart + offset,
                    sourceSlot.DurationTicks));
            }
        }

        // One sort after all targets are filled restores start-tick order, because the appends
        // went to the end of the list.
        Project.Chords.Slots.Sort((a, b) => a.StartTick.CompareTo(b.StartTick));
        _bus.Publish(new HarmonicProgressionChangedMessage(Project.Chords.Slots));
    }

    /// <summary>
    /// Copies the guitar strum pattern from one section's placement to another on the
    /// same track. Creates a clone of the source pattern in the target section.
    /// </summary>
    /// <returns>True if the copy succeeded (source had a guitar pattern).</returns>
    public bool CopyGuitarPattern(Track track, SectionRegion fromSection, SectionRegion toSection)
    {
        long fromStart = Project.Structure.SectionStartTick(fromSection);
        var sourcePlacement = track.GetPlacementAt(fromStart);
        // False is returned both when the source section has no placement and when it is not a
        // guitar pattern. The target is untouched in either case.
        if (sourcePlacement?.Pattern is not GuitarSectionPattern sourcePattern)
            return false;

        var clonedPattern = (GuitarSectionPattern)sourcePattern.Clone();
        long toStart = Project.Structure.SectionStartTick(toSection);
        var existing = track.GetPlacementAt(toStart);
        // An existing target placement keeps its position and only has its pattern swapped.
        if (existing is not null)
            existing.Pattern = clonedPattern;
        else
            track.AddPlacement(new PatternPlacement(clonedPattern, toStart));

        return true;
    }

    /// <summary>
    /// Copies the pattern (any track type) from one section's placement to
    /// another on the same track. Mirrors <see cref="CopyGuitarPattern"/>'s
    /// shape but works for melodic, drum, or audio tracks alike.
    /// </summary>
    public bool CopyPatternToSection(Track track, SectionRegion fromSection, SectionRegion toSection)
    {
        long fromStart = Project.Structure.SectionStartTick(fromSection);
        var sourcePlacement = track.GetPlacementAt(fromStart);
        if (sourcePlacement is null) return false;

        var cloned = sourcePlacement.Pattern.Clone();
        long toStart = Project.Structure.SectionStartTick(toSection);
        var existing = track.GetPlacementAt(toStart);
        if (existing is not null)
            existing.Pattern = cloned;
        else
            track.AddPlacement(new PatternPlacement(cloned, toStart));
        return true;
    }

    /// <summary>
    /// Copies the pattern from one track in the source section to all other sections
    /// of the same <see cref="SectionRole"/>.
    /// Each target section receives a deep clone of the source pattern.
    /// </summary>
    public void CopyToAllSections(Track track, SectionRegion sourceSection)
    {
        long sourceStart = Project.Structure.SectionStartTick(sourceSection);
        var sourcePlacement = track.GetPlacementAt(sourceStart);
        if (sourcePlacement is null) return;

        foreach (var section in Project.Structure.Sections.Where(
            s => s.Role == sourceSection.Role && s.Id != sourceSection.Id))
        {
            long targetStart = Project.Structure.SectionStartTick(section);
            // Each target gets its own clone, so later edits in one section do not show up in
            // another.
            var clone = sourcePlacement.Pattern.Clone();
            var existing = track.GetPlacementAt(targetStart);
            if (existing is not null)
            {
                existing.Pattern = clone;
            }
            else
            {
                track.AddPlacement(new PatternPlacement(clone, targetStart));
            }
        }

        // Unlike CopyPatternToSection, this publishes a message even when no section matched.
        _bus.Publish(new SectionListChangedMessage());
    }

    /// <summary>
    /// Inserts a new section at the given zero-based index, shifting later sections
    /// (and all placements after that index) later in time by the new section's length.
    /// Creates a fresh <see cref="TrackPattern"/> for every track.
    /// </summary>
    public SectionRegion InsertSection(int index, string name, SectionRole role, int lengthBars)
    {
        var section = new SectionRegion(name, role, lengthBars);
        // An index past either end is clamped instead of throwing. Count means append.
        index = Math.Clamp(index, 0, Project.Structure.Sections.Count);
        Project.Structure.Sections.Insert(index, section);

        // This is read after the Insert, so it is the new section's own start, which is also the
        // old start of whatever was at this index. The placements from that point on shift by the
        // new length before the fresh placement goes into the gap.
        long insertTick = Project.Structure.SectionStartTick(section);
        foreach (var track in Project.Tracks)
        {
            foreach (var p in track.Placements)
            {
                // The test is >=, so a placement starting exactly at the insert point (the section
                // that used to sit here) moves later. The new placement then has the gap to
                // itself. With > it would overlap the new placement.
                if (p.StartTick >= insertTick)
                    p.StartTick += section.LengthTicks;
            }
            // Only layer tracks are skipped here. Generated tracks do get a fresh placement, which
            // differs from AddSection.
            if (track.Derivation is LayerDerivation)
                continue;

            var pattern = TrackPatternFactory.CreateFresh(
                track,
                section.Name + " — " + track.Name,
                section.LengthTicks);
            track.AddPlacement(new PatternPlacement(pattern, insertTick));
        }

        _bus.Publish(new SectionListChangedMessage());
        return section;
    }

    /// <summary>
    /// Replaces the active project aggregate. Rebinds sequencer tracks and notifies
    /// all subscribers that the document changed. Callers wire any project-scoped
    /// subscribers out on the bus before calling — the typical pattern is a scope
    /// object that tracks subscriptions to be disposed on the next project switch.
    /// </summary>
    public void LoadProject(Project project)
    {
        // Drain the audio thread before yanking the track list out from under
        // it — otherwise we get torn snapshots and stale pointers into the
        // old project's tracks.
        _sequencer.Stop();

        // Project is null before the first load, so there are no old tracks to unregister.
        if (Project is not null)
        {
            foreach (var track in Project.Tracks)
            {
                _sequencer.RemoveTrack(track);
            }
        }

        LoadProjectInternal(project);
        // ProjectLoadedMessage is published only after the new tracks are registered with the
        // sequencer, so subscribers see a project that can already play.
        _bus.Publish(new ProjectLoadedMessage(project));
    }

    /// <summary>
    /// Reorders sections in the timeline. Safe pattern: remove, settle ticks, reinsert.
    /// </summary>
    public void MoveSection(int fromIndex, int toIndex)
    {
        var sections = Project.Structure.Sections;
        if (fromIndex < 0 || fromIndex >= sections.Count) return;
        if (toIndex < 0 || toIndex >= sections.Count) return;
        if (fromIndex == toIndex) return;

        var oldStarts = sections.ToDictionary(s => s, s => Project.Structure.SectionStartTick(s));
        var section = sections[fromIndex];
        sections.RemoveAt(fromIndex);
        sections.Insert(toIndex, section);

        RecalculatePlacementTicks(oldStarts);
        _bus.Publish(new SectionListChangedMessage());
    }

    /// <summary>
    /// Reorders tracks in the timeline. Track order is cosmetic — does not affect
    /// the sequencer's render list.
    /// </summary>
    public void MoveTrack(int fromIndex, int toIndex)
    {
        var tracks = Project.Tracks;
        if (fromIndex < 0 || fromIndex >= tracks.Count) return;
        if (toIndex < 0 || toIndex >= tracks.Count) return;
        if (fromIndex == toIndex) return;

        var track = tracks[fromIndex];
        tracks.RemoveAt(fromIndex);
        tracks.Insert(toIndex, track);

        _bus.Publish(new TrackListChangedMessage());
    }

    /// <summary>
    /// Publishes an <see cref="InstrumentAssignedMessage"/> for a track whose
    /// instrument id was mutated directly (e.g., by the inspector dropdown).
    /// Lets the engine re-resolve sample paths / plugin instances without
    /// forcing every call-site to round-trip through the service.
    /// </summary>
    public void NotifyInstrumentAssigned(Track track)
    {
        _bus.Publish(new InstrumentAssignedMessage(track));
    }

    /// <summary>
    /// Removes a section and shifts all subsequent sections and placements earlier by
    /// the removed section's length. Does not remove tracks from the engine — the last
    /// section cannot be removed.
    /// </summary>
    public void RemoveSection(SectionRegion section)
    {
        var sections = Project.Structure.Sections;
        // At least one section must always remain. Removing the last one is silently ignored.
        if (sections.Count <= 1) return;

        long sectionStart = Project.Structure.SectionStartTick(section);
        long length = section.LengthTicks;
        int idx = sections.IndexOf(section);
        // A section that is not in this project is a no-op. The count check above runs first, so
        // it never returns early because of this.
        if (idx < 0) return;

        foreach (var track in Project.Tracks)
        {
            // Generated tracks have no own per-section placements — their
            // content is rebuilt from the master by the recompute.
            if (track.Derivation is GeneratedDerivation) continue;

            // GetPlacementAt is called before any shifting, so it still finds the removed
            // section's placement by its original start tick.
            var placement = track.GetPlacementAt(sectionStart);
            if (placement is not null) track.RemovePlacement(placement);

            foreach (var p in track.Placements)
            {
                // The test is strict, so it leaves placements at sectionStart, the tick where the
                // next section's content will now begin. The placement of the removed section is
                // taken out just before this, so no placement is left at the start tick at that
                // point.
                if (p.StartTick > sectionStart)
                    p.StartTick -= length;
            }
        }

        // The section is removed from the list only after the placements are shifted.
        // SectionStartTick above depends on the section still being in the list.
        sections.RemoveAt(idx);
        _bus.Publish(new SectionListChangedMessage());
    }

    /// <summary>Removes a track from the session and engine.</summary>
    public void RemoveTrack(Track track)
    {
        // The project always keeps at least one track. Removing the only one is a no-op, and so is
        // removing a track that is not in the list.
        if (Project.Tracks.Count <= 1) return;
        if (!Project.Tracks.Remove(track)) return;
        _sequencer.RemoveTrack(track);

        // If this was a leader, any layers that derived from it become orphans
        // (their source is gone). Break their links rather than drop them
        // silently — the user asked for a track removal, not a cascading delete.
        // Drum-piece channels have no event source after the kit is gone:
        // drop them entirely.
        foreach (var other in Project.Tracks.ToList())
        {
            switch (other.Derivation)
            {
                case LayerDerivation ld when ld.SourceTrackId == track.Id:
                    // The orphaned layer becomes a plain track with no placements of its own.
                    // Unlike BreakLayerLink, nothing is cloned here because the leader is already
                    // gone.
                    other.Derivation = null;
                    break;
                case DrumPieceDerivation dpd when dpd.SourceTrackId == track.Id:
                    Project.Tracks.Remove(other);
                    _sequencer.RemoveTrack(other);
                    break;
                case GeneratedDerivation gd when gd.SourceTrackId == track.Id:
                    // Generated track without a master has nothing to recompute from.
                    // Drop it entirely (matches DrumPiece behaviour for the same case).
                    Project.Tracks.Remove(other);
                    _sequencer.RemoveTrack(other);
                    break;
            }
        }

        _bus.Publish(new TrackListChangedMessage());
    }

    /// <summary>
    /// Rebuilds the project's structure from the given section list.
    /// Removes all existing placements and re-creates fresh patterns per section.
    /// </summary>
    public void ReplaceArrangement(IEnumerable<(string Name, SectionRole Role, int Bars)> sections)
    {
        // Remove existing placements
        foreach (var track in Project.Tracks)
        {
            // ToList takes a copy so RemovePlacement does not change the collection being looped
            // over.
            foreach (var p in track.Placements.ToList())
            {
                track.RemovePlacement(p);
            }
        }

        // Remove existing sections
        Project.Structure.Sections.Clear();

        // Add sections
        foreach (var (name, role, bars) in sections)
        {
            Project.Structure.Sections.Add(new SectionRegion(name, role, bars));
        }

        // Re-add track patterns for each section
        foreach (var track in Project.Tracks)
        {
            // Layer tracks have no placements (they re-host the leader's events
            // via the Process-time injection), so skip pattern creation entirely.
            if (track.Derivation is LayerDerivation) continue;

            foreach (var section in Project.Structure.Sections)
            {
                var pattern = TrackPatternFactory.CreateFresh(
                    track,
                    section.Name + " — " + track.Name,
                    section.LengthTicks);
                long startTick = Project.Structure.SectionStartTick(section);
                track.AddPlacement(new PatternPlacement(pattern, startTick));
            }
        }

        _bus.Publish(new SectionListChangedMessage());
    }

    /// <summary>Updates the BPM of the current session.</summary>
    public void SetBpm(double bpm)
    {
        Project.Bpm = bpm;
        _bus.Publish(new BpmChangedMessage(bpm));
    }

    /// <summary>
    /// Updates the length of a section and shifts all subsequent sections/placements.
    /// Lengths below one bar are ignored.
    /// </summary>
    public void SetSectionLength(SectionRegion section, int bars)
    {
        // Zero or negative bar counts are dropped here before they reach the aggregate's own
        // validation.
        if (bars < 1) return;

        long oldLength = section.LengthTicks;
        // LengthBars is set before the new LengthTicks is read. The delta is new minus old and can
        // be negative when the section shrinks.
        section.LengthBars = bars;
        long lengthDelta = section.LengthTicks - oldLength;

        if (lengthDelta != 0)
        {
            // The section's own start does not change, so only placements at or after its old end
            // move. Example: a 4-bar section growing to 6 moves everything from the old end later
            // by 2 bars' worth of ticks.
            long sectionEnd = Project.Structure.SectionStartTick(section) + oldLength;
            foreach (var track in Project.Tracks)
            {
                foreach (var p in track.Placements)
                {
                    if (p.StartTick >= sectionEnd)
                        p.StartTick += lengthDelta;
                }
            }
        }

        _bus.Publish(new SectionListChangedMessage());
    }

    /// <summary>Sets solo on a track. When solo is engaged, clears solo on all other tracks.</summary>
    public void SetTrackSolo(Track track, bool solo)
    {
        if (solo)
        {
            foreach (var t in Project.Tracks)
                t.Solo = false;
        }

        track.Solo = solo;
        _bus.Publish(new TrackSoloChangedMessage(track, solo));
    }

    /// <summary>Updates the guitar strum pattern for a guitar track.</summary>
    public void SetTrackStrumPattern(Track track, StrumPattern pattern)
    {
        var config = track.GetConfig<GuitarTrackConfig>();
        if (config is null)
        {
            config = new GuitarTrackConfig();
            track.SetConfig(config);
        }

        // The config object is changed in place. No message is published, unlike the other
        // setters.
        config.StrumPattern = pattern;
    }

    /// <summary>Sets the playback volume of a track (linear, 1.0 = 0 dB).</summary>
    public void SetTrackVolume(Track track, float volume)
    {
        track.Volume = volume;
        _bus.Publish(new TrackVolumeChangedMessage(track, volume));
    }

    /// <summary>Sets the stereo pan position of a track (-1.0 = left, 0.0 = center, 1.0 = right).</summary>
    public void SetTrackPan(Track track, float pan)
    {
        track.Pan = pan;
        _bus.Publish(new TrackPanChangedMessage(track, pan));
    }

    /// <summary>
    /// Sets the active project and registers each of its tracks with the sequencer.
    /// </summary>
    private void LoadProjectInternal(Project project)
    {
        Project = project;

        foreach (var track in project.Tracks)
        {
            _sequencer.AddTrack(track);
        }
    }

    /// <summary>
    /// Re-times placements after a section move: each placement that started inside a section
    /// before the move follows that section, keeping its offset into it. Placements outside every
    /// section keep their old ticks.
    /// </summary>
    private void RecalculatePlacementTicks(Dictionary<SectionRegion, long> oldStarts)
    {
        var sortedSections = Project.Structure.Sections;
        foreach (var track in Project.Tracks)
        {
            // Generated tracks have no own placements — recompute writes
            // GeneratedPlacements independently from the master's arrangement.
            if (track.Derivation is GeneratedDerivation) continue;
            // Each placement is matched against the ticks from before the move, so content follows
            // its section. Example: sections A(4 bars), B(2 bars) moved to B, A. A's content moves
            // from tick 0 to B's length in ticks, and B's content to tick 0.
            foreach (var placement in track.Placements)
            {
                var section = sortedSections.FirstOrDefault(s =>
                    placement.StartTick >= oldStarts[s] && placement.StartTick < oldStarts[s] + s.LengthTicks);
                if (section is not null)
                    placement.StartTick += Project.Structure.SectionStartTick(section) - oldStarts[section];
            }
        }
    }
}
