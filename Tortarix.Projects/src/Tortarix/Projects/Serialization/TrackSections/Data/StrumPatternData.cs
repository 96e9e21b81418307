using System.Collections.Generic;

namespace Tortarix.Projects.Serialization.TrackSections.Data;

/// <summary>On-disk pattern shape embedded in a guitar section.</summary>
record StrumPatternDto(string Name, List<StrumStepDto> Steps);

/// <summary>On-disk strum-step shape.</summary>
record StrumStepDto(string Direction, byte StringMask, float Velocity, string? Technique = null);
