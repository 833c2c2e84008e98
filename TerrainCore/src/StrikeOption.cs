using Terrain.Core;

namespace Terrain.Core;

/// <summary>
/// One enemy soldier a selected soldier can strike: the target, the path
/// to take and its cost.
/// </summary>
public sealed record StrikeOption(int TargetId, IReadOnlyList<HexCoord> Path, int Cost);
