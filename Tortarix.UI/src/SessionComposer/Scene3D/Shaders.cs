/*
 * Holds GLSL sources for a three-pass scene as raw strings with no version line; VersionPrefix
 * gives the header to prepend, core 330 on desktop or ES 300 with highp float. The background pass
 * maps a full-screen quad to 0..1 UV and paints everything relative to a per-frame horizon. The
 * grid pass derives sixteenth rows and semitone columns from world position plus uGridScroll. The
 * note pass builds floor-standing cuboids from unit-cube corners and per-vertex MIDI, start,
 * length, kind and velocity. Pitch lanes match note centers only while uGridStepX equals
 * NoteVertex's fixed 0.6 spacing, with column 0 at MIDI 66.
 */
namespace Tortarix.UI.SessionComposer.Scene3D;

/// <summary>
/// GLSL shader sources for the Session Composer's 3D scene. Each stage ships in
/// two variants so the same source adapts to Avalonia's desktop ({@code #version 330 core})
/// and Android ES ({@code #version 300 es} + precision). <see cref="VersionPrefix"/>
/// returns the matching header for a given GL context.
/// </summary>
internal static class Shaders
{
    // ── Background: full-screen quad that paints synthwave sky + sun + horizon ──
    
    public const string BackgroundVertex = """

        layout(location = 0) in vec2 aPos;
        out vec2 vUv;
        void main() {
            vUv = aPos * 0.5 + 0.5;
            gl_Position = vec4(aPos, 0.0, 1.0);
        }

        """;

