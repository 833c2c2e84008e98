namespace Terrain.Core;

/// <summary>Вид мины: урон, радиус, дальность, вес и источник данных.</summary>
public sealed record MineType(
    string Id,
    int PierceDamage,
    int BlastDamage,
    int DamageRadius,
    int TravelRange,
    int Weight,
    string Source);
