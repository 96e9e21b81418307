using System.Collections.Immutable;
using Tortarix.Generative.Genres;
using Tortarix.Generative.Selection;

namespace Tortarix.Generative.Composed;

/// <summary>
/// Zieht eine kadenzielle Harmonikrollen-Sequenz (<see cref="HarmonicRole"/>) mit
/// festen Übergangswahrscheinlichkeiten und setzt am Ende die Kadenz des
/// Hauptgenre-Stils.
/// </summary>
public static class RoleStateMachine
{
    /// <summary>
    /// Übergangsmatrix zwischen <see cref="HarmonicRole"/>-Werten (Index = <see cref="HarmonicRole"/>).
    /// Jede Zeile ist die Verteilung der Folgerolle für eine Ausgangsrolle.
    /// </summary>
    private static readonly float[][] TransitionMatrix = new[]
    {
        new[] { 0.05f, 0.25f, 0.30f, 0.20f, 0.20f },
        new[] { 0.10f, 0.05f, 0.10f, 0.70f, 0.05f },
        new[] { 0.10f, 0.20f, 0.10f, 0.50f, 0.10f },
        new[] { 0.55f, 0.05f, 0.05f, 0.10f, 0.25f },
        new[] { 0.15f, 0.25f, 0.30f, 0.20f, 0.10f },
    };

    /// <summary>
    /// Zieht eine Sequenz aus <paramref name="length"/> Rollen. Danach setzt die
    /// Kadenz-Realisierung die Schlussrollen: Dominant→Tonika bei authentic,
    /// Subdominant→Tonika bei plagal, Tonika als letzte Rolle bei modal;
    /// bei LoopVamp bleibt die gezogene Folge unverändert.
    /// </summary>
    public static ImmutableArray<HarmonicRole> Walk(
        int length,
        CadenceStyle cadenceStyle,
        float temperature,
        Random random)
    {
        if (length <= 0)
        {
            return ImmutableArray<HarmonicRole>.Empty;
        }

        var roles = new HarmonicRole[length];

        // Erste Rolle: mit 85 % Wahrscheinlichkeit Tonika, sonst TSubst.
        roles[0] = random.NextDouble() < 0.85 ? HarmonicRole.T : HarmonicRole.TSubst;

        Span<float> logits = stackalloc float[5];
        for (var i = 1; i < length; i++)
        {
            var prev = roles[i - 1];
            // Rows are indexed by the enum's numeric value, so the five roles must map to 0..4 in
            // matrix order.
            var row = TransitionMatrix[(int)prev];
            for (var j = 0; j < 5; j++)
            {
                // log für numerische Stabilität beim Softmax
                logits[j] = (float)Math.Log(Math.Max(row[j], 1e-6f));
            }

            // The picked index maps straight back onto the enum, so the matrix width must stay
            // equal to the role count.
            roles[i] = (HarmonicRole)SoftmaxSelection.Pick(logits, temperature, random);
        }

        // The cadence overwrites the last drawn roles, so the closing slots ignore the matrix and
        // the temperature.
        ApplyCadence(roles, cadenceStyle);
        return ImmutableArray.Create(roles);
    }

    private static void ApplyCadence(HarmonicRole[] roles, CadenceStyle cadenceStyle)
    {
        var n = roles.Length;
        // A single-role sequence keeps its drawn role; a two-role cadence would not fit.
        if (n < 2)
        {
            return;
        }

        switch (cadenceStyle)
        {
            case CadenceStyle.Authentic:
                // D→T in den letzten zwei Takten
                roles[n - 2] = HarmonicRole.D;
                roles[n - 1] = HarmonicRole.T;
                break;
            case CadenceStyle.Plagal:
                // S→T in den letzten zwei Takten
                roles[n - 2] = HarmonicRole.S;
                roles[n - 1] = HarmonicRole.T;
                break;
            // Modal forces only the final tonic. Any style without a case, such as LoopVamp,
            // leaves the walk unchanged.
            case CadenceStyle.Modal:
                roles[n - 1] = HarmonicRole.T;
                break;
        }
    }
}