    /// <summary>
    /// The two gradient branches divide by uHorizon and by 1 - uHorizon, so the value must lie
    /// strictly between 0 and 1. For example, with horizon 0.4 and y 0.7, t is 0.5 and the mix
    /// weight toward uSkyTop is 0.5^0.8 ≈ 0.57. The sun center sits 0.1325 / 1.6 ≈ 0.083 above the
    /// horizon and brightens by up to 10% on a beat. Stars need a hash above 0.997, about 0.3% of
    /// the 280×180 cells, and fade in as |x − 0.5| goes from 0.18 to 0.28. The vignette keeps the
    /// center at full brightness, while a corner about 0.707 away ends near 0.82.
    /// </summary>
    public const string BackgroundFragment = """

        in vec2 vUv;
        out vec4 fragColor;

        uniform vec3 uSkyTop;
        uniform vec3 uSkyMid;
        uniform vec3 uSkyBottom;
        uniform vec3 uSunCore;
        uniform vec3 uSunHalo;
        uniform float uTime;
        uniform float uBeatPulse;   // 0..1 → current beat phase (1=beat attack)
        uniform float uHorizon;     // UV Y of the grid's far edge — sky anchor

        float hash(vec2 p) {
            return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453);
        }

        void main() {
            // Horizon is the UV Y where the grid's far edge projects this frame —
            // computed CPU-side from the camera MVP and passed in via uHorizon.
            float y = vUv.y;
            float horizon = uHorizon;

            // Vertical gradient: deep purple top → magenta horizon → black floor.
            vec3 sky;
            if (y > horizon) {
                float t = (y - horizon) / (1.0 - horizon);
                sky = mix(uSkyMid, uSkyTop, pow(t, 0.8));
            } else {
                float t = y / horizon;
                sky = mix(uSkyBottom, uSkyMid, pow(t, 1.4));
            }

            // Horizon sun — styled as a kiwi fruit cross-section, cut by the classic
            // synthwave horizontal band gaps in its lower half. The fruit disc sells
            // the brand; the bands keep it recognizable as a synthwave sun.
            // The disc's *visible* edge is the midpoint of the anti-alias ramp
            // smoothstep(0.14, 0.125, sunR) — effective radius 0.1325 in sunOffset
            // space, where Y is scaled by 1.6. So UV half-height = 0.1325 / 1.6.
            // Centering the sun exactly that far above the horizon lands the visible
            // bottom edge precisely on the grid's far edge.
            float sunHalfHeight = 0.1325 / 1.6;
            vec2 sunPos = vec2(0.5, horizon + sunHalfHeight);
            // Keep aspect roughly circular (screen may be wide); scale Y to compensate.
            vec2 sunOffset = (vUv - sunPos) * vec2(1.0, 1.6);
            float sunR = length(sunOffset);
            float sunAngle = atan(sunOffset.y, sunOffset.x);
            float pulse = 1.0 + uBeatPulse * 0.10;

            // Soft warm halo behind the disc so the sun still glows into the sky.
            float sunHalo = smoothstep(0.32, 0.10, sunR) * 0.32;
            sky += uSunHalo * sunHalo * pulse;

            if (sunR < 0.14) {
                // Kiwi fruit layers: dark outer skin → bright flesh → pale core.
                vec3 kiwiSkin  = vec3(0.18, 0.30, 0.10);   // dark fuzzy rind
                vec3 kiwiFlesh = vec3(0.55, 0.85, 0.35);   // bright kiwi green
                vec3 kiwiCore  = vec3(0.95, 0.97, 0.85);   // pale center
                vec3 seedColor = vec3(0.10, 0.08, 0.05);   // dark seeds

                vec3 fruit = kiwiSkin;
                fruit = mix(fruit, kiwiFlesh, smoothstep(0.14, 0.12, sunR));
                fruit = mix(fruit, kiwiCore,  smoothstep(0.035, 0.015, sunR));

                // Seeds: 12 small dark dots arranged in a ring inside the flesh.
                float seedRing = 0.075;
                float seedMask = 0.0;
                for (int i = 0; i < 12; i++) {
                    float a = float(i) * (6.28318 / 12.0);
                    vec2 seedPos = vec2(cos(a), sin(a)) * seedRing;
                    seedMask = max(seedMask, smoothstep(0.012, 0.006, length(sunOffset - seedPos)));
                }
                fruit = mix(fruit, seedColor, seedMask);

                // Faint radial streaks from center — the kiwi's flesh grain.
                float grain = 0.5 + 0.5 * sin(sunAngle * 12.0);
                fruit *= 0.92 + 0.08 * grain;

                // Classic synthwave band gaps across the lower half of the disc.
                // Bands get taller/closer as they approach the horizon.
                float bandY = (sunPos.y - vUv.y);  // >0 below sun center
                float bandMask = 0.0;
                if (bandY > 0.0) {
                    // Four horizontal cuts at increasing thickness.
                    float b1 = smoothstep(0.006, 0.004, abs(bandY - 0.030));
                    float b2 = smoothstep(0.008, 0.005, abs(bandY - 0.055));
                    float b3 = smoothstep(0.010, 0.006, abs(bandY - 0.082));
                    float b4 = smoothstep(0.013, 0.008, abs(bandY - 0.112));
                    bandMask = max(max(b1, b2), max(b3, b4));
                }

                // Soft edge falloff on the disc itself so it blends into the sky.
                float discAlpha = smoothstep(0.14, 0.125, sunR) * (1.0 - bandMask);
                sky = mix(sky, fruit * pulse, discAlpha);
            }

            // Northern lights (aurora) — wavy vertical curtains above the horizon.
            // Two offset noise bands in green and magenta drift sideways + shimmer in time
            // so the sky reads as alive without competing with the grid for attention.
            if (y > horizon) {
                float ay = (y - horizon) / (1.0 - horizon);         // 0 at horizon, 1 at top
                // Vertical envelope: peaks just above horizon, fades out toward zenith.
                float curtain = smoothstep(0.02, 0.25, ay) * smoothstep(0.95, 0.45, ay);

                // Horizontal wave — two stacked sines give irregular, curtain-like edges.
                float wave1 = sin(vUv.x * 7.0 + uTime * 0.35) * 0.5
                            + sin(vUv.x * 17.0 - uTime * 0.22) * 0.25;
                float wave2 = sin(vUv.x * 11.0 - uTime * 0.28 + 1.7) * 0.5
                            + sin(vUv.x * 23.0 + uTime * 0.41) * 0.22;

                // Each band is a soft ridge around its wave line at this vertical position.
                float band1 = exp(-pow((ay - 0.35 + wave1 * 0.08) * 8.0, 2.0));
                float band2 = exp(-pow((ay - 0.50 + wave2 * 0.10) * 7.0, 2.0));

                // Slow shimmer so the intensity breathes instead of staying static.
                float shimmer1 = 0.75 + 0.25 * sin(uTime * 0.9 + vUv.x * 3.1);
                float shimmer2 = 0.75 + 0.25 * sin(uTime * 1.3 - vUv.x * 2.3 + 2.1);

                vec3 auroraGreen = vec3(0.25, 1.0, 0.55);
                vec3 auroraMagenta = vec3(0.85, 0.30, 1.0);
                vec3 aurora = auroraGreen * band1 * shimmer1 * 0.55
                            + auroraMagenta * band2 * shimmer2 * 0.40;
                sky += aurora * curtain;
            }

            // Sparse star field — only on the sides where the floor grid doesn't reach.
            // Each star twinkles at its own rate so they don't all pulse in unison.
            if (y > horizon + 0.02) {
                float sideMask = smoothstep(0.18, 0.28, abs(vUv.x - 0.5));
                if (sideMask > 0.0) {
                    vec2 g = floor(vUv * vec2(280.0, 180.0));
                    float n = hash(g);
                    // Twinkle rate/phase use an independent hash; otherwise visible stars
                    // (filtered to n>0.997) all share nearly identical n and pulse in unison.
                    float m = hash(g + vec2(13.7, 91.3));
                    float rate = 0.6 + m * 3.0;                  // 0.6..3.6 Hz per star
                    float twinkle = 0.55 + 0.45 * sin(uTime * rate + m * 47.0);
                    float star = step(0.997, n) * twinkle * 0.35 * sideMask; // dimmer + side-masked
                    // Alternate star colors: cool blue vs warm gold so they match the kiwi palette.
                    vec3 starColor = mix(vec3(0.5, 0.75, 1.0), vec3(1.0, 0.75, 0.35), step(0.5, fract(m * 17.3)));
                    sky += starColor * star;
                }
            }

            // Scanlines (2-3% amplitude).
            float scan = 0.975 + 0.025 * sin(vUv.y * 900.0);
            sky *= scan;

            // Vignette (darken corners).
            float vig = smoothstep(1.1, 0.4, length(vUv - vec2(0.5, 0.5)));
            sky *= mix(0.55, 1.0, vig);

            fragColor = vec4(sky, 1.0);
        }

        """;

