namespace Terrain.Core;

/// <summary>Свойства клетки.</summary>
public sealed record TerrainInfo(TerrainType Type, int PierceProtection, int BlastProtection);
