namespace Tortarix.FileFormats.Sfz.DTO;

/// <summary>
/// Base type of a single parsed SFZ opcode
/// </summary>
/// <param name="Type">The <see cref="OpCodeType" /> identifying the opcode.</param>
public abstract record OpCode(OpCodeType Type);

/// <summary>
/// Identifies the individual <code>OpCode</code> type
/// </summary>
public enum OpCodeType
{
	#region Dynamic

	/// <summary>
	/// Specifies the attack time value setting
	/// </summary>
	AttackTime,
	/// <summary>
	/// Specifies the amplitude decay time value setting
	/// </summary>
	DecayTime,
	/// <summary>
	/// Specifies the amplitude hold time value setting
	/// </summary>
	HoldTime,
	/// <summary>
	/// Specifies the amplitude release time value setting
	/// </summary>
	ReleaseTime,
	/// <summary>
	/// Specifies the amplitude sustain percentage level value setting
	/// </summary>
	SustainLevel,

	#endregion
	#region Filter

	/// <summary>
	/// Specifies the filter placed on the <code>ActiveRegion</code>
	/// </summary>
	Filter,
	/// <summary>
	/// Specifies the filter cutoff function on the filter placed on the <code>ActiveRegion</code>
	/// </summary>
	FilterCutoff,
	/// <summary>
	/// Specifies the filter resonance on the filter placed on the <code>ActiveRegion</code>
	/// </summary>
	FilterResonance,
	/// <summary>
	/// Specifies the filter type on the filter placed on the <code>ActiveRegion</code>
	/// </summary>
	FilterType,
	/// <summary>
	/// Specifies the amount of velocity modulation placed on the filter placed on the <code>ActiveRegion</code>
	/// </summary>
	FilterVeltrace,
	/// <summary>
	/// specifies the velocity value placed on the curve of the filter placed on the <code>ActiveRegion</code>
	/// </summary>
	FilterVelocityCurvePoint,
	/// <summary>
	/// specifies the velocity placed on the curve of the filter placed on the <code>ActiveRegion</code>
	/// </summary>
	FilterVelocityCurveVelocity,

	#endregion
	#region Locational

	/// <summary>
	/// Specifies the upper bounds of the key range an <code>ActiveRegion</code> plays on
	/// </summary>
	HighKey,
	/// <summary>
	/// Specifies the highest honored velocity for an <code>ActiveRegion</code>
	/// </summary>
	HighVelocity,
	/// <summary>
	/// Specifies the root MIDI note of the <code>ActiveRegion</code>
	/// </summary>
	Key,
	/// <summary>
	/// Specifies the lower bounds of the key range an <code>ActiveRegion</code> plays on
	/// </summary>
	LowKey,
	/// <summary>
	/// Specifies the lowest honored velocity for an <code>ActiveRegion</code> 
	/// </summary>
	LowVelocity,
	/// <summary>
	/// Specifies the XFin generated parameters controlling the low velocity taper regime on a
	/// velocity-keytracked partition region. Carries the resolved master reference velocity (ref_vel)
	/// and the low-velocity curve family type (diff_type).
	/// </summary>
	VelocityCrossFade,
	/// <summary>
	/// Specifies the XFin generated parameters controlling the high velocity taper regime on a
	/// velocity-keytracked partition region. Carries the resolved master reference velocity (ref_vel)
	/// and the high-velocity curve family type (diff_type).
	/// </summary>
	VelocityCrossFadeHigh,

	#endregion
	#region Miscellaneous

	/// <summary>
	/// Specifies the sample an <code>ActiveRegion</code> will pull audio from
	/// </summary>
	Sample,
	/// <summary>
	/// Specifies the Velocity Curve of an <code>ActiveRegion</code>
	/// </summary>
	VelocityCurvePoint,
	/// <summary>
	/// Specifies the Velocity Curve Velocity of an <code>ActiveRegion</code> 
	/// </summary>
	VelocityCurveVelocity,
	/// <summary>
	/// Contributes pitch-bend range to a region that falls inside a <code>&lt;bend_LoVel_HiVel&gt;</code> bend
	/// envelope's bound. Within a bend envelope each region's <c>bend_step</c> is sampled at a different velocity
	/// inside the envelope's range; the artifact builder merges all fires at one note into one poll vector, so the
	/// per-region bend_step is the SFZ-faithful per-velocity contribution.
	/// </summary>
	BendStep,

	#endregion
	#region Oscillator

	/// <summary>
	/// Indicates if the <code>ActiveRegion</code> is using a sample from a looped <code>Waveform</code>
	/// </summary>
	Loop,
	/// <summary>
	/// Pitch coarse tune for the region.
	/// </summary>
	Tune,
	/// <summary>
	/// Pitch fine tune for the region.
	/// </summary>
	Pitch,

	#endregion
	#region Universal

	/// <summary>
	/// Panning function number for the <code>ActiveRegion</code>
	/// </summary>
	Panning,
	/// <summary>
	/// Indicates if a region induces natural legato behavior
	/// </summary>
	LegatoEnvelope,
	/// <summary>
	/// Indicates if a region's voice continues playing after the key which starts it is released
	/// </summary>
	SostenutoEnvelope,
	/// <summary>
	/// Offset in samples at which to start playing the sample waveform
	/// </summary>
	Offset,
	/// <summary>
	/// Output routing bus (0 = main, 1..24 = stereo aux pairs, 25..48 = mono aux ports).
	/// Regions with bus != 0 are external-only — silent when no host captures that channel.
	/// </summary>
	Bus,
	/// <summary>
	/// Volume modulation placed on the <code>ActiveRegion</code>
	/// </summary>
	Volume,
	/// <summary>
	/// Output level of the <code>ActiveRegion</code>
	/// </summary>
	Vol,

	#endregion
}
