/*
 * Converts a GameMap to and from a JSON document and declares the records for planned and resolved
 * moves. ToJson packs each tile row into a string of two characters per tile and copies the entity
 * lists into a private record. FromJson reverses this, rejecting any unknown code, then rebuilds
 * the map.
 */
using System.Collections.Generic;
using System.Linq;
namespace Terrain.Core;
public static class MapSerializer{
 // Compact text format: rows of two characters per tile (terrain code + elevation code).
 const string TerrainCodes="RDMVSTBFKCWO"; const string ElevationCodes="h.HGX";
 public static string ToJson(GameMap map){
  var rows=new string[map.Height];
  for(int y=0;y<map.Height;y++){ var buf=new char[map.Width*2];
   // Elevation is shifted up by one, so an elevation of -1 uses index 0 of ElevationCodes;
   // FromJson subtracts the one back.
   for(int x=0;x<map.Width;x++){ var t=map.At(x,y); buf[x*2]=TerrainCodes[(int)t.Terrain]; buf[x*2+1]=ElevationCodes[(int)t.Elevation+1]; }
   rows[y]=new string(buf);
  }
  var dto=new MapDto(map.Id,map.Name,map.Width,map.Height,rows,map.Players.ToList(),map.Buildings.ToList(),map.Units.ToList(),map.Mines.ToList(),map.Objectives.ToList(),map.DestroyedBridges.ToList());
  return System.Text.Json.JsonSerializer.Serialize(dto);
 }
 public static GameMap FromJson(string json){
  // A document that deserializes to null throws instead of producing an empty map.
  var dto=System.Text.Json.JsonSerializer.Deserialize<MapDto>(json)??throw new System.IO.InvalidDataException("Empty map document.");
  var tiles=new Tile[dto.Width*dto.Height];
  for(int y=0;y<dto.Height;y++) for(int x=0;x<dto.Width;x++){
   int t=TerrainCodes.IndexOf(dto.Rows[y][x*2]); int e=ElevationCodes.IndexOf(dto.Rows[y][x*2+1]);
   if(t<0||e<0) throw new System.IO.InvalidDataException($"Invalid tile code at {x},{y} in map {dto.Id}.");
   // Tiles are stored row-major, so x=2, y=1 on a width-5 map lands at index 7.
   tiles[y*dto.Width+x]=new Tile((TerrainType)t,(Elevation)(e-1));
  }
  return new GameMap(dto.Id,dto.Name,dto.Width,dto.Height,tiles,dto.Players,dto.Buildings,dto.Units,dto.Mines,dto.Objectives,dto.DestroyedBridges);
 }
 /// <summary>
 /// The last three lists default to null, so documents without them still load, and those nulls
 /// pass unchanged to GameMap.
 /// </summary>
 private sealed record MapDto(string Id,string Name,int Width,int Height,string[] Rows,List<MapPlayerSlot> Players,List<MapBuilding> Buildings,List<MapUnit> Units,List<MapMine> Mines=null,List<MapObjective> Objectives=null,List<MapMine> DestroyedBridges=null);
}
public sealed record MoveIntent(PlannedActivity Activity,IReadOnlyList<HexCoord> Path,int Cost,int? Boards=null,int? Strikes=null);
public sealed record ResolvedMove(PlannedActivity Activity,IReadOnlyList<HexCoord> Path,string Error=null,string Note=null,int? Strikes=null);
public sealed record MovementResolution(IReadOnlyList<ResolvedMove> Moves,string Failure=null);
