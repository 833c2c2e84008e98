/*
 * Maps each numeric config id to one encrypted file and reads, writes, removes or takes over that
 * file through the injected protector. ForDatabase takes the directory and file-name prefix from
 * the database path, and every operation finds its file through PathFor, so all of them agree on
 * the location. A file that cannot be decrypted reads as an empty key rather than an error.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Terrain.Data;

/// <summary>
/// Keeps each connector's API key in its own encrypted file, outside the
/// SQLite database.
///
/// The files live in a directory next to the database, each named after the
/// database's file and the connector's id. Keeping them apart means the
/// database file holds no credentials at all. Windows' per-user encryption
/// keeps a copied file unreadable elsewhere; on Linux each file is readable
/// by its owner only.
/// </summary>
public sealed class SecretStore
{
    private readonly string _directory;
    private readonly string _prefix;
    private readonly IKeyProtector _protector;

    public SecretStore(string directory, string prefix, IKeyProtector? protector = null)
    {
        _directory = directory;
        _prefix = prefix;
        // With no protector given, construction throws on platforms other than Windows and Linux.
        _protector = protector ?? IKeyProtector.Create();
    }

    /// <summary>The store belonging to the database at <paramref name="databasePath"/>.</summary>
    public static SecretStore ForDatabase(string databasePath) => new(
        Path.Combine(
            // GetDirectoryName is null only for the filesystem root, which is
            // never a data file's location.
            Path.GetDirectoryName(Path.GetFullPath(databasePath))!,
            "llm_keys"),
        Path.GetFileNameWithoutExtension(databasePath));

    /// <summary>
    /// For example, prefix "terrain" and id 7 give "terrain-7.dat" inside the store's directory.
    /// </summary>
    public string PathFor(long configId) =>
        Path.Combine(_directory, $"{_prefix}-{configId}.dat");

    /// <summary>The key, or "" if none is stored or it cannot be read.</summary>
    public string Load(long configId)
    {
        var path = PathFor(configId);
        // A missing file returns "" without calling the protector.
        if (!File.Exists(path)) return "";
        try
        {
            // Only cryptographic failures are caught here; I/O errors still propagate to the
            // caller.
            return System.Text.Encoding.UTF8.GetString(_protector.Unprotect(File.ReadAllBytes(path)));
        }
        catch (CryptographicException)
        {
            // Written by a different user or another machine; there is
            // nothing useful to do but treat it as absent.
            return "";
        }
    }

    public void Save(long configId, string apiKey)
    {
        // Saving null or "" removes the file, so a later Load returns "".
        if (string.IsNullOrEmpty(apiKey))
        {
            Delete(configId);
            return;
        }

        Directory.CreateDirectory(_directory);
        var path = PathFor(configId);
        var data = _protector.Protect(System.Text.Encoding.UTF8.GetBytes(apiKey));
        if (OperatingSystem.IsWindows())
        {
            File.WriteAllBytes(path, data);
            return;
        }

        // FileMode.Create truncates an existing file, and UnixCreateMode applies only when the
        // file is newly created.
        using (var stream = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            Share = FileShare.None,
            UnixCreateMode = UnixFileMode.UserWrite | UnixFileMode.UserRead,
        }))
        {
            stream.Write(data);
            stream.Flush();
            // Setting the mode explicitly narrows a file that already existed with wider
            // permissions to owner read and write.
            File.SetUnixFileMode(path, UnixFileMode.UserWrite | UnixFileMode.UserRead);
        }
    }

    public void Delete(long configId)
    {
        // File.Delete throws when the directory is missing, as it is until the first key is saved.
        if (Directory.Exists(_directory)) File.Delete(PathFor(configId));
    }

    /// <summary>
    /// Moves a key left in <paramref name="legacyFile"/> under an earlier
    /// scheme into this store's place for <paramref name="configId"/>,
    /// replacing any key already there. Does nothing if the file does not
    /// exist.
    /// </summary>
    public void Adopt(long configId, string legacyFile)
    {
        if (File.Exists(legacyFile))
        {
            Directory.CreateDirectory(_directory);
            // The bytes are moved unchanged, so Load can read them only if they are already in
            // this protector's format; otherwise it returns "".
            File.Move(legacyFile, PathFor(configId), overwrite: true);
        }
    }
}