    // ── Grid: receding perspective plane with beat-locked lines + section markers ──
    // Vertex emits world position; fragment computes line weights + fade through Z.
    
    public const string GridVertex = """

        layout(location = 0) in vec3 aPos;
        uniform mat4 uMvp;
        out vec3 vWorldPos;

        void main() {
            gl_Position = uMvp * vec4(aPos, 1.0);
            vWorldPos = aPos;
        }

        """;

    /// <summary>
    /// GLSL mod is x − y·floor(x/y), so beat and bar positions stay in 0..step even for negative Z.
    /// Dividing a cell distance by fwidth turns it into pixels, so each line fades to zero one
    /// pixel away at any depth. For example, cell.y 7.5 with 4 steps per beat gives mod 3.5, which
    /// is 0.5 cell from the next beat line. A world Z of −40 gives depth 0.5 and base alpha 0.54.
    /// Column −6 rounds to pc 0, a blue C lane (MIDI 60), and column 0 is pc 6, a black-key lane.
    /// Markers and the play-now band compare unscrolled vWorldPos.z, so any scrolling for them must
    /// already be in their Z uniforms.
    /// </summary>
    public const string GridFragment = """

        in vec3 vWorldPos;
        out vec4 fragColor;

        uniform vec3  uGridNear;
        uniform vec3  uGridFar;
        uniform vec3  uSectionStartColor;
        uniform vec3  uSectionEndColor;
        uniform vec3  uPlayNowColor;     // bright line at Z=0 marking "play now"
        uniform float uGridScroll;       // world units, same sign as playhead
        uniform float uGridStep;         // size of one snap cell along Z (one sixteenth)
        uniform float uGridStepX;        // size of one snap cell along X (one semitone)
        uniform float uSectionStartZ;    // playhead-adjusted Z for start marker
        uniform float uSectionEndZ;      // playhead-adjusted Z for end marker
        uniform float uPlayNowZ;         // world Z of the play-now line
        uniform float uBeatPulse;        // 0..1 per beat
        uniform float uStepsPerBeat;     // e.g. 4 (sixteenth cells per beat)
        uniform float uStepsPerBar;      // e.g. 16 (sixteenth cells per bar)

        void main() {
            // Scrolled Z so grid lines move toward the camera in sync with the playhead.
            // Cell coordinates in "song time" — as uGridScroll advances, beat/bar lines
            // shift through the visible range, giving a clear sense of motion + timing.
            float scrolledZ = vWorldPos.z + uGridScroll;
            // X cells are one semitone wide; Z cells are one sixteenth.
            vec2 cell = vec2(vWorldPos.x / uGridStepX, scrolledZ / uGridStep);
            vec2 cellDeriv = fwidth(cell);

            // Anti-aliased thin grid lines. Z lines sit on tick boundaries (integer
            // cell.y) so a note's leading edge lands on a line. X lines sit *between*
            // note columns (half-integer cell.x) — a note is centered on an integer
            // cell.x, so framing it with lines at the half-steps keeps each note inside
            // its own lane instead of straddling a line.
            float xLineDist = abs(fract(cell.x) - 0.5) / max(cellDeriv.x, 1e-5);
            float zLineDist = abs(fract(cell.y - 0.5) - 0.5) / max(cellDeriv.y, 1e-5);
            float line16 = 1.0 - min(min(xLineDist, zLineDist), 1.0);

            // Thicker BEAT line every uStepsPerBeat cells (Z axis only).
            float beatPos = mod(cell.y, uStepsPerBeat);
            float beatDist = min(beatPos, uStepsPerBeat - beatPos) / max(cellDeriv.y, 1e-5);
            float lineBeat = (1.0 - smoothstep(0.0, 1.6, beatDist));

            // Even thicker BAR line every uStepsPerBar cells (Z axis only).
            float barPos = mod(cell.y, uStepsPerBar);
            float barDist = min(barPos, uStepsPerBar - barPos) / max(cellDeriv.y, 1e-5);
            float lineBar = (1.0 - smoothstep(0.0, 2.4, barDist));

            // Distance fade.
            float depth = clamp(-vWorldPos.z / 80.0, 0.0, 1.0);
            vec3  color = mix(uGridNear, uGridFar, depth);
            float alpha = mix(0.9, 0.18, depth);
            color *= 1.0 + uBeatPulse * 0.2;

            // Combine the three line weights. Beat/bar lines are progressively brighter
            // so the user can read timing at a glance: bar > beat > sixteenth.
            // Bar lines render white so they're immediately readable as measure boundaries.
            float gridLines = max(line16 * 0.55, lineBeat * 0.85);
            float lines = max(gridLines, lineBar);
            vec3  outColor = mix(color * gridLines, vec3(1.0, 1.0, 1.0), lineBar);
            float outAlpha = alpha * lines;

            // ── Pitch-class column tint ──
            // Notes are centered on integer cell.x, so the column a note lives in is the
            // *nearest* integer (round, not floor). Column k maps to MIDI (66 + k), so
            // its pitch class is (k + 6) mod 12 (66 mod 12 == 6). Shading the whole lane
            // lets the player read pitch by column color without text labels.
            float cellXIndex = floor(cell.x + 0.5);
            float pc = mod(cellXIndex + 6.0, 12.0);
            // Scale the shade with depth so distant stripes don't drown the grid lines.
            float depthShade = 1.0 - depth * 0.6;

            // C columns — blue, the player's harmonic anchor.
            float isC = step(pc, 0.5);
            float cShade = isC * depthShade;
            outColor = mix(outColor, vec3(0.42, 0.58, 0.88), cShade * 0.35);
            outAlpha = max(outAlpha, cShade * 0.28);

            // Black-key columns (C#,D#,F#,G#,A# = pitch classes 1,3,6,8,10) — a warm
            // magenta lane so the keyboard's black/white pattern reads on the floor.
            float blackDist = min(min(abs(pc - 1.0), abs(pc - 3.0)),
                                  min(abs(pc - 6.0), min(abs(pc - 8.0), abs(pc - 10.0))));
            float isBlack = step(blackDist, 0.25);
            float blackShade = isBlack * depthShade;
            outColor = mix(outColor, vec3(0.52, 0.18, 0.42), blackShade * 0.30);
            outAlpha = max(outAlpha, blackShade * 0.22);

            // ── Section markers (wide bright bands) ──
            // Thickness scales with depth so distant markers don't shrink to a sub-pixel
            // sliver and disappear under fwidth-based AA.
            float markerThickness = uGridStep * (0.3 + depth * 1.8);
            float startDist = abs(vWorldPos.z - uSectionStartZ);
            float endDist   = abs(vWorldPos.z - uSectionEndZ);
            float startBand = 1.0 - smoothstep(0.0, markerThickness, startDist);
            float endBand   = 1.0 - smoothstep(0.0, markerThickness, endDist);
            outColor = mix(outColor, uSectionStartColor, startBand);
            outAlpha = max(outAlpha, startBand * 0.95);
            outColor = mix(outColor, uSectionEndColor, endBand);
            outAlpha = max(outAlpha, endBand * 0.95);

            // ── PLAY NOW line — drawn at uPlayNowZ so it's well above the keyboard
            // overlay and the user gets visible feedback as notes cross it.
            float nowThickness = uGridStep * 0.45;
            float nowDist = abs(vWorldPos.z - uPlayNowZ) / nowThickness;
            float nowBand = 1.0 - smoothstep(0.4, 1.0, nowDist);
            outColor = mix(outColor, uPlayNowColor, nowBand);
            outAlpha = max(outAlpha, nowBand);

            if (outAlpha < 0.005) discard;
            fragColor = vec4(outColor, outAlpha);
        }

        """;

