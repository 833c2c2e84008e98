/*
 * Keeps the game's persistent data in a single SQLite connection that stays open from construction
 * to Dispose. The constructor creates or upgrades the schema and then rewrites the built-in unit
 * types and maps, so every later load sees the current catalog. All statements go through Command
 * and Execute, which bind named parameters. One-time migrations (EnsureHumans,
 * MigrateLegacyLlmSettings) are guarded by flags in the settings table. Slots in player_configs
 * refer to humans and LLM profiles by id, and deleting either hands the affected slots to computer
 * control.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Terrain.Core;

namespace Terrain.Data;

/// <summary>The persistent store (SQLite): unit types, maps, config and results.</summary>
public sealed class GameDatabase : IDisposable
{
    /// <summary>
    /// Opened in the constructor and shared by every method; it is only closed by Dispose.
    /// </summary>
    private readonly SqliteConnection _connection;

    public GameDatabase(string path)
    {
        // With pooling off, disposing the connection really closes the database file instead of
        // returning it to a pool.
        _connection = new SqliteConnection($"Data Source={path};Pooling=False");
        _connection.Open();
        // The schema has to be created and upgraded before Seed runs, because Seed's positional
        // inserts expect the current column layout.
        CreateSchema();
        Seed();
    }

    public void Dispose() => _connection.Dispose();

    /// <summary>
    /// Builds a command with named parameters. A C# null becomes DBNull.Value so it is stored as
    /// SQL NULL. The caller owns and disposes the returned command.
    /// </summary>
    private SqliteCommand Command(string sql, params (string Name, object? Value)[] parameters)
    {
        var command = _connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    /// <summary>
    /// Runs a statement whose result is not needed and disposes its command straight away.
    /// </summary>
    private void Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(sql, parameters);
        command.ExecuteNonQuery();
    }

    private void CreateSchema()
    {
        // The IF NOT EXISTS clauses make this a no-op on an existing store. Older stores are then
        // brought up to date by the column checks below.
        Execute("""
            CREATE TABLE IF NOT EXISTS unit_types (
                id TEXT PRIMARY KEY, name TEXT NOT NULL, nation TEXT NOT NULL,
                class TEXT NOT NULL, domain TEXT NOT NULL, profile TEXT NOT NULL,
                max_health INTEGER NOT NULL, pierce_damage INTEGER NOT NULL, blast_damage INTEGER NOT NULL,
                min_range INTEGER NOT NULL, max_range INTEGER NOT NULL,
                pierce_armor INTEGER NOT NULL, blast_armor INTEGER NOT NULL,
                weight INTEGER NOT NULL, move INTEGER NOT NULL, cost INTEGER NOT NULL, targets INTEGER NOT NULL,
                is_ranged INTEGER NOT NULL, transport_count INTEGER NOT NULL, transport_weight INTEGER NOT NULL,
                move_sound TEXT NOT NULL, source TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS maps (id TEXT PRIMARY KEY, sort_order INTEGER NOT NULL, document TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS player_configs (
                map_id TEXT NOT NULL, slot INTEGER NOT NULL, name TEXT NOT NULL, color TEXT NOT NULL, controller TEXT NOT NULL,
                PRIMARY KEY (map_id, slot));
            CREATE TABLE IF NOT EXISTS results (
                id INTEGER PRIMARY KEY AUTOINCREMENT, played_at TEXT NOT NULL, map_id TEXT NOT NULL,
                winner TEXT NOT NULL, rounds INTEGER NOT NULL, players TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS llm_configs (
                id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, provider TEXT NOT NULL, url TEXT NOT NULL, model TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS humans (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS saved_game (
                id INTEGER PRIMARY KEY CHECK (id = 1), game_id TEXT NOT NULL, map_id TEXT NOT NULL, round INTEGER NOT NULL,
                saved_at TEXT NOT NULL, snapshot TEXT NOT NULL, players TEXT NOT NULL);
            """);
        // Each upgrade step runs only when the column is missing (or, for name_de, still present),
        // so reopening an up-to-date store changes nothing.
        if (!HasColumn("player_configs", "llm_config_id"))
            Execute("ALTER TABLE player_configs ADD COLUMN llm_config_id INTEGER");
        if (!HasColumn("player_configs", "human_id"))
            Execute("ALTER TABLE player_configs ADD COLUMN human_id INTEGER");
        if (!HasColumn("saved_game", "interruption"))
            Execute("ALTER TABLE saved_game ADD COLUMN interruption TEXT");
        // Dropping name_de keeps unit_types at exactly 22 columns, which is what Seed's positional
        // INSERT and LoadUnitTypes' ordinal reads rely on.
        if (HasColumn("unit_types", "name_de"))
            Execute("ALTER TABLE unit_types DROP COLUMN name_de");
        if (!HasColumn("llm_configs", "move_reasoning"))
            Execute("ALTER TABLE llm_configs ADD COLUMN move_reasoning TEXT");
        if (!HasColumn("llm_configs", "parallel"))
            Execute("ALTER TABLE llm_configs ADD COLUMN parallel INTEGER");
        // SQLite only accepts a NOT NULL added column when it has a default, so existing rows get
        // an empty string here.
        if (!HasColumn("llm_configs", "reasoning"))
            Execute("ALTER TABLE llm_configs ADD COLUMN reasoning TEXT NOT NULL DEFAULT ''");
        if (!HasColumn("llm_configs", "strategy"))
            Execute("ALTER TABLE llm_configs ADD COLUMN strategy TEXT NOT NULL DEFAULT ''");
    }

    private bool HasColumn(string table, string column)
    {
        using var command = Command($"SELECT COUNT(*) FROM pragma_table_info('{table}') WHERE name=$c", ("$c", column));
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>(Re)writes the built-in unit types and maps in code order.</summary>
    private void Seed()
    {
        // All catalog and map rewrites commit together.
        using var transaction = _connection.BeginTransaction();
        foreach (var type in UnitCatalog.All)
        {
            // The INSERT has no column list, so the values must follow the table's column order.
            // Enums are stored by name, Targets as its integer value and IsRangedWeapon as 1 or 0.
            Execute("""
                INSERT OR REPLACE INTO unit_types VALUES ($id,$name,$nation,$class,$domain,$profile,$hp,$pd,$bd,$minr,$maxr,
                $pa,$ba,$weight,$move,$cost,$targets,$ranged,$tc,$tw,$sound,$source)
                """,
                ("$id", type.Id), ("$name", type.Name), ("$nation", type.Nation.ToString()), ("$class", type.Class.ToString()),
                ("$domain", type.Domain.ToString()), ("$profile", type.Profile.ToString()), ("$hp", type.MaxHealth),
                ("$pd", type.PierceDamage), ("$bd", type.BlastDamage), ("$minr", type.MinRange), ("$maxr", type.MaxRange),
                ("$pa", type.PierceArmor), ("$ba", type.BlastArmor), ("$weight", type.Weight), ("$move", type.Move),
                ("$cost", type.Cost), ("$targets", (int)type.Targets), ("$ranged", type.IsRangedWeapon ? 1 : 0),
                ("$tc", type.TransportCount), ("$tw", type.TransportWeight), ("$sound", type.MoveSound), ("$source", type.Source));
        }
        // Builds one parameter per catalog entry. With three types the statement becomes DELETE
        // ... WHERE id NOT IN ($k0,$k1,$k2), which removes stored types that are no longer in the
        // catalog.
        var keys = UnitCatalog.All.Select((t, i) => ($"$k{i}", (object?)t.Id)).ToArray();
        Execute($"DELETE FROM unit_types WHERE id NOT IN ({string.Join(",", keys.Select(p => p.Item1))})", keys);

        // Built-in maps get sort_order 0, 1, 2 ... in code order, so LoadMaps returns them in that
        // order. This stays below CustomMapOrder as long as there are fewer than 1000 built-ins.
        var order = 0;
        foreach (var map in MapLibrary.All)
            Execute("INSERT OR REPLACE INTO maps VALUES ($id,$order,$doc)", ("$id", map.Id), ("$order", order++), ("$doc", MapSerializer.ToJson(map)));

        transaction.Commit();
    }

    /// <summary>
    /// Reads columns by position, matching the CREATE TABLE order. Enum.Parse throws if a stored
    /// name no longer matches an enum member.
    /// </summary>
    public List<UnitType> LoadUnitTypes()
    {
        var result = new List<UnitType>();
        using var command = Command("SELECT * FROM unit_types");
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new UnitType
            {
                Id = reader.GetString(0), Name = reader.GetString(1),
                Nation = Enum.Parse<Nation>(reader.GetString(2)),
                Class = Enum.Parse<UnitClass>(reader.GetString(3)), Domain = Enum.Parse<Domain>(reader.GetString(4)),
                Profile = Enum.Parse<MoveProfile>(reader.GetString(5)), MaxHealth = reader.GetInt32(6),
                PierceDamage = reader.GetInt32(7), BlastDamage = reader.GetInt32(8),
                MinRange = reader.GetInt32(9), MaxRange = reader.GetInt32(10),
                PierceArmor = reader.GetInt32(11), BlastArmor = reader.GetInt32(12),
                Weight = reader.GetInt32(13), Move = reader.GetInt32(14), Cost = reader.GetInt32(15),
                Targets = (TargetDomains)reader.GetInt32(16), IsRangedWeapon = reader.GetInt32(17) != 0,
                TransportCount = reader.GetInt32(18), TransportWeight = reader.GetInt32(19),
                MoveSound = reader.GetString(20), Source = reader.GetString(21),
            });
        }
        return result;
    }

    /// <summary>
    /// Built-in maps come first in code order, followed by custom maps. All custom maps share
    /// sort_order 1000, so the query sets no order among them.
    /// </summary>
    public List<GameMap> LoadMaps()
    {
        var result = new List<GameMap>();
        using var command = Command("SELECT document FROM maps ORDER BY sort_order");
        using var reader = command.ExecuteReader();
        while (reader.Read())
            result.Add(MapSerializer.FromJson(reader.GetString(0)));
        return result;
    }

    /// <summary>Custom maps are stored after the built-in rows; their ids cannot collide with built-ins.</summary>
    private const int CustomMapOrder = 1000;

    /// <summary>
    /// Refuses built-in ids, because Seed would overwrite such a row on the next start and
    /// IsCustomMap would stop treating it as custom. Saving an existing custom id replaces that
    /// map.
    /// </summary>
    public void SaveCustomMap(GameMap map)
    {
        if (MapLibrary.All.Any(m => m.Id == map.Id))
            throw new InvalidOperationException($"'{map.Id}' is a built-in map; choose another id.");
        Execute("INSERT OR REPLACE INTO maps VALUES ($id,$order,$doc)", ("$id", map.Id), ("$order", CustomMapOrder), ("$doc", MapSerializer.ToJson(map)));
    }

    /// <summary>
    /// A map is custom exactly when its sort_order is at or above CustomMapOrder.
    /// </summary>
    public bool IsCustomMap(string id)
    {
        using var command = Command("SELECT COUNT(*) FROM maps WHERE id=$id AND sort_order >= $o", ("$id", id), ("$o", CustomMapOrder));
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// The sort_order filter means built-in maps are never deleted here. The method returns false
    /// when no custom map has that id.
    /// </summary>
    public bool DeleteCustomMap(string id)
    {
        using var command = Command("DELETE FROM maps WHERE id=$id AND sort_order >= $o", ("$id", id), ("$o", CustomMapOrder));
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>The stored configuration of one map slot, or null when none was saved yet.</summary>
    public StoredPlayerConfig? LoadPlayerConfig(string mapId, int slot)
    {
        // The slot configuration's id columns are nullable. A NULL id is returned as a null
        // reference.
        using var command = Command("SELECT name, color, controller, llm_config_id, human_id FROM player_configs WHERE map_id=$m AND slot=$s",
            ("$m", mapId), ("$s", slot));
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        return new StoredPlayerConfig(
            reader.GetString(0), reader.GetString(1), Enum.Parse<ControllerType>(reader.GetString(2)),
            reader.IsDBNull(3) ? null : reader.GetInt64(3),
            reader.IsDBNull(4) ? null : reader.GetInt64(4));
    }

    /// <summary>
    /// The primary key (map_id, slot) makes this an upsert: a second save for the same slot
    /// replaces the row, including clearing either id when it is null.
    /// </summary>
    public void SavePlayerConfig(string mapId, int slot, StoredPlayerConfig config) =>
        Execute("INSERT OR REPLACE INTO player_configs (map_id, slot, name, color, controller, llm_config_id, human_id) VALUES ($m,$s,$n,$c,$t,$l,$h)",
            ("$m", mapId), ("$s", slot), ("$n", config.Name), ("$c", config.Color), ("$t", config.Controller.ToString()),
            ("$l", config.LlmConfigId), ("$h", config.HumanId));

    /// <summary>
    /// Returns humans in id order, which is the order they were inserted.
    /// </summary>
    public List<StoredHuman> LoadHumans()
    {
        var result = new List<StoredHuman>();
        using var command = Command("SELECT id, name FROM humans ORDER BY id");
        using var reader = command.ExecuteReader();
        while (reader.Read())
            result.Add(new StoredHuman(reader.GetInt64(0), reader.GetString(1)));
        return result;
    }

    /// <summary>Inserts (id 0) or updates a human; returns its id.</summary>
    public long SaveHuman(StoredHuman human)
    {
        // An update for an id with no row changes nothing and still returns that id.
        if (human.Id != 0)
        {
            Execute("UPDATE humans SET name=$n WHERE id=$i", ("$n", human.Name), ("$i", human.Id));
            return human.Id;
        }
        // RETURNING gives the id that AUTOINCREMENT assigned in the same statement.
        using var command = Command("INSERT INTO humans (name) VALUES ($n) RETURNING id", ("$n", human.Name));
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>Removes a human and hands any slot configuration still pointing at it to computer control.</summary>
    public void DeleteHuman(long id)
    {
        // The schema has no foreign keys, so slots are unbound here first; otherwise they would
        // keep pointing at a removed id.
        Execute("UPDATE player_configs SET controller=$t, human_id=NULL WHERE human_id=$i", ("$t", ControllerType.SimpleAi.ToString()), ("$i", id));
        Execute("DELETE FROM humans WHERE id=$i", ("$i", id));
    }

    /// <summary>
    /// One-time migration: stored human players become the seed of the human list, and human
    /// slots bind to the matching human (by name).
    /// </summary>
    public void EnsureHumans(string defaultName)
    {
        // The flag is written before any work. If a later step throws, the migration is not
        // retried on the next start.
        if (GetSetting("humans_migrated") is not null) return;
        SetSetting("humans_migrated", "1");
        // An existing human list is left alone. The flag is still set, so this check is never
        // repeated.
        if (LoadHumans().Count > 0) return;
        var names = new List<string>();
        using (var command = Command("SELECT DISTINCT name FROM player_configs WHERE controller=$t ORDER BY name",
                   ("$t", ControllerType.Human.ToString())))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                names.Add(reader.GetString(0));
        // When no human slot exists, the list is seeded with a single human named defaultName.
        if (names.Count == 0) names.Add(defaultName);
        // Example: human slots named "Red" on two maps and "Blue" on one give two humans, and
        // all three slots get their human_id.
        foreach (var name in names)
        {
            var id = SaveHuman(new StoredHuman(0, name));
            Execute("UPDATE player_configs SET human_id=$i WHERE controller=$t AND name=$n",
                ("$i", id), ("$t", ControllerType.Human.ToString()), ("$n", name));
        }
    }

    /// <summary>The unfinished game of the single save slot, or null.</summary>
    public SavedGame? LoadSavedGame()
    {
        // The CHECK (id = 1) constraint allows at most this one row.
        using var command = Command("SELECT game_id, map_id, round, saved_at, snapshot, players, interruption FROM saved_game WHERE id=1");
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        // saved_at was written in round-trip format, so RoundtripKind restores the UTC kind. A
        // players JSON of null yields an empty list, and interruption may be NULL.
        return new SavedGame(
            reader.GetString(0), reader.GetString(1), reader.GetInt32(2),
            DateTime.Parse(reader.GetString(3), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            reader.GetString(4), JsonSerializer.Deserialize<List<StoredPlayerConfig>>(reader.GetString(5)) ?? [],
            reader.IsDBNull(6) ? null : reader.GetString(6));
    }

    /// <summary>
    /// The fixed id 1 makes INSERT OR REPLACE overwrite any earlier save instead of adding a row.
    /// </summary>
    public void SaveGame(SavedGame game) =>
        Execute("INSERT OR REPLACE INTO saved_game (id, game_id, map_id, round, saved_at, snapshot, players, interruption) VALUES (1,$g,$m,$r,$t,$s,$p,$i)",
            ("$g", game.GameId), ("$m", game.MapId), ("$r", game.Round),
            ("$t", game.SavedAtUtc.ToString("O", CultureInfo.InvariantCulture)), ("$s", game.Snapshot),
            ("$p", JsonSerializer.Serialize(game.Players)), ("$i", game.Interruption));

    /// <summary>
    /// Clears the single save slot; a later LoadSavedGame then returns null.
    /// </summary>
    public void DeleteSavedGame() => Execute("DELETE FROM saved_game");

    public List<StoredLlmConfig> LoadLlmConfigs()
    {
        var result = new List<StoredLlmConfig>();
        // Columns added by the upgrade steps are read by name position in this SELECT.
        // move_reasoning and parallel can be NULL in older rows, and a stored 0 or 1 becomes false
        // or true.
        using var command = Command("SELECT id, name, provider, url, model, reasoning, strategy, move_reasoning, parallel FROM llm_configs ORDER BY id");
        using var reader = command.ExecuteReader();
        while (reader.Read())
            result.Add(new StoredLlmConfig(reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.IsDBNull(7) ? null : reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetInt64(8) != 0));
        return result;
    }

    /// <summary>Inserts (id 0) or updates an LLM profile; returns its id.</summary>
    public long SaveLlmConfig(StoredLlmConfig config)
    {
        // $i sits at index 6. Parallel maps to 1, 0 or NULL, so an unset value stays
        // distinguishable from false.
        var parameters = new (string Name, object? Value)[]
        {
            ("$n", config.Name), ("$p", config.Provider), ("$u", config.Url), ("$m", config.Model),
            ("$r", config.Reasoning), ("$s", config.Strategy), ("$i", config.Id),
            ("$mr", config.MoveReasoning), ("$pa", config.Parallel is { } p ? p ? 1 : 0 : null),
        };
        if (config.Id != 0)
        {
            Execute("UPDATE llm_configs SET name=$n, provider=$p, url=$u, model=$m, reasoning=$r, strategy=$s, move_reasoning=$mr, parallel=$pa WHERE id=$i", parameters);
            return config.Id;
        }
        using var command = Command("INSERT INTO llm_configs (name, provider, url, model, reasoning, strategy, move_reasoning, parallel) VALUES ($n,$p,$u,$m,$r,$s,$mr,$pa) RETURNING id",
            [.. parameters[..6], .. parameters[7..]]);
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>Removes a profile and hands slots using it to computer control.</summary>
    public void DeleteLlmConfig(long id)
    {
        // Unbinds slots first, for the same reason as DeleteHuman.
        Execute("UPDATE player_configs SET controller=$t, llm_config_id=NULL WHERE llm_config_id=$i",
            ("$t", ControllerType.SimpleAi.ToString()), ("$i", id));
        Execute("DELETE FROM llm_configs WHERE id=$i", ("$i", id));
    }

    /// <summary>
    /// One-time migration of the old flat llm_url/llm_model settings into a default profile;
    /// returns its id, or null when nothing was migrated.
    /// </summary>
    public long? MigrateLegacyLlmSettings(string defaultUrl)
    {
        // Same once-only guard as EnsureHumans: the flag is written first, and an existing profile
        // list stops the migration.
        if (GetSetting("llm_configs_migrated") is not null) return null;
        SetSetting("llm_configs_migrated", "1");
        if (LoadLlmConfigs().Count > 0) return null;
        // The old flat llm_url and llm_model settings fill the new profile. When they are absent,
        // defaultUrl and an empty model are used.
        var id = SaveLlmConfig(new StoredLlmConfig(0, "LM Studio", "lmstudio",
            GetSetting("llm_url") ?? defaultUrl, GetSetting("llm_model") ?? "", "", "", null, null));
        // Only LLM slots that have no profile yet are bound to the new one. Slots that
        // already have a profile keep it.
        Execute("UPDATE player_configs SET llm_config_id=$i WHERE controller=$t AND llm_config_id IS NULL",
            ("$i", id), ("$t", ControllerType.LlmAi.ToString()));
        return id;
    }

    /// <summary>
    /// played_at is the current UTC time in round-trip format, which LoadResults parses back.
    /// </summary>
    public void SaveResult(string mapId, Nation winner, int rounds, string players) =>
        Execute("INSERT INTO results (played_at, map_id, winner, rounds, players) VALUES ($p,$m,$w,$r,$l)",
            ("$p", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)), ("$m", mapId),
            ("$w", winner.ToString()), ("$r", rounds), ("$l", players));

    public void DeleteResults() => Execute("DELETE FROM results");

    public List<GameResult> LoadResults(int limit = 20)
    {
        var result = new List<GameResult>();
        // Returns the newest results first, since ids only grow. In SQLite a negative limit means
        // no upper bound.
        using var command = Command("SELECT id, played_at, map_id, winner, rounds, players FROM results ORDER BY id DESC LIMIT $l", ("$l", limit));
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new GameResult(
                reader.GetInt64(0), DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                reader.GetString(2), Enum.Parse<Nation>(reader.GetString(3)), reader.GetInt32(4), reader.GetString(5)));
        }
        return result;
    }

    public string? GetSetting(string key)
    {
        using var command = Command("SELECT value FROM settings WHERE key=$k", ("$k", key));
        // ExecuteScalar gives null when the key is missing, so the method returns null for an
        // unknown key.
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// The primary key on key makes this an upsert that replaces any earlier value.
    /// </summary>
    public void SetSetting(string key, string value) =>
        Execute("INSERT OR REPLACE INTO settings VALUES ($k,$v)", ("$k", key), ("$v", value));
}
