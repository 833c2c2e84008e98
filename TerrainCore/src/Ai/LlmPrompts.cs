/*
 * Builds the text and JSON schemas a language model receives when it plays one side of the game.
 * System joins the fixed rule text, the terrain and unit tables generated from the rules data and
 * the unit catalog, and the notebook guidance into one prompt that only changes if those inputs
 * change. DescribeMap prints the fixed map facts, while DescribeState and DescribeOptions render
 * the changing situation from the current player's point of view, with an exposure note on each
 * move option. The three schemas constrain the answers to the strategy, assignment and build
 * formats that the task texts describe. Every method is stateless: it only reads the engine or the
 * rule tables, and numbers are formatted with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Terrain.Core.Ai;

/// <summary>
/// Everything sent to the language model that is not a piece of live game code. The base prompt explains the game rules, the
/// terrain and the unit types once; the per-request text lists the situation and the options of a batch of units.
/// If the game rules change, these texts and the numbers printed here must change with them.
/// </summary>
public static class LlmPrompts {
  /// <summary>The longest notebook the model may write.</summary>
  public const int MaxStrategyLength = 2000;

  /// <summary>The game rules.</summary>
  public const string Rules = """
    You command all forces of one player in Terrain, a turn-based hex strategy game about the defense of
    Ukraine against the Russian invasion. The game is deterministic: there is no randomness.

    ## Objective
    - Your nation (Ukraine or Russia) wins when every player of the other nation is eliminated.
    - A player is eliminated when their headquarters is conquered, or at once when they have no units left
      (even with budget and factories). Never lose your last unit. The units of an eliminated player vanish and their buildings become neutral.
    - Conquering the enemy headquarters is the most direct way to win. Losing your own headquarters eliminates
      you at once, so never leave it open to enemy capture units.
    - Buildings earn budget every round; more buildings mean more units. Destroying units weakens the enemy, but
      only conquest ends the game.
    - Some maps have map objectives for each nation: tasks of several steps, solved in order. A step counts at the
      end of any turn in which its goal is met and pays its reward in budget to your nation's players (split evenly).
      Goals: capture a building; occupy a tile (with a unit of the named domain); repair or blow up a bridge
      (engineer action); secure an area (own units of the domain inside the radius, no enemy units of it); clear
      the enemy mines in an area (scan, defuse or trigger them, with one of your units there). Objectives pay well,
      but winning still needs conquest.

    ## Turn order
    - Every round has a movement phase and then an action phase. Within each phase the players take their turns
      one after another, always in the same order.
    - After every action phase each player earns the budget value of all buildings they own.

    ## Movement
    - A unit may split its move into several steps in one movement phase, until its points are used up; you give
      each unit one move order per phase, so choose its final tile. Entering a tile costs the travel cost of its terrain for the
      unit's movement profile plus the elevation extra (tables below); a unit cannot spend more than its move.
    - Only one unit may stand on a tile. Buildings are the exception: they hold 6 units of one side.
    - Own and allied units can be passed through. After entering a tile next to an enemy unit, a unit may move at
      most one more tile. Starting next to an enemy does not limit a unit.
    - A unit that starts its move inside a building has only half its move (rounded up).
    - A unit leaves or enters only one building per move: buildings cannot be passed through, and a unit that
      starts inside a building cannot end its move in another building.
    - Land mines may lie on any free land tile. Your own mines (and those a scan revealed) are visible, enemy mines are
      hidden. A land unit that steps on a mine, even a visible one, stops there, takes damage and the mine is gone.
      Blown-up bridges cannot be entered, except by aircraft.
    - Light units (ability "cargo": infantry, jeeps, engineers, snipers, drones) that move onto a friendly truck are carried by
      it; they leave with half their move. A truck holds 6 units within its weight limit and shares damage with them.
      A transport ship (landing ship or craft) carries up to 6 land units of ANY weight, tanks and artillery too: a
      land unit steps from the shore onto the ship's water tile to board, and leaves onto a land tile with half its
      move. The ship has no weapons, is sailed like any ship and shares damage with its cargo.
    - Snipers fire one long shot (range 2-4) with high pierce and almost no blast: they kill infantry, engineers and other
      snipers but barely hurt armor. They are fragile and best kept behind the front line; like infantry they can capture buildings.
    - Only capture units (infantry, jeep infantry, engineers, snipers) may enter enemy or neutral buildings. They may do so
      even when enemy units are inside, but they must stop there.

    ## Actions
    - In the action phase every unit may do one action: attack or repair. Engineers instead may do one of: lay a mine
      on a free land tile next to them (they carry up to 2, one at the start), defuse a visible mine next to them
      (they take it along; at 2 carried it is lost), scan for enemy mines within 3 tiles (makes them visible), blow up
      an intact bridge within 1 tile or repair a destroyed one. Units with the ability "one-shot" (sea drones, FPV drones, loitering munition) have range 0 and do NOT
      attack in the action phase: they attack in the MOVEMENT phase by moving onto an enemy unit. The drone explodes there and
      is gone, the damage counts at once, and there is no counterattack. They cannot hit aircraft or units in buildings. The
      enemy's actions come first: a drone shot down this half does nothing. Units inside a building cannot attack, and engineers
      inside a building cannot do any of these (only repair in the building itself). Factories may also build units.
    - Attack range is counted in tiles, independent of terrain. Units with a minimum range of 2 cannot attack
      adjacent targets. A land unit standing higher than a ground target gets +1 range (attacks only; the engineer actions keep their fixed reach).
    - Each unit can only attack the target domains listed for it (land, air, water).
    - Damage = max(0, pierce damage - pierce armor - pierce protection)
             + max(0, blast damage - blast armor - blast protection).
      Protection comes from the defender's terrain (land and water units only, air units get none) plus 15 inside
      a factory or depot and 25 inside a headquarters. A unit at 0 health is destroyed.
    - A defender that survives counterattacks at once with the same formula, but only if the attacker is adjacent,
      has no ranged weapon, and the defender can hit the attacker's domain.
    - Enemy units inside their own buildings cannot be seen or attacked. Neutral buildings hide nothing. Units inside
      a building never attack and never counterattack; an intruder in your building is attacked from outside.
    - Players of the same nation are allies and cannot attack each other. Allies move at the same time: where they
      want more of a tile than it holds, the way with the lower movement cost wins; the others follow their way as far
      as they can. Units of different players that would only change places stay.

    ## Conquest
    - A capture unit that moves into an enemy or neutral building conquers it as soon as the moves are carried out.
      All enemy units inside join the conqueror. The enemy's actions come before the moves: only a unit destroyed
      by them never arrives.
    - So: move capture units into enemy buildings whenever they can reach one. To keep your buildings, destroy enemy
      capture units that could reach them before they move, or fill the buildings and the ways to them.

    ## Repair and building
    - A repair in a building costs 30% of the unit's production cost from your budget (a unit you cannot afford is not
      offered). An engineer's repair of an adjacent unit is free.
    - A damaged unit in an own or allied depot, factory or headquarters can repair to full health as its action
      (a repaired engineer also gets a land mine back if it has room). Ships only
      repair in buildings next to water (harbors, shipyards); planes and strike drones (Bayraktar, Orion) land and repair only at airports and air
      yards, helicopters and the small FPV and loitering drones in any building. Aircraft never set off mines. Engineers can fully repair an adjacent own or allied land or water unit.
    - Buildings by kind: factory (land units), air yard (aircraft), shipyard (ships), depot, harbor (a depot next to
      water) and airport (a depot for aircraft) and the headquarters. Factories, air yards and shipyards build units of
      your own nation with your budget. A new unit takes a free slot and can act from the next round on.

    """;

  /// <summary>How the notebook works and how to name units in the (human readable) reasoning.</summary>
  public const string Notebook = """
    ## Strategy notebook
    Each request shows your notebook under "Strategy". It is the only memory you keep from one request to the
    next. When a request asks for a "strategy" field, write the complete new notebook: your goal, the plan for the
    next rounds, which units have which task, threats, and what you learned about the enemy. It replaces the old
    text, so keep what still matters. Stay below 1500 characters.

    ## Naming in your reasoning
    A human may read your reasoning live. Call every unit by its proper name from the unit table, for example
    "Main Battle Tank T-64BV", "HIMARS" or "Bayraktar TB2" (with the position when several units share a name),
    and name buildings by their kind (factory, airport, harbor, headquarters). Never refer to a unit only by its
    id or by "unit 12". Ids belong in the JSON answer, not in the thinking.

    ## Answers
    Answer only with JSON that matches the schema of the request. Use only the ids listed in the request.
    """;

  /// <summary>Request of a round: strategy and priority.</summary>
  public const string StrategyTask = """
    ## Task
    A new round begins. Analyze the whole situation, then rewrite your strategy notebook and choose this round's
    priority and the focus tile your forces should work towards (usually an enemy headquarters or building).
    Be brief: the notebook is a plan, not an analysis, and the unit choices come in later requests.
    Answer with this JSON object and nothing else:
    {"strategy": "<notebook text>", "priority": "capture_buildings | attack_headquarters | destroy_units | defend_headquarters", "focusX": <integer>, "focusY": <integer>}
    """;

  /// <summary>Request of the movement phase.</summary>
  public const string MovementTask = """
    ## Task
    Movement phase: choose one movement option for each listed unit. Follow your strategy. Move capture units
    towards buildings you want to conquer, keep ranged and damaged units out of enemy reach, keep your headquarters
    guarded, and concentrate force instead of spreading it.
    How to decide quickly: "advised" is the staff recommendation; take it unless it puts a ranged or damaged unit
    within reach of enemy units. Do not count hex steps yourself: every move option says how far the nearest enemy
    is and how many enemy units could hit that tile right now. Several units may be offered the same tile; you do
    not have to avoid that. If two units pick the same tile, the first one listed gets it and the other stays put.
    Answer with this JSON object and nothing else, one entry for every listed unit:
    {"assignments": [{"unitId": <integer>, "optionId": "<option id>"}, ...]}
    """;

  /// <summary>Request of the action phase.</summary>
  public const string ActionTask = """
    ## Task
    Action phase: choose one action option for each listed unit. Prefer attacks that destroy units, especially
    enemy capture units inside your buildings, and attacks with high damage and little counterattack damage.
    Repair badly damaged units that stand on a depot or headquarters. The damage numbers in the options are exact;
    do not recompute them.
    Answer with this JSON object and nothing else, one entry for every listed unit:
    {"assignments": [{"unitId": <integer>, "optionId": "<option id>"}, ...]}
    """;

  /// <summary>Request of the building phase.</summary>
  public const string BuildTask = """
    ## Task
    End of your action turn: decide which units to build with the available budget (you may build nothing), and
    rewrite your strategy notebook with what happened this round. Keep enough capture units, answer enemy air
    units with anti-air, and save budget if that serves your plan. Build only what the list below offers.
    Answer with this JSON object and nothing else:
    {"strategy": "<notebook text>", "orders": [{"factoryId": <integer>, "typeId": "<type id>"}, ...]}
    """;

  /// <summary>
  /// The system prompt: the rules of the game, the terrain and the unit types. It does not change while a game is played.
  /// </summary>
  public static string System(IEnumerable<UnitType> catalog) =>
    Rules + DescribeTerrain() + "\n" + DescribeUnitTypes(catalog) + "\n" + Notebook;

  /// <summary>The terrain table: what a tile costs and how well it protects, per movement profile.</summary>
  public static string DescribeTerrain() {
    // The same profiles array drives the header, the separator and every row of both tables, so
    // the columns stay in enum order and line up.
    MoveProfile[] profiles = Enum.GetValues<MoveProfile>();
    StringBuilder text = new StringBuilder();
    text.AppendLine("## Terrain");
    text.AppendLine("Travel cost to enter a tile per movement profile; - means impassable. Protection applies to land and water units.");
    // The header has three fixed columns plus one per profile; the separator below adds one "---|"
    // per profile, so with four profiles every row has seven cells.
    text.AppendLine("| terrain | pierce protection | blast protection | " + string.Join(" | ", profiles) + " |");
    text.AppendLine("|---|---|---|" + string.Concat(profiles.Select(_ => "---|")));
    foreach (TerrainType terrain in Enum.GetValues<TerrainType>()) {
      // Terrain.Core.Rules is spelled out because inside this class the bare name Rules means the
      // constant rule text above, not the rules data.
      TerrainInfo info = Terrain.Core.Rules.Terrain[terrain];
      // The cost arrays are indexed by the terrain's integer value, so each array must hold one
      // entry per terrain in enum order; an impassable entry is int.MaxValue and Cost prints it as
      // "-".
      IEnumerable<string> costs = profiles.Select(p => Cost(Terrain.Core.Rules.TerrainCosts[p][(int)terrain]));
      // Only the fixed part goes through Invariant; the cost cells are already formatted with the
      // invariant culture by Cost.
      text.AppendLine(Invariant($"| {terrain} | {info.PierceProtection} | {info.BlastProtection} | ") + string.Join(" | ", costs) + " |");
    }
    text.AppendLine();
    // The exceptions named in this sentence are written by hand and do not come from the table
    // below, so they must be kept in line with the movement rules.
    text.AppendLine("Extra travel cost per elevation (none on Road and Bridge; DirtRoad adds at most 1):");
    Elevation[] elevations = Enum.GetValues<Elevation>();
    text.AppendLine("| profile | " + string.Join(" | ", elevations) + " |");
    text.AppendLine("|---|" + string.Concat(elevations.Select(_ => "---|")));
    // One row per profile; ElevationCosts[profile] must list one cost per elevation in enum order
    // to match the header cells.
    foreach (MoveProfile profile in profiles) {
      text.AppendLine($"| {profile} | " + string.Join(" | ", Terrain.Core.Rules.ElevationCosts[profile].Select(Cost)) + " |");
    }
    return text.ToString();
  }

  /// <summary>The unit table, one row per type.</summary>
  public static string DescribeUnitTypes(IEnumerable<UnitType> catalog) {
    StringBuilder text = new StringBuilder();
    text.AppendLine("## Unit types");
    // The ability words in this legend must match the words added below; "one-shot" is not in the
    // legend because the Rules text explains it.
    text.AppendLine("Range is min-max tiles. Damage and armor are pierce/blast. Abilities: ranged = never draws a counterattack, capture = can conquer buildings, repair = repairs adjacent units, mines = lays, defuses and scans for land mines and blows up or repairs bridges, carry = transports units, cargo = can ride in a truck.");
    text.AppendLine("| type id | nation | name | class | domain | profile | move | range | damage | armor | health | cost | targets | abilities |");
    text.AppendLine("|---|---|---|---|---|---|---|---|---|---|---|---|---|---|");
    // The fixed sort (nation, domain, cost, then ordinal id as the final tie-breaker) makes the
    // table identical for the same catalog whatever order it arrives in, so the system prompt
    // stays the same from game to game.
    foreach (UnitType type in catalog.OrderBy(t => t.Nation).ThenBy(t => t.Domain).ThenBy(t => t.Cost).ThenBy(t => t.Id, StringComparer.Ordinal)) {
      List<string> abilities = new List<string>();
      // A type may carry several abilities; they are joined with spaces in the last column, and a
      // type with none gets an empty cell.
      if (type.IsRangedWeapon) abilities.Add("ranged");
      if (type.CanCapture) abilities.Add("capture");
      if (type.CanRepairOthers) abilities.Add("repair");
      if (type.SelfDestructs) abilities.Add("one-shot");
      // Any mine capacity above zero earns "mines", which the legend also uses for scanning and
      // for bridge work.
      if (type.MineCapacity > 0) abilities.Add("mines");
      if (type.TransportCount > 0) abilities.Add("carry");
      if (type.CanBeTransported) abilities.Add("cargo");
      // When ToString lists several flags it separates them with ", ", which becomes "+", so Land
      // together with Air reads "Land+Air"; no target at all is printed as "none" instead of the
      // enum name.
      string targets = type.Targets == TargetDomains.None ? "none" : type.Targets.ToString().Replace(", ", "+", StringComparison.Ordinal);
      // Range is printed as min-max and damage and armor as pierce/blast, the forms the legend
      // above announces.
      text.AppendLine(Invariant($"| {type.Id} | {type.Nation} | {type.Name} | {type.Class} | {type.Domain} | {type.Profile} | {type.Move} | {type.MinRange}-{type.MaxRange} | {type.PierceDamage}/{type.BlastDamage} | {type.PierceArmor}/{type.BlastArmor} | {type.MaxHealth} | {type.Cost} | {targets} | {string.Join(" ", abilities)} |"));
    }
    return text.ToString();
  }

  /// <summary>
  /// int.MaxValue is the marker for an impassable entry in both the terrain and the elevation
  /// table; every other value is printed as a plain invariant number.
  /// </summary>
  private static string Cost(int value) => value == int.MaxValue ? "-" : value.ToString(CultureInfo.InvariantCulture);

  /// <summary>The strategy section of every request.</summary>
  public static string StrategySection(string strategy) => "## Strategy\n" + strategy.Trim() + "\n";

  /// <summary>The JSON schema of the round answer: the notebook and the priority with its focus tile.</summary>
  public static JsonObject StrategySchema() => new JsonObject {
    ["type"] = "object", ["additionalProperties"] = false,
    ["required"] = new JsonArray("strategy", "priority", "focusX", "focusY"),
    ["properties"] = new JsonObject {
      ["strategy"] = StrategyProperty(),
      ["priority"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("capture_buildings", "attack_headquarters", "destroy_units", "defend_headquarters") },
      ["focusX"] = new JsonObject { ["type"] = "integer", ["description"] = "x of the focus tile" },
      ["focusY"] = new JsonObject { ["type"] = "integer", ["description"] = "y of the focus tile" }
    }
  };

  /// <summary>
  /// Both the round schema and the build schema use this property, so the length limit given to the
  /// model is defined in one place and agrees with the notebook text.
  /// </summary>
  private static JsonObject StrategyProperty() => new JsonObject { ["type"] = "string", ["description"] = "The complete new strategy notebook, below 1500 characters." };

  /// <summary>The JSON schema of the unit requests: one option id per listed unit.</summary>
  public static JsonObject AssignmentSchema() => new JsonObject {
    ["type"] = "object", ["additionalProperties"] = false,
    ["required"] = new JsonArray("assignments"),
    ["properties"] = new JsonObject {
      ["assignments"] = new JsonObject {
        ["type"] = "array",
        ["items"] = new JsonObject {
          ["type"] = "object", ["additionalProperties"] = false,
          ["required"] = new JsonArray("unitId", "optionId"),
          ["properties"] = new JsonObject {
            ["unitId"] = new JsonObject { ["type"] = "integer" },
            ["optionId"] = new JsonObject { ["type"] = "string" }
          }
        }
      }
    }
  };

  /// <summary>The JSON schema of the building request: notebook and unit types to build.</summary>
  public static JsonObject BuildSchema() => new JsonObject {
    ["type"] = "object", ["additionalProperties"] = false,
    ["required"] = new JsonArray("strategy", "orders"),
    ["properties"] = new JsonObject {
      ["strategy"] = StrategyProperty(),
      ["orders"] = new JsonObject {
        ["type"] = "array",
        ["items"] = new JsonObject {
          ["type"] = "object", ["additionalProperties"] = false,
          ["required"] = new JsonArray("factoryId", "typeId"),
          ["properties"] = new JsonObject {
            ["factoryId"] = new JsonObject { ["type"] = "integer" },
            ["typeId"] = new JsonObject { ["type"] = "string" }
          }
        }
      }
    }
  };

  /// <summary>
  /// The static part of the map description, printed once per game: size, terrain overview by regions and the buildings. Coordinates are
  /// (x,y); the distance between hexes is counted in hex steps.
  /// </summary>
  public static string DescribeMap(GameEngine engine) {
    // The output is meant to be printed once per game, so it holds only facts that do not change:
    // size, regions, bridges and buildings without owners.
    GameMap map = engine.Map;
    StringBuilder text = new StringBuilder();
    text.AppendLine("## Map");
    text.AppendLine(Invariant($"{map.Name}, {map.Width} x {map.Height} tiles. Coordinates are (x,y); the distance between tiles is counted in hex steps."));
    text.AppendLine("Terrain overview in regions (dominant terrain and share of hills or mountains):");
    // The map is cut into a 6 by 6 grid of regions. The integer bounds ry*H/6 to (ry+1)*H/6 leave
    // no gaps or overlaps: with a height of 20 the bands cover rows 0-2, 3-5, 6-9, 10-12, 13-15
    // and 16-19.
    for (int ry = 0; ry < 6; ry++) {
      List<string> regions = new List<string>();
      for (int rx = 0; rx < 6; rx++) {
        List<Tile> tiles = new List<Tile>();
        for (int y = ry * map.Height / 6; y < (ry + 1) * map.Height / 6; y++)
          for (int x = rx * map.Width / 6; x < (rx + 1) * map.Width / 6; x++) tiles.Add(map.At(x, y));
        // GroupBy keeps groups in order of first appearance and OrderByDescending is stable, so on
        // a tie the terrain met first in the region wins.
        TerrainType dominant = tiles.GroupBy(t => t.Terrain).OrderByDescending(g => g.Count()).First().Key;
        // The percentage counts every tile at or above Hill and rounds down: 5 rough tiles out of
        // 12 give 500 / 12 = 41%. Math.Max only keeps the divisor at least 1.
        int rough = tiles.Count(t => t.Elevation >= Elevation.Hill) * 100 / Math.Max(1, tiles.Count);
        regions.Add(Invariant($"{dominant}/{rough}%"));
      }
      // The row label is the first y of the band, and "~" marks it as approximate because the
      // bands have different heights.
      text.AppendLine(Invariant($"  y~{ry * map.Height / 6}: ") + string.Join(" ", regions));
    }
    // Bridges are listed by their hex text so the model can name them in engineer actions and
    // bridge objectives.
    List<string> bridges = map.AllHexes().Where(h => map[h].Terrain == TerrainType.Bridge).Select(h => h.ToString()).ToList();
    if (bridges.Count > 0) text.AppendLine("Bridges: " + string.Join(" ", bridges));
    text.AppendLine("Buildings (owners change, see the situation):");
    // Owners are left out on purpose here, since they change; DescribeState lists them on every
    // request.
    foreach (BuildingState building in engine.Buildings) {
      Tile tile = map[building.Position];
      text.AppendLine(Invariant($"  #{building.Id} {Kind(building)} at {building.Position} on {tile.Terrain}/{tile.Elevation}, value {building.BudgetValue}"));
    }
    return text.ToString();
  }

  /// <summary>The dynamic part of every request: round, players, budgets, units and building owners of this player's point of view.</summary>
  public static string DescribeState(GameEngine engine) {
    // Every line is written from the point of view of the current player, so this must be called
    // while the player being prompted is the engine's current player.
    PlayerState me = engine.CurrentPlayer;
    StringBuilder text = new StringBuilder();
    text.AppendLine("## Situation");
    // Income comes from the engine, so the figure matches the budget the player will actually be
    // paid after the action phase.
    text.AppendLine(Invariant($"Round {engine.Round}, {engine.Phase} phase. You are player {me.Index} ({me.Name}, {me.Nation}). Budget {me.Budget}, income {engine.IncomeOf(me.Index)}."));
    // Eliminated players are skipped entirely, together with any of their units.
    foreach (PlayerState player in engine.Players.Where(p => !p.Eliminated)) {
      // The player's own index is checked first, so the player appears as "you" and not as "ally".
      string relation = player.Index == me.Index ? "you" : (engine.AreAllied(player.Index, me.Index) ? "ally" : "enemy");
      text.AppendLine(Invariant($"Player {player.Index} ({relation}, {player.Nation}), budget {player.Budget}:"));
      // Units that the engine reports as hidden from this player are left out, so the list shows
      // only what this player can see; a unit that is taking a building is marked.
      foreach (UnitState unit in engine.Units.Where(u => u.Owner == player.Index && !engine.IsHidden(u, me.Index)))
        text.AppendLine("  " + DescribeUnit(unit) + (engine.IsConquering(unit) ? " (conquering the building it stands in)" : ""));
    }
    text.AppendLine("Building owners:");
    foreach (BuildingState building in engine.Buildings) {
      // A building with no owner is neutral; for an allied owner the player's own index gives
      // "you" and any other index gives "ally"; every other owner is named as an enemy player with
      // its index.
      string owner = building.Owner is not int idx ? "neutral" : engine.AreAllied(idx, me.Index) ? (idx == me.Index ? "you" : "ally") : $"enemy player {idx}";
      text.AppendLine(Invariant($"  #{building.Id} {Kind(building)} at {building.Position}: {owner}"));
    }
    // Only the objectives of the player's own nation are shown; the other nation's tasks never
    // appear in the prompt.
    List<MapObjective> objectives = engine.ObjectivesOf(me.Nation).ToList();
    if (objectives.Count > 0) {
      text.AppendLine("Your nation's objectives (current step first):");
      foreach (MapObjective objective in objectives) {
        // A null current step means every step of the objective is solved, so only "done" is
        // printed.
        ObjectiveStep? current = engine.CurrentStep(objective);
        if (current == null) {
          text.AppendLine(Invariant($"  {objective.Key}: done"));
          continue;
        }
        // StepsDone counts the solved steps, so the current step sits at that index and the later
        // ones start one after it. With four steps and one done, the line reads "step 2/4",
        // followed by steps 3 and 4 after "later:".
        IEnumerable<string> later = objective.Steps.Skip(engine.StepsDone(objective) + 1).Select(DescribeStep);
        text.AppendLine(Invariant($"  {objective.Key}, step {engine.StepsDone(objective) + 1}/{objective.Steps.Count}: {DescribeStep(current)}")
          + (later.Any() ? "; later: " + string.Join("; ", later) : ""));
      }
    }
    return text.ToString();
  }

  /// <summary>One objective step: goal, the coordinates of its focus hex and its reward.</summary>
  public static string DescribeStep(ObjectiveStep step) {
    // The domain word carries its own trailing space, so "occupy (3,4) with a land unit" reads
    // right, and without a domain it becomes "with a unit".
    string domain = step.Domain is { } d ? d.ToString().ToLowerInvariant() + " " : "";
    // A goal that has no phrase of its own falls back to the enum name, so a new goal still shows
    // up in the prompt, if less clearly.
    string goal = step.Goal switch {
      ObjectiveGoal.Capture => $"capture the building at {step.Hex}",
      ObjectiveGoal.Occupy => $"occupy {step.Hex} with a {domain}unit",
      ObjectiveGoal.RepairBridge => $"repair the bridge at {step.Hex}",
      ObjectiveGoal.DestroyBridge => $"blow up the bridge at {step.Hex}",
      ObjectiveGoal.Secure => $"secure radius {step.Radius} around {step.Hex} ({domain}units)",
      ObjectiveGoal.ClearMines => $"clear enemy mines within radius {step.Radius} of {step.Hex}",
      _ => step.Goal.ToString()
    };
    // The reward is appended to every goal and formatted with the invariant culture, like the rest
    // of the prompt.
    return FormattableString.Invariant($"{goal}, reward {step.Reward}");
  }

  /// <summary>A more talkative name of a building kind.</summary>
  private static string Kind(BuildingState building) => building.Kind switch {
    BuildingKind.Factory => "land factory",
    BuildingKind.AirYard => "air yard (builds aircraft)",
    BuildingKind.Shipyard => "shipyard (builds ships)",
    BuildingKind.Harbor => "harbor depot (repairs ships)",
    BuildingKind.Airport => "airport depot",
    _ => building.Type.ToString()
  };

  /// <summary>One unit line: id, type, position and health.</summary>
  public static string DescribeUnit(UnitState unit) =>
    FormattableString.Invariant($"unit {unit.Id}: {unit.Type.Id} {unit.Type.Name} ({unit.Type.Class}) at {unit.Position}, health {unit.Health}/{unit.Type.MaxHealth}");

  /// <summary>
  /// The options of the units of this batch with an exposure hint added to move options: how far the nearest enemy is and how many
  /// enemy units could hit the destination tile right away.
  /// </summary>
  public static string DescribeOptions(GameEngine engine, IReadOnlyList<(UnitState Unit, IReadOnlyList<LlmOption> Options)> batch) {
    // Each unit of the batch gets one header line followed by one line per option, in the order in
    // which the batch and its options are given.
    StringBuilder text = new StringBuilder();
    // The visible enemy list is built once per batch and shared by every option; units that
    // AreAllied counts with the current player, and units hidden from that player, are left out.
    List<UnitState> enemies = engine.Units.Where(u => !engine.AreAllied(u.Owner, engine.CurrentPlayer.Index) && !engine.IsHidden(u, engine.CurrentPlayer.Index)).ToList();
    foreach ((UnitState unit, IReadOnlyList<LlmOption> options) in batch) {
      text.AppendLine(DescribeUnit(unit) + ":");
      // The note from Exposure is empty for options that are not moves, so only move lines carry
      // the bracketed risk hint.
      foreach (LlmOption option in options) text.AppendLine($"  {option.Id}: {option.Description}{Exposure(engine, enemies, unit, option)}");
    }
    return text.ToString();
  }

  /// <summary>The risk note of a move option: nearest enemy and the number of enemies that could hit the destination right away.</summary>
  private static string Exposure(GameEngine engine, List<UnitState> enemies, UnitState unit, LlmOption option) {
    // Only move commands get a note. With no visible enemy the note is left out, which also keeps
    // Min below from running on an empty list.
    if (option.Command is not MoveCommand move || enemies.Count == 0) return "";
    // Distance is taken from each enemy's current position to the destination in hex steps, the
    // same count the model is told to use.
    int nearest = enemies.Min(e => e.Position.DistanceTo(move.Destination));
    // The mover's domain is turned into the target flag an enemy must have to hit it; anything
    // that is neither air nor water counts as land.
    TargetDomains domain = unit.Type.Domain switch { Domain.Air => TargetDomains.Air, Domain.Water => TargetDomains.Water, _ => TargetDomains.Land };
    // An enemy counts if it can attack and its targets include that flag. A one-shot drone counts
    // when the destination lies within its move in hex steps; any other unit counts when the
    // distance lies within its min-max range, so a 2-4 range unit counts at 3 tiles but not at 1.
    // Enemy positions are taken as they stand now, and terrain, elevation and movement of other
    // units are not added.
    int threats = enemies.Count(e => e.Type.CanAttack && (e.Type.Targets & domain) != 0
      && (e.Type.SelfDestructs ? e.Position.DistanceTo(move.Destination) <= e.Type.Move
        : e.Position.DistanceTo(move.Destination) >= e.Type.MinRange && e.Position.DistanceTo(move.Destination) <= e.Type.MaxRange));
    // Example note: " [nearest enemy 2 tiles, 1 enemy units can hit this tile now]", appended
    // straight after the option description.
    return Invariant($" [nearest enemy {nearest} tiles, {threats} enemy units can hit this tile now]");
  }

  /// <summary>
  /// Formats every interpolated number with the invariant culture, so the prompt does not change
  /// with the machine's locale.
  /// </summary>
  private static string Invariant(FormattableString value) => value.ToString(CultureInfo.InvariantCulture);
}
