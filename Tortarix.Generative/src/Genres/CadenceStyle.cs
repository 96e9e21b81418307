namespace Tortarix.Generative.Genres;

/// <summary>
/// Chord-progression cadence used at a loop or section boundary.
/// V-I is the diatonic dominant-to-tonic resolution. IV-I is the plagal pull.
/// bVII-I is a modal drop. A loop vamp repeats a short chord cell.
/// </summary>
public enum CadenceStyle
{
    /// <summary>
    /// Authentic is V-I, Plagal is IV-I, Modal is bVII-I, and LoopVamp repeats a short cell.
    /// </summary>
    Authentic,
    Plagal,
    Modal,
    LoopVamp,
    // Like LoopVamp, these three leave the drawn role walk as it is (RoleStateMachine has no arm).
    Evaded,
    Ambient,
    Trance
}
