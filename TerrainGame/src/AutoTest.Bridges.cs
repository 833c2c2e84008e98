/*
 * Drives the game for automated checks: ending turns and waiting for player input, picking random
 * target hexes, and touring bridge maps to photograph water crossings. PressEndTurn and
 * SurveyBridges drive the UI by emitting button signals and then waiting frames or conditions.
 * SurveyBridges starts each map through the lobby with two computer players and captures the first
 * hex of every water kind. It then returns to the lobby, so the next map starts from a known
 * screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Terrain.Core;
using Terrain.Data;

namespace Terrain.Game;

public partial class AutoTest : Node
{
    /// <summary>
    /// Presses the end-turn button and waits until a player's hand is wanted again.
    /// </summary>
    private async Task PressEndTurn()
    {
        Press(Game.EndTurnButton);
        // Two frames pass before the wait begins, so the press has time to take effect.
        await Frames(2);
        await WaitForHumanInput(240f);
    }

    /// <summary>Picks a random hex to send a unit to: an enemy infantry unit, else a free land hex.</summary>
    private HexCoord RandomTarget(Random rng, GameEngine shared, UnitState excluded, BuildingState headquarters)
    {
        // The unit itself is excluded so it is never sent to its own hex.
        var infantry = shared.Units.Where(u => u.Owner == 0 && u.Type.Class == UnitClass.Infantry &&
                                                      u.Id != excluded.Id).ToList();
        if (infantry.Count > 0)
        {
            return infantry[rng.Next(infantry.Count)].Position;
        }

        var open = shared.Map.AllHexes().Where(h => shared.Map.Contains(h) && h != headquarters.Position &&
                                                    !shared.UnitsAt(h).Any() && shared.BuildingAt(h) is null &&
                                                    !Rules.IsWater(shared.Map[h].Terrain) &&
                                                    shared.MineAt(h) is null).ToList();
        // At least one hex must pass the filter, because indexing an empty list throws.
        return open[rng.Next(open.Count)];
    }

    // ---- shots ----

    /// <summary>
    /// Tours the water of each bridge map, with two computer players, and takes one picture
    /// for each kind of water hex found there: junction, straight, bend or stub.
    /// Then goes back to the lobby for the next map.
    /// </summary>
    private async Task SurveyBridges()
    {
        GameScreen.AnimationSpeed = 40f;
        GameScreen.ShowObjectivesIntro = false;
        await Frames(3);

        string[] maps = { "ferry_crossing", "river_crossing", "delta", "reservoir", "island_chain", "twin_valleys" };
        int shots = 0;
        foreach (string id in maps)
        {
            // Ids missing from the library are skipped without a picture.
            GameMap map = MapLibrary.All.FirstOrDefault(m => m.Id == id);
            if (map is null)
            {
                continue;
            }
            LobbyScreen lobby = _main.Lobby;
            lobby.SelectMap(id);
            lobby.SetController(0, ControllerType.SimpleAi);
            lobby.SetController(1, ControllerType.SimpleAi);
            await Frames(3);
            lobby.StartButton.EmitSignal(BaseButton.SignalName.Pressed);
            // A nonzero AI count is taken as the sign that the new game is running.
            await WaitUntil(() => _main.Game is not null && _main.Game.Ais.Count > 0, timeoutSeconds: 90f,
                            what: "the game start");
            await Frames(40);
            GameScreen game = Game;
            await Frames(5);

            // One picture per kind of water hex.
            var seen = new HashSet<string>();
            foreach (HexCoord hex in map.AllHexes().Where(h => Rules.IsWater(map[h].Terrain)))
            {
                List<int> around = Enumerable.Range(0, 6).Where(d => Water(map, hex.Neighbor(d))).ToList();
                // The checks run in order: three or more water neighbours make a junction.
                // Otherwise two neighbours in directions 1 and 4 (difference 3, opposite sides)
                // make a straight, 0 and 2 make a bend, and fewer than two make a stub.
                string label = around.Count >= 3 ? "junction" :
                               around.Count == 2 ? (around[1] - around[0] == 3 ? "straight" : "bend") : "stub";
                // Add returns false for a repeated label, so only the first hex of each kind is
                // captured; seen resets per map.
                if (!seen.Add(label))
                {
                    continue;
                }
                Game.FocusForTest(hex, distance: 9f, pitchDegrees: -50f);
                await Frames(10);
                await Shot($"bridge_{id}_{label}_{hex.Col}_{hex.Row}");
                shots++;
            }
            game.LobbyButton.EmitSignal(BaseButton.SignalName.Pressed);
            await WaitUntil(() => _main.Lobby is not null && _main.Lobby.Visible, timeoutSeconds: 30f,
                            what: "the lobby");
            await Frames(3);
        }
        // Fails only if no map gave any picture.
        Check(shots > 0, $"Bridges: {shots} pictures taken");
    }

    /// <summary>Whether the hex lies on the map and is water; hexes off the map count as dry.</summary>
    private static bool Water(GameMap map, HexCoord hex) => map.Contains(hex) && Rules.IsWater(map[hex].Terrain);
}
