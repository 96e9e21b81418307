namespace Tortarix.Generative.Grading;

/// <summary>
/// These are shared grading thresholds; changing one shifts every grader that reads it.
/// </summary>
internal static class GraderConstants
{
    public const int LookaheadNotes = 3;
    public const int ChainIntervalCap = 4;
    public const float StrongBeatThreshold = 0.8f;
    public const int LeapSemitones = 3;
    public const float StrongBeatPenalty = 0.5f;
    // At this ceiling a note is unequivocally a chord tone, nothing at all to excuse.
    public const float ChordToneCeiling = 0.95f;
    public const float EscapeToneExcuse = 0.6f;
    public const float ChordsAbsentCombined = 0.5f;
    /// <summary>
    /// ApexZoneStart must stay below ApexZoneEnd or the zone is empty.
    /// </summary>
    public const float ApexZoneStart = 0.6f;
    public const float ApexZoneEnd = 0.75f;
    public const int AgogicWindowNotes = 4;
    public const float AgogicMultiple = 2f;
}
