using System.Collections.Generic;
using Terrain.Core;

namespace Terrain.Game;

/// <summary>One seat's answer: which controller plus the picker details.</summary>
public sealed record PlayerChoice(ControllerType Controller, long? HumanId, long? LlmConfigId, string? Label);

/// <summary>The resolved roster plus the parallel stored rows and LLM players.</summary>
public sealed record SlotSelection(
    List<PlayerConfig> Players,
    List<Terrain.Data.StoredPlayerConfig> Stored,
    Dictionary<int, LlmPlayer> Llm);