    // ── Notes: cuboids whose height carries velocity (set in C#) ──
    // Vertex receives per-vertex attributes: (midi, zStart, zLength, kind) plus velocity + normal.
    
    public const string NoteVertex = """

        layout(location = 0) in vec3 aLocal;        // unit cube corner (-1..+1) along (x,y,z)
        layout(location = 1) in vec4 aInstance;     // x=midi, y=zStart, z=zLength, w=kind
        layout(location = 2) in float aVelocity;    // 0..1 — drives box height
        layout(location = 3) in vec3 aNormal;       // outward face normal (axis-aligned)
        uniform mat4 uMvp;
        uniform float uPlayheadZ;   // world-space Z offset: future notes slide toward camera each frame
        out vec3 vNormal;
        out float vKind;
        out float vLocalZ;

        void main() {
            float midi = aInstance.x;
            float zStart = aInstance.y + uPlayheadZ;
            float zLen = aInstance.z;
            vKind = aInstance.w;

            // Map MIDI 36..96 to grid X range -18..18 (keyboard spans the near field).
            float xCenter = (midi - 66.0) * 0.6;
            float halfW = 0.28;
            // Velocity drives height so loud hits visibly tower above quiet ones.
            float height = 0.18 + aVelocity * 0.7;

            float x = xCenter + aLocal.x * halfW;
            // Bottom of the cuboid sits flush on the floor (y=0) so notes look rooted
            // in the grid instead of hovering above it. No z-fighting risk — notes are
            // drawn after the grid with no depth test (painter's algorithm).
            float y = (aLocal.y * 0.5 + 0.5) * height;
            float z = zStart + (aLocal.z * 0.5 + 0.5) * zLen;

            vNormal = aNormal;
            vLocalZ = aLocal.z;
            gl_Position = uMvp * vec4(x, y, z, 1.0);
        }

        """;

