namespace Tortarix.FileFormats.Sfz.DTO;

/// <summary>An amp_velcurve_X opcode.</summary>
/// <param name="Velocity">The velocity associated with this gain.</param>
/// <param name="Gain">The amplitude multiplier at the specified velocity.</param>
public record AmpVelcurveOpCode(int Velocity, float Gain) : OpCode(OpCodeType.AmpVelcurve);
