using System.Collections.Immutable;

namespace Tortarix.Genre.Model
{
    /// <summary>
    /// Voice-leading preferences that influence how the harmony engine connects chords.
    /// </summary>
    public sealed record VoiceLeadingHints
    {
        /// <summary>
        /// If true, inner voices (alto, tenor) may move independently when bass and soprano are static.
        /// </summary>
        public bool InnerVoiceIndependence { get; init; } = false;

        /// <summary>
        /// Optional free-text remark on these hints; it stays null unless set, since it has no
        /// default. Because this is a record, Note takes part in value equality, so two hints with
        /// identical settings but different notes compare as unequal and hash differently.
        /// </summary>
        public string? Note { get; init; }

        /// <summary>
        /// Maximum allowed parallel motion between outer voices before penalty (0 = no parallels allowed).
        /// </summary>
        public float ParallelMotionTolerance { get; init; } = 0.3f;

        /// <summary>
        /// If true, prefer progressions that retain common tones between chords.
        /// </summary>
        public bool PreferCommonTones { get; init; } = true;

        /// <summary>
        /// Preferred bass motion (e.g., "Fifths" = roots move down by fifths).
        /// </summary>
        public VoiceMotion PreferredBassMotion { get; init; } = VoiceMotion.Any;

        /// <summary>
        /// Preferred soprano motion (e.g., "Stepwise" = melody moves by step).
        /// </summary>
        public VoiceMotion PreferredSopranoMotion { get; init; } = VoiceMotion.Any;
    }
}
