/*
 * Result and query types handed back to callers: action outcomes with their events, attack damage
 * previews, and, per reachable hex, the path and cost from an origin plus the strikes available.
 */
namespace Terrain.Core;

public sealed record ActionResult(bool Ok, string? Error, IReadOnlyList<GameEvent> Events)
{
    /// <summary>
    /// A failure carries an empty event list rather than null.
    /// </summary>
    public static ActionResult Fail(string error) => new(false, error, []);
}

public sealed record DamagePreview(int PierceDamage, int BlastDamage)
{
    /// <summary>
    /// For example, 3 pierce and 4 blast give a total of 7.
    /// </summary>
    public int Total => PierceDamage + BlastDamage;
}

public sealed record AttackPreview(DamagePreview Damage, int TargetHealthAfter,
        bool HasCounter, DamagePreview CounterDamage, int AttackerHealthAfter);

public sealed record PathStep(HexCoord Hex, int Cost, HexCoord? Previous);

/// <summary>
/// Movements available from a hex, and the strikes available afterwards.
/// </summary>
public sealed class Reachability
{
    public Reachability(HexCoord origin,
            IReadOnlyDictionary<HexCoord, IReadOnlyList<HexCoord>> paths,
            IReadOnlyDictionary<HexCoord, int> costs)
    {
        Origin = origin;
        Paths = paths;
        Costs = costs;
    }

    public HexCoord Origin { get; }

    public IReadOnlyDictionary<HexCoord, int> Costs { get; }

    public IReadOnlyDictionary<HexCoord, IReadOnlyList<HexCoord>> Paths { get; }
    /// <summary>
    /// Defaults to empty unless set in an object initializer.
    /// </summary>
    public IReadOnlyDictionary<HexCoord, StrikeOption> Strikes { get; init; } =
            new Dictionary<HexCoord, StrikeOption>();
}
