/*
 * Declares records with defaulted positional parameters, so each can be built with few arguments;
 * parameters redeclared below as get/set properties stay mutable after construction.
 */
using System.Collections.Generic;
namespace App.Migrations
{
    internal record Arrangement(List<Model.NamedEntry>? Voices = null, List<Model.Span>? Macros = null, float Gain = 0f, List<Model.NamedValue>? LaneTimings = null) : Model.ModelBase
    {
        /// <summary>
        /// Redeclaring Gain swaps its synthesized init-only property for a settable one, while
        /// Voices, Macros and LaneTimings remain init-only.
        /// </summary>
        public float Gain { get; set; } = Gain;
    }
    internal record Intensity(float Level) : Model.Effect
    {
        public float Level { get; set; } = Level;
    }
    internal record StrumSettings(Model.Group? StrumPattern = null, string Tuning = "Open", int StringCount = 6, bool Muted = false, int Capo = 0, bool PalmMuted = false, string PickDirection = "None") : Model.ModelBase
    {
        public string Tuning { get; set; } = Tuning;
        public int StringCount { get; set; } = StringCount;
        public bool Muted { get; set; } = Muted;
        public int Capo { get; set; } = Capo;
        public bool PalmMuted { get; set; } = PalmMuted;
        public string PickDirection { get; set; } = PickDirection;
    }
}
