/*
 * Edits the clips of an audio-clip track's pattern: it follows track and section changes from the
 * message bus, keeps the current pattern, track and section end as shared state, and hands them to
 * a nested timeline control that draws and edits the clips. Clips are added through a file picker,
 * and their length is estimated from the audio file's header. On the timeline, a click selects and
 * previews a clip, a drag moves or resizes it, and a right-click removes it. Nothing can be added
 * until a context message for an audio-clip track has set the pattern, track and section.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Tortarix.Core;
using Tortarix.Projects;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Playback;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Instruments.Shared;
using Tortarix.UI.Playback.Engine;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Instruments.AudioClip;

using AudioClip = Tortarix.Sequencer.Model.AudioClip;

/// <summary>
/// Implements the pattern-editor and keyboard-receiver contracts; all editing state sits in the
/// fields below, which the nested timeline reads directly.
/// </summary>
internal sealed class AudioClipEditor : UserControl, IPatternEditor, IKeyboardReceiver {

  private readonly Button _addClipButton;
  private readonly IAudioClipOutput _clipOutput;
  private readonly PlayheadObserver _playheadObserver;
  private readonly ProjectService _projectService;
  private readonly ClipTimeline _timeline;
  private readonly ClipProcessingPanel _processingPanel;
  private readonly TransportService _transport;
  private AudioClipPattern? _pattern;
  private string? _sectionId;
  private long _timelineLengthTicks;
  private long? _sectionEndTick;
  private Track? _track;
  private AudioClip? _selectedClip;

  public AudioClipEditor(
      IMessageBus bus, TransportService transport, IAudioClipOutput clipOutput,
      ProjectService projectService, CompositionService compositionService) {
    _transport = transport;
    _clipOutput = clipOutput;
    _projectService = projectService;
    Background = SolidColorBrush.Parse(KiwiPalette.Surface);
    Focusable = true;

    _addClipButton = new Button {
      Content = "+ Add Audio Clip",
      HorizontalAlignment = HorizontalAlignment.Left,
      VerticalAlignment = VerticalAlignment.Top,
      Margin = new Thickness(8),
      FontSize = 13
    };
    // The button always asks for a clip at tick 0; clicks on the timeline pass their own snapped
    // tick instead.
    _addClipButton.Click += async (_, _) => await AddClipAtAsync(0);

    _timeline = new ClipTimeline(this);

    var timelineScroll = new ScrollViewer {
      HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
      VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
      Content = _timeline
    };

    // Overlay the Add button on top of the timeline
    var panel = new Panel {
      Children = {
        timelineScroll,
        _addClipButton
      }
    };

    // Processing panel on the right
    _processingPanel = new ClipProcessingPanel(clipOutput);

    // Layout: left content, right panel
    var layout = new DockPanel();
    // The panel is docked right and added first, so the overlay panel added last fills the
    // remaining space.
    DockPanel.SetDock(_processingPanel, Dock.Right);
    layout.Children.Add(_processingPanel);
    layout.Children.Add(panel);
    Content = layout;

    bus.Subscribe<TrackChangedMessage>(msg =>
        OnContextChanged(msg.Track, msg.Section, msg.Context));
    bus.Subscribe<SectionChangedMessage>(msg =>
        OnContextChanged(msg.Track, msg.Section, msg.Context));

    // Playhead ticks are ignored while the current track is not an audio-clip track, so another
    // editor's playback never moves this timeline's playhead.
    _playheadObserver = new PlayheadObserver(compositionService,
        tick => { if (_track?.Type != TrackType.AudioClip) return; _timeline.PlayheadTick = tick; _timeline.InvalidateVisual(); }, 16);
  }

  private void OnContextChanged(Track track, SectionRegion section, EditorContext ctx) {
    // Messages for other track types are ignored, so the previous audio-clip context stays in
    // place.
    if (track.Type != TrackType.AudioClip) return;
    _track = track;
    _sectionId = section.Id;
    _pattern = ctx.Pattern as AudioClipPattern;
    _sectionEndTick = ctx.Extent.SectionEndTick;
    // Prefers the section end, then the pattern length, then 0; at 0 the timeline's grid falls
    // back to its pixel width.
    _timelineLengthTicks = _sectionEndTick ?? _pattern?.LengthTicks ?? 0L;
    // Clearing the selection also resets the processing panel, since a clip from the previous
    // pattern may still be shown there.
    SelectClip(null);
    _timeline.UpdateWidth(_timelineLengthTicks);
    _timeline.InvalidateVisual();
  }

  internal async Task AddClipAtAsync(long startTick) {
    // Requires a prior context message; without one, a click or button press does nothing.
    if (_pattern is null || _track is null || _sectionId is null) return;
    var topLevel = TopLevel.GetTopLevel(this);
    if (topLevel is null) return;

    var storageProvider = topLevel.StorageProvider;
    var result = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions {
      Title = "Select Audio Clip",
      AllowMultiple = false,
      FileTypeFilter = new[] {
        new FilePickerFileType("Audio Files") {
          Patterns = new[] { "*.wav", "*.aiff", "*.flac", "*.ogg" }
        }
      }
    });

    // An empty result means the picker was cancelled.
    if (result.Count == 0) return;
    AddClip(result[0].Path.LocalPath, startTick);
  }

  /// <summary>Adds the audio file as a clip at <paramref name="startTick"/>, as long as the file says it lasts.</summary>
  internal void AddClip(string path, long startTick) {
    if (_pattern is null) return;
    // Uses the project's current tempo, so the clip's tick length matches its real duration only
    // at that tempo.
    var durationTicks = ReadFileDurationTicks(path, _projectService.Project.Bpm);

    var clip = new AudioClip(path, startTick) {
      DurationTicks = durationTicks
    };

    // The clip is appended at the end of the list, and its lane is worked out again on every
    // render.
    _pattern.Clips.Add(clip);
    _timeline.InvalidateVisual();
  }

  private void SelectClip(AudioClip? clip) {
    _selectedClip = clip;
    // A null clip clears the processing panel.
    _processingPanel.ShowFor(clip, _track);
    _timeline.InvalidateVisual();
  }

  /// <summary>Fast duration from the file's header — no decode, no file handle held.</summary>
  private static long ReadFileDurationTicks(string filePath, double bpm) {
    try {
      var seconds = ReadDurationSeconds(filePath);
      if (seconds > 0) {
        // seconds → ticks: 1 second = (bpm/60)×480 ticks
        return (long)(seconds * (bpm / 60.0) * SequencerClock.QuarterNote);
      }
    } catch { }
    // Any failure or non-positive duration, including a format not read below, gives a fixed
    // four-bar clip length.
    return SequencerClock.TicksPerBar * 4L; // fallback
  }

  /// <summary>The offered formats, told apart by their first four bytes.</summary>
  private static double ReadDurationSeconds(string filePath) {
    using var fs = File.OpenRead(filePath);
    using var br = new System.IO.BinaryReader(fs);
    var magic = System.Text.Encoding.ASCII.GetString(br.ReadBytes(4));
    // Rewinds so that each reader below parses from the file's start, including its own four-byte
    // tag.
    fs.Position = 0;
    return magic switch {
      "RIFF" => ReadWavDurationSeconds(fs, br),
      "FORM" => ReadAiffDurationSeconds(fs, br),
      "fLaC" => ReadFlacDurationSeconds(br),
      "OggS" => ReadOggDurationSeconds(fs, br),
      _ => -1
    };
  }

  private static double ReadWavDurationSeconds(FileStream fs, BinaryReader br) {
    if (new string(br.ReadChars(4)) != "RIFF") return -1;
    br.ReadInt32();
    if (new string(br.ReadChars(4)) != "WAVE") return -1;
    int sampleRate = 0, numChannels = 0, bitsPerSample = 0;
    long dataSize = 0;
    // Walks chunk headers (4-byte id, 4-byte little-endian size) until the data chunk, or until
    // fewer than 8 bytes are left.
    while (fs.Position <= fs.Length - 8) {
      var id = new string(br.ReadChars(4));
      var size = br.ReadInt32();
      if (id == "fmt ") {
        br.ReadInt16();
        numChannels = br.ReadInt16();
        sampleRate = br.ReadInt32();
        br.ReadInt32();
        br.ReadInt16();
        bitsPerSample = br.ReadInt16();
        // The standard fmt fields take 16 bytes; anything past them is skipped so the next header
        // is read in the right place.
        var ext = size - 16;
        if (ext > 0) fs.Seek(ext, System.IO.SeekOrigin.Current);
      } else if (id == "data") {
        // Only the size of the data chunk is needed, so the loop stops there without reading the
        // samples.
        dataSize = size; break;
      } else {
        fs.Seek(size, System.IO.SeekOrigin.Current);
      }
      // A chunk of odd size is followed by a pad byte before the next header.
      if ((size & 1) == 1) fs.Seek(1, System.IO.SeekOrigin.Current);
    }
    // A file without both a fmt and a data chunk gives -1, which leads to the four-bar fallback.
    if (sampleRate <= 0 || numChannels <= 0 || bitsPerSample <= 0 || dataSize <= 0) return -1;
    var bytesPerSample = bitsPerSample / 8;
    // Example: 44100 Hz stereo 16-bit is 44100 × 2 × 2 = 176400 bytes per second, so a 352800-byte
    // data chunk lasts 2 s.
    return (double)dataSize / (sampleRate * numChannels * bytesPerSample);
  }

  /// <summary>AIFF: frame count and rate (an 80-bit float) of the big-endian COMM chunk.</summary>
  private static double ReadAiffDurationSeconds(FileStream fs, BinaryReader br) {
    // Skips the 12-byte FORM header (tag, size, form type) to reach the first chunk.
    fs.Position = 12;
    while (fs.Position <= fs.Length - 8) {
      var id = System.Text.Encoding.ASCII.GetString(br.ReadBytes(4));
      var size = (long)BigEndian(br.ReadBytes(4));
      if (id == "COMM") {
        // Skips the channel count before the frame count, and later the sample size before the
        // rate.
        br.ReadBytes(2);
        var frames = BigEndian(br.ReadBytes(4));
        br.ReadBytes(2);
        var rate = br.ReadBytes(10);
        // Removes the 16383 exponent bias and another 63 because the 64-bit mantissa has its
        // integer bit explicit, so mantissa × 2^exponent gives the rate in Hz.
        var exponent = (int)(BigEndian(rate[..2]) & 0x7FFF) - 16383 - 63;
        var rateHz = BigEndian(rate[2..]) * Math.Pow(2, exponent);
        return rateHz > 0 ? frames / rateHz : -1;
      }
      // Chunk sizes are padded to even lengths, hence the extra byte for odd sizes.
      fs.Seek(size + (size & 1), SeekOrigin.Current);
    }
    return -1;
  }

  /// <summary>FLAC: total samples and rate from the STREAMINFO block that opens the metadata.</summary>
  private static double ReadFlacDurationSeconds(BinaryReader br) {
    // Reads the 4-byte tag, the 4-byte block header and the first 10 bytes of STREAMINFO (block
    // and frame sizes), then 8 packed bytes.
    var header = br.ReadBytes(8 + 10 + 8);
    // Block type 0 is STREAMINFO; the top bit only marks the last metadata block, so it is masked
    // out.
    if (header.Length < 26 || (header[4] & 0x7F) != 0) return -1;
    var packed = BigEndian(header[18..26]);
    // The packed 64 bits hold a 20-bit sample rate, 3 bits of channels, 5 bits of sample size and
    // 36 bits of total samples, so shifting by 44 leaves the rate.
    var rate = (long)(packed >> 44);
    var samples = (long)(packed & 0xFFFFFFFFFUL);
    return rate > 0 ? (double)samples / rate : -1;
  }

  /// <summary>Ogg (Vorbis or Opus): the last page's granule position over the stream's rate.</summary>
  private static double ReadOggDurationSeconds(FileStream fs, BinaryReader br) {
    var first = br.ReadBytes((int)Math.Min(fs.Length, 4096));
    // The Vorbis identification header carries the sample rate 12 bytes after its start, as a
    // little-endian 32-bit value; Opus granules always count at 48000 Hz.
    var vorbis = IndexOf(first, "\u0001vorbis"u8);
    double rate = vorbis >= 0 && vorbis + 15 < first.Length ? BitConverter.ToUInt32(first, vorbis + 12)
        : IndexOf(first, "OpusHead"u8) >= 0 ? 48000 : 0;
    // Only the last 64 KiB are searched, so the final page header must begin inside that window.
    fs.Position = Math.Max(0, fs.Length - 65536);
    var tail = br.ReadBytes(65536);
    // Scans backwards so the first match is the last page; stopping 14 bytes before the end keeps
    // the 8-byte granule at offset 6 inside the buffer.
    for (var i = tail.Length - 14; i >= 0; i--) {
      if (tail[i] == 'O' && tail[i + 1] == 'g' && tail[i + 2] == 'g' && tail[i + 3] == 'S')
        return rate > 0 ? BitConverter.ToInt64(tail, i + 6) / rate : -1;
    }
    return -1;
  }

  /// <summary>
  /// Folds bytes most significant first; for example, {0x01, 0x02} gives 258. More than eight bytes
  /// would push the first ones out.
  /// </summary>
  private static ulong BigEndian(byte[] bytes) {
    ulong value = 0;
    foreach (var b in bytes) value = value << 8 | b;
    return value;
  }

  /// <summary>
  /// Gives -1 when the tag is absent.
  /// </summary>
  private static int IndexOf(byte[] data, ReadOnlySpan<byte> tag) => data.AsSpan().IndexOf(tag);

  public bool HandleKeyDown(KeyEventArgs e) {
    if (e.Key == Key.Space) {
      // Space is reported as handled even when no track is set, so it is consumed either way.
      if (_track is not null) _transport.ToggleTrackSolo(_track, 0L, 0L);
      return true;
    }
    return false;
  }

  public void FocusEditor() => Focus();
  /// <summary>
  /// Both return 0, so this editor offers no custom play range.
  /// </summary>
  public long GetFromTick() => 0L;
  public long GetStopAtTick() => 0L;

  // ── Timeline sub-control ───────────────────────────────────────────────────

  private sealed class ClipTimeline : Control {



    /// <summary>
    /// One pixel is 4 ticks at every zoom; Render, HitTest and the drag code all divide or multiply
    /// by this.
    /// </summary>
    private const double TicksPerPixel = 4.0;
    private const double ClipHeight = 40.0;
    private const double ClipSpacing = 2.0;
    private const double RulerHeight = 24.0;
    /// <summary>
    /// Lane 0 starts 4 pixels below the 24-pixel ruler.
    /// </summary>
    private const double LanesY = 28.0;
    private const double ResizeHandleWidth = 8.0;
    private const double DragThreshold = 4.0;
    private readonly AudioClipEditor _owner;
    /// <summary>
    /// -1 hides the playhead; Render draws it only for values of 0 or more.
    /// </summary>
    internal long PlayheadTick { get; set; } = -1L;
    private AudioClip? _dragClip;
    /// <summary>
    /// In Move mode this is the press offset from the clip's left edge; in Resize mode it is the
    /// press x.
    /// </summary>
    private double _dragOffsetX;
    private DragMode _mode = DragMode.None;
    private Point _pressPosition;
    /// <summary>
    /// The ids of the clip being previewed; -1 means nothing is playing, and the next preview stops
    /// the previous one first.
    /// </summary>
    private int _previewClipId = -1;
    private int _previewTrackId = -1;
    private long _resizeOriginalDuration;

    public ClipTimeline(AudioClipEditor owner) {
      _owner = owner;
      Focusable = false;
    }

    public override void Render(DrawingContext ctx) {
      base.Render(ctx);
      var bounds = Bounds;
      var pattern = _owner._pattern;
      var sectionEnd = _owner._sectionEndTick;

      // Background
      var rulerBrush = SolidColorBrush.Parse(KiwiPalette.Crust);
      ctx.FillRectangle(rulerBrush, new Rect(0, 0, bounds.Width, RulerHeight));
      var bodyBrush = SolidColorBrush.Parse(KiwiPalette.Mantle);
      ctx.FillRectangle(bodyBrush, new Rect(0, RulerHeight, bounds.Width, bounds.Height - RulerHeight));

      // Grid lines — beat and bar
      var beatPen = new Pen(SolidColorBrush.Parse(KiwiPalette.Overlay1), 1.0);
      var subBeatPen = new Pen(SolidColorBrush.Parse(KiwiPalette.Overlay0), 0.5);
      var rulerTextBrush = SolidColorBrush.Parse(KiwiPalette.SubText0);

      // With no known length, the grid covers the visible width instead.
      long totalTicks = _owner._timelineLengthTicks > 0
          ? _owner._timelineLengthTicks
          : (long)(bounds.Width * TicksPerPixel);

      long ticksPerQuarter = SequencerClock.QuarterNote;
      for (long tick = 0; tick < totalTicks; tick += ticksPerQuarter) {
        var x = tick / TicksPerPixel;
        if (x > bounds.Width) break;
        // Bar lines get the thicker pen and a 1-based number; for example, tick 2 × TicksPerBar is
        // labelled 3.
        bool isBar = tick % SequencerClock.TicksPerBar == 0;
        ctx.DrawLine(isBar ? beatPen : subBeatPen, new Point(x, RulerHeight), new Point(x, bounds.Height));
        if (isBar) {
          var barNum = tick / SequencerClock.TicksPerBar + 1;
          var text = new FormattedText(barNum.ToString(),
              System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
              new Typeface("Segoe UI"), 11.0, rulerTextBrush);
          ctx.DrawText(text, new Point(x + 3, 4));
        }
      }

      // Section end line
      if (sectionEnd is > 0L) {
        var xEnd = sectionEnd.Value / TicksPerPixel;
        if (xEnd <= bounds.Width) {
          var endPen = new Pen(SolidColorBrush.Parse(KiwiPalette.Poor), 1.5);
          ctx.DrawLine(endPen, new Point(xEnd, 0), new Point(xEnd, bounds.Height));
        }
      }

      // Clips
      if (pattern is not null) {
        var lanes = AssignLanes(pattern);
        var clipBgBrush = KiwiStyle.MakeBrush(KiwiPalette.Primary, 140);
        var clipBorderPen = new Pen(SolidColorBrush.Parse(KiwiPalette.Primary), 1.0);
        var selectedBorderPen = new Pen(SolidColorBrush.Parse(KiwiPalette.Text), 2.0);
        var handleBrush = SolidColorBrush.Parse(KiwiPalette.Primary);
        var labelBrush = SolidColorBrush.Parse(KiwiPalette.Text);

        for (var ci = 0; ci < pattern.Clips.Count; ci++) {
          var clip = pattern.Clips[ci];
          var lane = lanes[ci];
          var x = clip.StartTick / TicksPerPixel;
          // Clips narrower than 20 pixels are widened so they stay visible and clickable; HitTest
          // uses the same sizing, so both must change together.
          var w = Math.Max(clip.DurationTicks / TicksPerPixel, 20.0);
          // Clips starting past the right edge are skipped, but lanes are still assigned from all
          // clips.
          if (x > bounds.Width) continue;

          var y = LanesY + lane * (ClipHeight + ClipSpacing);
          var clipRect = new Rect(x, y, w, ClipHeight);

          ctx.FillRectangle(clipBgBrush, clipRect, 8);
          var borderPen = (clip == _owner._selectedClip) ? selectedBorderPen : clipBorderPen;
          ctx.DrawRectangle(borderPen, clipRect, 8);

          // Right-edge resize handle
          var handleRect = new Rect(x + w - 3, y + 6, 3, LanesY);
          ctx.FillRectangle(handleBrush, handleRect);

          // File name label
          var name = Path.GetFileName(clip.FilePath);
          var label = new FormattedText(name,
              System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
              new Typeface("Segoe UI"), 13.0, labelBrush);
          // Clipping to the clip's rectangle keeps long file names from spilling past short clips.
          using (ctx.PushClip(clipRect)) {
            ctx.DrawText(label, new Point(x + 4, y + 4));
          }
        }
      }

      if (PlayheadTick >= 0) {
        var px = PlayheadTick / TicksPerPixel;
        if (px <= bounds.Width) {
          var pen = KiwiStyle.MakePen(KiwiPalette.Poor, 2);
          ctx.DrawLine(pen, new Point(px, 0), new Point(px, bounds.Height));
        }
      }
    }

    protected override void OnPointerMoved(PointerEventArgs e) {
      base.OnPointerMoved(e);
      var pos = e.GetPosition(this);

      // A press turns into a move only after more than 4 pixels of horizontal travel; a smaller
      // jitter still counts as a click on release.
      if (_mode == DragMode.PendingClick && _dragClip is not null
          && Math.Abs(pos.X - _pressPosition.X) > DragThreshold) {
        _mode = DragMode.Move;
      }

      if (_mode == DragMode.Move && _dragClip is not null) {
        // Subtracting the grab offset keeps the same point of the clip under the pointer; starts
        // before 0 are clamped.
        var newStart = (long)Math.Max(0, (pos.X - _dragOffsetX) * TicksPerPixel);
        _dragClip.StartTick = Snap(newStart);
        InvalidateVisual();
      } else if (_mode == DragMode.Resize && _dragClip is not null) {
        var deltaTicks = (long)((pos.X - _dragOffsetX) * TicksPerPixel);
        // Example: a 1920-tick clip dragged 30 pixels right gains 120 ticks, becoming 2040 before
        // snapping; the floor of a quarter of QuarterNote applies before snapping.
        var newDuration = Math.Max(SequencerClock.QuarterNote / 4, _resizeOriginalDuration + deltaTicks);
        _dragClip.DurationTicks = Snap(newDuration);
        InvalidateVisual();
      } else {
        // With no drag in progress, this only switches the cursor over resize handles.
        var (clip, nearHandle) = HitTest(pos);
        Cursor = (clip is not null && nearHandle)
            ? new Cursor(StandardCursorType.SizeWestEast)
            : Cursor.Default;
      }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e) {
      base.OnPointerPressed(e);
      var pos = e.GetPosition(this);
      var props = e.GetCurrentPoint(this).Properties;

      var (clip, nearHandle) = HitTest(pos);
      if (clip is not null) {
        if (props.IsRightButtonPressed) {
          // Right-click: remove the clip
          _owner._pattern?.Clips.Remove(clip);
          if (clip == _owner._selectedClip) {
            _owner.SelectClip(null);
          }
          InvalidateVisual();
          e.Handled = true;
          return;
        }

        if (nearHandle) {
          _mode = DragMode.Resize;
          _dragClip = clip;
          _dragOffsetX = pos.X;
          _resizeOriginalDuration = clip.DurationTicks;
        } else {
          _mode = DragMode.PendingClick;
          _dragClip = clip;
          _pressPosition = pos;
          _dragOffsetX = pos.X - clip.StartTick / TicksPerPixel;
        }
        // Capture keeps move and release events coming here even when the pointer leaves the
        // control mid-drag.
        e.Pointer.Capture(this);
        e.Handled = true;
        return;
      }

      // Click on empty area → add new clip
      if (pos.Y >= RulerHeight && props.IsLeftButtonPressed) {
        var startTick = Snap((long)(pos.X * TicksPerPixel));
        // The picker runs without being awaited, so the handler returns at once.
        _ = _owner.AddClipAtAsync(startTick);
      }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e) {
      base.OnPointerReleased(e);
      if (_dragClip is not null) {
        // Still pending means the pointer never passed the drag threshold, so the press counts as
        // a click.
        if (_mode == DragMode.PendingClick) {
          // No movement: select and play
          _owner.SelectClip(_dragClip);
          PlayClip(_dragClip);
        }
        _dragClip = null;
        _mode = DragMode.None;
        e.Pointer.Capture(null);
      }
    }

    internal void UpdateWidth(long sectionLengthTicks) {
      var minBars = 16L;
      var minTicks = minBars * SequencerClock.TicksPerBar;
      var totalTicks = Math.Max(sectionLengthTicks, minTicks);
      // Example: a 4-bar section still gives 16 bars, 16 × TicksPerBar / 4 pixels, plus 200 pixels
      // of room at the end.
      Width = totalTicks / TicksPerPixel + 200;
    }

    /// <summary>
    /// Greedy lane packing: clips sorted by start go into the first lane whose last clip has ended,
    /// otherwise into a new lane. Example: A 0–960, B 480–1440 and C 960–1200 give lanes 0, 1 and
    /// 0. The result is indexed in the pattern's clip order.
    /// </summary>
    private static int[] AssignLanes(AudioClipPattern pattern) {
      var lanes = new int[pattern.Clips.Count];
      var lanesEndTick = new List<long>();
      foreach (var i in Enumerable.Range(0, pattern.Clips.Count).OrderBy(i => pattern.Clips[i].StartTick).ToArray()) {
        var clip = pattern.Clips[i];
        var placed = false;
        for (var lane = 0; lane < lanesEndTick.Count; lane++) {
          // A clip starting exactly where the lane's last one ends shares that lane.
          if (lanesEndTick[lane] <= clip.StartTick) {
            lanes[i] = lane;
            lanesEndTick[lane] = clip.StartTick + clip.DurationTicks;
            placed = true;
            break;
          }
        }
        if (!placed) {
          lanes[i] = lanesEndTick.Count;
          lanesEndTick.Add(clip.StartTick + clip.DurationTicks);
        }
      }
      return lanes;
    }

    /// Returns the clip (and whether the press was on the right-edge resize handle), or null for empty space.
    private (AudioClip? clip, bool nearHandle) HitTest(Point pos) {
      var pattern = _owner._pattern;
      if (pattern is null) return (null, false);
      var lanes = AssignLanes(pattern);
      // Checks clips in list order and returns the first hit, using the same lanes and sizing as
      // Render.
      for (var ci = 0; ci < pattern.Clips.Count; ci++) {
        var clip = pattern.Clips[ci];
        var lane = lanes[ci];
        var x = clip.StartTick / TicksPerPixel;
        var w = Math.Max(clip.DurationTicks / TicksPerPixel, 20.0);
        var y = LanesY + lane * (ClipHeight + ClipSpacing);
        var rect = new Rect(x, y, w, ClipHeight);
        if (rect.Contains(pos)) {
          // The rightmost 8 pixels of the drawn clip count as the resize handle.
          var nearHandle = pos.X >= x + w - ResizeHandleWidth;
          return (clip, nearHandle);
        }
      }
      return (null, false);
    }

    private void PlayClip(AudioClip clip) {
      var output = _owner._clipOutput;
      var track = _owner._track;
      if (track is null) return;

      // Stop previous preview
      if (_previewClipId > 0) {
        output.StopClip(_previewTrackId, _previewClipId, 0, FadeCurve.Linear);
      }

      var nativeClipId = output.LoadClip(clip.FilePath);
      // A non-positive id means loading failed; the earlier preview has already been stopped, so
      // nothing plays.
      if (nativeClipId <= 0) return;

      _previewTrackId = track.NativeTrackId;
      _previewClipId = nativeClipId;

      // Playback uses the clip's trim frames, so only the trimmed region is heard.
      var playback = ClipPlayback.From(clip, clip.TrimStartFrames, clip.TrimEndFrames);
      output.StartClip(track.NativeTrackId, nativeClipId, in playback);
    }

    private static long Snap(long tick) {
      var grid = SequencerClock.QuarterNote / 4;
      // Rounds to the nearest quarter of a QuarterNote, with halves rounding up: with grid g, 1.4g
      // snaps to g and 1.5g to 2g.
      return (tick + grid / 2) / grid * grid;
    }

    /// <summary>
    /// PendingClick covers a press on a clip body before it has moved far enough to count as a
    /// drag.
    /// </summary>
    private enum DragMode { None, PendingClick, Move, Resize }
  }
}