    /// <summary>
    /// Kind is compared against 0.5 and 1.5 rather than tested for equality, so 0, 1 and 2 pick
    /// played, ghost and suggestion even with float drift, and anything above 1.5 counts as a
    /// suggestion. With the light normalized from (0, 1, 0.4), the top face shades to about 0.96
    /// and the +Z face to about 0.65. Faces with no upward or +Z component stay at 0.45. Alpha
    /// comes from the uniform and is not shaded. vLocalZ runs from −1 to 1 along the note; it is
    /// remapped to 0..1 and repeated six times, so suggestions show six dashes, with the first half
    /// of each period discarded.
    /// </summary>
    public const string NoteFragment = """

        in vec3 vNormal;
        in float vKind;
        in float vLocalZ;
        out vec4 fragColor;

        uniform vec4 uNotePlayed;
        uniform vec4 uNoteGhost;
        uniform vec4 uNoteSuggestion;

        void main() {
            vec4 baseColor;
            if (vKind < 0.5) baseColor = uNotePlayed;         // 0 = played
            else if (vKind < 1.5) baseColor = uNoteGhost;      // 1 = ghost
            else baseColor = uNoteSuggestion;                  // 2 = suggestion

            // Cheap directional shading: top brightest, sides mid, back-face dim.
            // Light direction picked so the leading face (toward camera) reads brightly.
            vec3 lightDir = normalize(vec3(0.0, 1.0, 0.4));
            float lambert = max(dot(normalize(vNormal), lightDir), 0.0);
            float shade = 0.45 + 0.55 * lambert;

            // Suggestion notes stay dashed along the length so they read as 'maybe'.
            // Discard the dash gaps outright — otherwise transparent fragments write
            // to the depth buffer and occlude notes behind, causing visible flicker.
            if (vKind > 1.5) {
                float dash = step(0.5, fract((vLocalZ * 0.5 + 0.5) * 6.0));
                if (dash < 0.5) discard;
            }

            fragColor = vec4(baseColor.rgb * shade, baseColor.a);
        }

        """;

    /// <summary>Pick the GLSL version prefix matching the GL context type (desktop vs ES).</summary>
    public static string VersionPrefix(Avalonia.OpenGL.GlVersion version) =>
        version.Type == Avalonia.OpenGL.GlProfileType.OpenGLES
            ? "#version 300 es\nprecision highp float;\n"
            : "#version 330 core\n";
}
