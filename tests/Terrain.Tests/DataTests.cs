/*
 * The persistent store through the real GameDatabase and SecretStore, each test on a fresh
 * database file in its own temporary folder; keys are protected with the platform's protector.
 */
using Microsoft.Data.Sqlite;
using Terrain.Core;
using Terrain.Data;
using Xunit;

namespace Terrain.Tests;

public sealed class DataTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder and database
    /// file.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("terrain-data-").FullName;
    readonly string _path;
    readonly GameDatabase _db;

    public DataTests()
    {
        _path = Path.Combine(_folder, "terrain.db");
        _db = new GameDatabase(_path);
    }

    public void Dispose()
    {
        // The database is disposed first so the file is closed before its folder is deleted.
        _db.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    StoredPlayerConfig? Slot(string map, int slot) => _db.LoadPlayerConfig(map, slot);

    [Fact]
    public void FreshStoreSeedsUnitTypesAndMapsAndReopens()
    {
        // A new store is seeded with the whole unit catalog and every library map; map JSON is
        // compared in order, unit types sorted by Id.
        Assert.Equal(UnitCatalog.All.OrderBy(t => t.Id), _db.LoadUnitTypes().OrderBy(t => t.Id));
        Assert.Equal(MapLibrary.All.Select(MapSerializer.ToJson), _db.LoadMaps().Select(MapSerializer.ToJson));
        _db.SetSetting("kept", "yes");
        // A second instance on the same file must see the earlier data, and equal counts show that
        // reopening does not seed a second time.
        using var again = new GameDatabase(_path);
        Assert.Equal(UnitCatalog.All.Count, again.LoadUnitTypes().Count);
        Assert.Equal(MapLibrary.All.Count, again.LoadMaps().Count);
        Assert.Equal("yes", again.GetSetting("kept"));
    }

    [Fact]
    public void SettingsAreUpserted()
    {
        Assert.Null(_db.GetSetting("language"));
        _db.SetSetting("language", "en");
        // The second write replaces the first value instead of adding a row.
        _db.SetSetting("language", "uk");
        Assert.Equal("uk", _db.GetSetting("language"));
    }

    [Fact]
    public void PlayerConfigIsReplacedPerSlot()
    {
        Assert.Null(Slot("delta", 1));
        var llm = new StoredPlayerConfig("Bot", "#ff0000", ControllerType.LlmAi, LlmConfigId: 4);
        _db.SavePlayerConfig("delta", 1, llm);
        Assert.Equal(llm, Slot("delta", 1));
        var human = new StoredPlayerConfig("Anna", "#0000ff", ControllerType.Human, HumanId: 2);
        // A save replaces the whole record of the slot: the earlier LlmConfigId does not survive
        // into the human entry.
        _db.SavePlayerConfig("delta", 1, human);
        Assert.Equal(human, Slot("delta", 1));
        // Slots are keyed by map and slot number, so slot 0 stays empty.
        Assert.Null(Slot("delta", 0));
    }

    [Fact]
    public void EnsureHumansSeedsTheDefaultNameOnce()
    {
        _db.EnsureHumans("Player 1");
        // The default name is added only while no humans exist, so the second call adds nothing.
        _db.EnsureHumans("Player 2");
        Assert.Equal(["Player 1"], _db.LoadHumans().Select(h => h.Name));
    }

    [Fact]
    public void EnsureHumansMigratesHumanSlotsAndDeleteHandsThemToTheComputer()
    {
        _db.SavePlayerConfig("a", 0, new("Red", "#f00", ControllerType.Human));
        _db.SavePlayerConfig("b", 0, new("Red", "#f00", ControllerType.Human));
        _db.SavePlayerConfig("b", 1, new("Blue", "#00f", ControllerType.Human));
        _db.SavePlayerConfig("b", 2, new("Bot", "#fff", ControllerType.SimpleAi));
        // Human slots become humans, one per distinct name: both slots named Red share one human,
        // and because humans now exist no default player is added.
        _db.EnsureHumans("Player 1");
        var humans = _db.LoadHumans();
        // Humans are listed sorted by name, so Blue comes before Red.
        Assert.Equal(["Blue", "Red"], humans.Select(h => h.Name));
        var (blue, red) = (humans[0].Id, humans[1].Id);
        // Each human slot now points at its human, and the computer slot gets no HumanId.
        Assert.Equal([red, red, blue, null], new[] { Slot("a", 0), Slot("b", 0), Slot("b", 1), Slot("b", 2) }.Select(s => s!.HumanId));

        // Saving with an existing Id renames that human and returns the same Id.
        Assert.Equal(red, _db.SaveHuman(new StoredHuman(red, "Rosa")));
        _db.DeleteHuman(red);
        Assert.Equal([new StoredHuman(blue, "Blue")], _db.LoadHumans());
        // Deleting a human turns its slots into SimpleAi without a HumanId but keeps the slot's
        // name and colour; slots of other humans stay as they were.
        Assert.Equal(new StoredPlayerConfig("Red", "#f00", ControllerType.SimpleAi), Slot("a", 0));
        Assert.Equal(new StoredPlayerConfig("Blue", "#00f", ControllerType.Human, HumanId: blue), Slot("b", 1));
    }

    [Fact]
    public void LlmConfigsKeepTheirKeysInTheSecretStore()
    {
        var secrets = SecretStore.ForDatabase(_path);
        // Id 0 asks for a new row, and the call returns the Id it got.
        var id = _db.SaveLlmConfig(new StoredLlmConfig(0, "Claude", "anthropic", "https://api.anthropic.com", "m1", "high", "hold", null, false));
        secrets.Save(id, "sk-claude");
        var other = _db.SaveLlmConfig(new StoredLlmConfig(0, "Local", "lmstudio", "http://127.0.0.1:1234", "m2"));
        var renamed = new StoredLlmConfig(id, "Claude 2", "anthropic", "https://api.anthropic.com", "m3", "low", "attack", "medium", true);
        // Saving with an existing Id updates that row in place and returns the same Id.
        Assert.Equal(id, _db.SaveLlmConfig(renamed));
        Assert.Equal([renamed, new StoredLlmConfig(other, "Local", "lmstudio", "http://127.0.0.1:1234", "m2")], _db.LoadLlmConfigs());
        // Keys live only in the secret store, so updating the profile leaves the key alone, and a
        // new store on the same path reads it.
        Assert.Equal("sk-claude", SecretStore.ForDatabase(_path).Load(id));

        _db.SavePlayerConfig("delta", 0, new("Claude 2", "#f00", ControllerType.LlmAi, id));
        secrets.Delete(id);
        _db.DeleteLlmConfig(id);
        Assert.Equal([other], _db.LoadLlmConfigs().Select(c => c.Id));
        // Deleting a profile hands its slots to SimpleAi without an LlmConfigId.
        Assert.Equal(new StoredPlayerConfig("Claude 2", "#f00", ControllerType.SimpleAi), Slot("delta", 0));
        // A deleted key loads as an empty string rather than failing.
        Assert.Equal("", secrets.Load(id));
    }

    [Fact]
    public void SavedGameHoldsOneSlot()
    {
        Assert.Null(_db.LoadSavedGame());
        var players = new List<StoredPlayerConfig> { new("Anna", "#00f", ControllerType.Human, HumanId: 1), new("Bot", "#f00", ControllerType.LlmAi, 3) };
        var at = new DateTime(2030, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        _db.SaveGame(new SavedGame("g1", "delta", 3, at, "{}", players));
        // The store keeps one saved game, so this save replaces g1.
        _db.SaveGame(new SavedGame("g2", "frontier", 7, at, "{\"x\":1}", players, "llm down"));
        var saved = _db.LoadSavedGame()!;
        // The time comes back equal and still marked UTC, and the interruption text is kept.
        Assert.Equal(("g2", "frontier", 7, at, DateTimeKind.Utc, "{\"x\":1}", "llm down"),
            (saved.GameId, saved.MapId, saved.Round, saved.SavedAtUtc, saved.SavedAtUtc.Kind, saved.Snapshot, saved.Interruption));
        Assert.Equal(players, saved.Players);
        _db.DeleteSavedGame();
        Assert.Null(_db.LoadSavedGame());
    }

    [Fact]
    public void ResultsComeNewestFirstUpToTheLimit()
    {
        _db.SaveResult("delta", Nation.Ukraine, 12, "Anna vs Bot");
        _db.SaveResult("frontier", Nation.Russia, 30, "Bot vs Bert");
        _db.SaveResult("reservoir", Nation.Ukraine, 8, "Anna vs Bert");
        // Results come newest first, and the limit keeps two of the three.
        var results = _db.LoadResults(2);
        Assert.Equal([("reservoir", Nation.Ukraine, 8, "Anna vs Bert"), ("frontier", Nation.Russia, 30, "Bot vs Bert")],
            results.Select(r => (r.MapId, r.Winner, r.Rounds, r.Players)));
        Assert.Equal(DateTimeKind.Utc, results[0].PlayedAtUtc.Kind);
        // The play time is stamped by the store when the result is saved, in UTC.
        Assert.InRange(DateTime.UtcNow - results[0].PlayedAtUtc, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        _db.DeleteResults();
        // Without a limit all results are loaded, and none remain after DeleteResults.
        Assert.Empty(_db.LoadResults());
    }

    [Fact]
    public void LegacyLlmSettingsBecomeOneProfileOnce()
    {
        _db.SetSetting("llm_url", "http://old:1234/v1");
        _db.SetSetting("llm_model", "qwen");
        _db.SavePlayerConfig("delta", 0, new("Bot", "#f00", ControllerType.LlmAi));
        _db.SavePlayerConfig("delta", 1, new("Bot 2", "#0f0", ControllerType.LlmAi, 99));
        _db.SavePlayerConfig("delta", 2, new("Anna", "#00f", ControllerType.Human));
        // The legacy URL and model become a single profile; the profile takes the stored llm_url,
        // not the URL passed in.
        var id = _db.MigrateLegacyLlmSettings("http://127.0.0.1:1234/v1");
        Assert.NotNull(id);
        Assert.Equal([new StoredLlmConfig(id.Value, "LM Studio", "lmstudio", "http://old:1234/v1", "qwen")], _db.LoadLlmConfigs());
        // Slot 0 had no profile and gets the new one, slot 1 keeps its 99, and the human slot
        // stays without one.
        Assert.Equal([id, 99, null], Enumerable.Range(0, 3).Select(s => Slot("delta", s)!.LlmConfigId));
        // A second run finds nothing left to move and returns null without adding a profile.
        Assert.Null(_db.MigrateLegacyLlmSettings("http://127.0.0.1:1234/v1"));
        Assert.Single(_db.LoadLlmConfigs());
    }

    [Fact]
    public void MigrationsLeaveExistingListsAlone()
    {
        var anna = _db.SaveHuman(new StoredHuman(0, "Anna"));
        var llm = new StoredLlmConfig(0, "Local", "ollama", "http://127.0.0.1:11434", "llama");
        llm = llm with { Id = _db.SaveLlmConfig(llm) };
        _db.SavePlayerConfig("delta", 0, new("Red", "#f00", ControllerType.Human));
        _db.SavePlayerConfig("delta", 1, new("Bot", "#0f0", ControllerType.LlmAi));
        // Humans and profiles already exist, so neither migration runs: no default human is added
        // and no slot is linked.
        _db.EnsureHumans("Player 1");
        Assert.Null(_db.MigrateLegacyLlmSettings("http://127.0.0.1:1234/v1"));
        Assert.Equal([new StoredHuman(anna, "Anna")], _db.LoadHumans());
        Assert.Equal([llm], _db.LoadLlmConfigs());
        // Both slots stay unlinked, because linking happens only during a migration that actually
        // runs.
        Assert.Equal([null, null], new[] { Slot("delta", 0)!.HumanId, Slot("delta", 1)!.LlmConfigId });
    }

    [Fact]
    public void SecretStoreSavesProtectedLoadsAdoptsAndDeletes()
    {
        var store = SecretStore.ForDatabase(_path);
        var path = store.PathFor(1);
        store.Save(1, "sk-secret-123");
        // Key files sit in llm_keys beside the database, named after the database file and the
        // profile Id.
        Assert.Equal(Path.Combine(_folder, "llm_keys", "terrain-1.dat"), path);
        // The file holds only the protected key, never the plain text.
        Assert.DoesNotContain("sk-secret-123", File.ReadAllText(path));
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));
        Assert.Equal("sk-secret-123", store.Load(1));

        // Adopt moves an existing key file to the path of the new Id, so the old file is gone.
        store.Adopt(2, path);
        Assert.False(File.Exists(path));
        Assert.Equal("sk-secret-123", store.Load(2));
        // Adopting a file that does not exist leaves the stored key in place.
        store.Adopt(2, Path.Combine(_folder, "missing.dat"));
        Assert.Equal("sk-secret-123", store.Load(2));

        store.Delete(2);
        Assert.False(File.Exists(store.PathFor(2)));
        // After Delete the file is gone and Load gives an empty string.
        Assert.Equal("", store.Load(2));
    }

    [Fact]
    public void AnEmptyKeyRemovesTheStoredOneAlsoBeforeTheFirstKey()
    {
        var store = SecretStore.ForDatabase(_path);
        // Saving an empty key before any key exists, and deleting an Id never saved, must both
        // succeed without error.
        store.Save(3, "");
        store.Delete(4);
        store.Save(3, "sk-old");
        store.Save(3, "");
        // An empty key removes the file that the earlier key made.
        Assert.False(File.Exists(store.PathFor(3)));
        Assert.Equal("", store.Load(3));
    }

    [Fact]
    public void AKeyFromAnotherMachineReadsAsEmpty()
    {
        // Only the Linux protector reads a machine-id file, so the test does nothing elsewhere.
        if (!OperatingSystem.IsLinux()) return;
        var machine = Path.Combine(_folder, "machine-id");
        File.WriteAllText(machine, "another-machine\n");
        var dir = Path.Combine(_folder, "keys");
        new SecretStore(dir, "t").Save(5, "sk-here");
        // A protector bound to a different machine-id file cannot read the key, and it loads as
        // empty.
        Assert.Equal("", new SecretStore(dir, "t", new LinuxKeyProtector(machine)).Load(5));
        // A protector for another user id cannot read it either.
        Assert.Equal("", new SecretStore(dir, "t", new LinuxKeyProtector(userId: () => 4242)).Load(5));
        // The default protector still reads the key, so the file itself was not damaged.
        Assert.Equal("sk-here", new SecretStore(dir, "t").Load(5));
    }

    [Fact]
    public void CustomMapsFollowTheBuiltInsAndBuiltInsStay()
    {
        var builtIn = MapLibrary.All[0];
        // A two-by-one map with one tile each and empty lists is enough to pass through the store.
        var custom = new GameMap("my_map", "Mine", 2, 1, [new(TerrainType.Meadow, Elevation.Flat), new(TerrainType.Road, Elevation.Hill)], [], [], []);
        _db.SaveCustomMap(custom);
        // A built-in Id cannot be saved as a custom map.
        Assert.Throws<InvalidOperationException>(() => _db.SaveCustomMap(builtIn));
        // Built-ins come first in library order, followed by custom maps.
        Assert.Equal([.. MapLibrary.All.Select(m => m.Id), "my_map"], _db.LoadMaps().Select(m => m.Id));
        Assert.Equal(MapSerializer.ToJson(custom), MapSerializer.ToJson(_db.LoadMaps()[^1]));
        Assert.Equal((true, false), (_db.IsCustomMap("my_map"), _db.IsCustomMap(builtIn.Id)));
        // Deleting a built-in map fails and returns false; only custom maps can be removed.
        Assert.False(_db.DeleteCustomMap(builtIn.Id));
        Assert.True(_db.DeleteCustomMap("my_map"));
        Assert.Equal(MapLibrary.All.Count, _db.LoadMaps().Count);
    }

    [Fact]
    public void AnOlderStoreIsUpgradedOnOpen()
    {
        var old = Path.Combine(_folder, "old.db");
        // Pooling=False closes the file for real when the connection is disposed, before
        // GameDatabase opens it.
        using (var connection = new SqliteConnection($"Data Source={old};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // Builds the tables as an older store had them: a unit type the catalog lacks, a
            // player slot with no HumanId or LlmConfigId column, and profiles with only five
            // columns.
            command.CommandText = """
                CREATE TABLE unit_types (id TEXT PRIMARY KEY, name, name_de, nation, class, domain, profile, max_health,
                    pierce_damage, blast_damage, min_range, max_range, pierce_armor, blast_armor, weight, move, cost, targets,
                    is_ranged, transport_count, transport_weight, move_sound, source);
                INSERT INTO unit_types VALUES ($id,$n,$n,$nation,$class,$domain,$profile,$one,$one,$one,$one,$one,$one,$one,$one,$one,$one,$one,$zero,$zero,$zero,$e,$e);
                CREATE TABLE player_configs (map_id TEXT NOT NULL, slot INTEGER NOT NULL, name TEXT NOT NULL, color TEXT NOT NULL,
                    controller TEXT NOT NULL, PRIMARY KEY (map_id, slot));
                INSERT INTO player_configs VALUES ($map, $zero, $red, $color, $human);
                CREATE TABLE llm_configs (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, provider TEXT NOT NULL, url TEXT NOT NULL, model TEXT NOT NULL);
                INSERT INTO llm_configs (name, provider, url, model) VALUES ($name, $provider, $url, $model);
                """;
            // The parameters are shared by all the statements; $one and $zero fill the numeric
            // columns of the unit row.
            foreach (var (name, value) in new (string, object)[] { ("$id", "gone"), ("$n", "Gone"), ("$nation", "Ukraine"), ("$class", "Infantry"),
                ("$domain", "Land"), ("$profile", "Foot"), ("$one", 1), ("$zero", 0), ("$e", ""), ("$map", "delta"), ("$red", "Red"),
                ("$color", "#f00"), ("$human", "Human"), ("$name", "Local"), ("$provider", "ollama"), ("$url", "http://127.0.0.1:11434"), ("$model", "llama") })
                command.Parameters.AddWithValue(name, value);
            command.ExecuteNonQuery();
        }
        using var db = new GameDatabase(old);
        // Opening replaces the stored unit types with the catalog, so the extra type is gone.
        Assert.Equal(UnitCatalog.All.OrderBy(t => t.Id), db.LoadUnitTypes().OrderBy(t => t.Id));
        // The old profile keeps its Id 1, and the columns added later take their defaults.
        Assert.Equal([new StoredLlmConfig(1, "Local", "ollama", "http://127.0.0.1:11434", "llama")], db.LoadLlmConfigs());
        db.EnsureHumans("Player 1");
        // After the upgrade, the old human slot is linked to a human like any other slot.
        Assert.Equal(new StoredPlayerConfig("Red", "#f00", ControllerType.Human, HumanId: db.LoadHumans().Single().Id), db.LoadPlayerConfig("delta", 0));
    }
}
