/*
 * Keeps a random 32-hex-digit identifier for the installation in install.json under the data
 * directory. The first read of InstallId loads it or makes a new Guid, then caches it, so later
 * reads never touch the disk. A missing, unreadable or invalid file is replaced with a fresh ID.
 * If saving fails, the ID still lasts for the session.
 */
using System.Text.Json;

namespace Zenlenex.Updates;

/// <summary>
/// The anonymous identity of this installation.
///
/// It is a random 128-bit number written to its own file, NOT the licence key
/// and NOT anything about the machine.
/// </summary>
public sealed class InstallIdentity
{
    private readonly string _path;
    private string? _id;
    private readonly object _gate = new();

    public InstallIdentity(string dataDirectory) =>
        _path = Path.Combine(dataDirectory, "install.json");

    /// <summary>32 lower-case hex characters. Stable for the life of the file;
    /// generated once, on first use.</summary>
    public string InstallId
    {
        get
        {
            // The lock makes concurrent first reads run LoadOrCreate only once and see one ID.
            lock (_gate) return _id ??= LoadOrCreate();
        }
    }

    private string LoadOrCreate()
    {
        try
        {
            // An upper-case ID that passes IsValid is accepted and lowered here.
            if (File.Exists(_path) &&
                JsonSerializer.Deserialize<Stored>(File.ReadAllText(_path), Json)?.InstallId is { } existing &&
                IsValid(existing))
                return existing.ToLowerInvariant();
        }
        catch { /* a corrupt file is just regenerated below */ }

        var fresh = Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a temporary file and then moving it over means install.json is never left
            // half-written.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new Stored(fresh), Json));
            File.Move(tmp, _path, overwrite: true);
        }
        catch { /* if the disk won't take it, an ID for the session is still a fine key */ }
        return fresh;
    }

    /// <summary>
    /// Guid format "N" yields exactly 32 hex digits with no hyphens, so every fresh ID passes.
    /// </summary>
    public static bool IsValid(string id) =>
        id is { Length: 32 } && id.All(Uri.IsHexDigit);

    private sealed record Stored(string InstallId);
    /// <summary>
    /// Web defaults store the property as "installId" and match names case-insensitively on
    /// reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
