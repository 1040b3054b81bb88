/*
 * Stores a browser library (history, favorites, logins, preferences and profile) as JSON bytes
 * passed through Vault.Transform. Loaded instances are cached per path with weak references, so
 * repeated Load calls return the same object while it is still alive. Save writes the file and
 * re-registers the instance, ForgetFolder drops cached entries under a folder, and Apply fills in
 * defaults and prunes data a policy forbids.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrowserSeguro;

internal sealed record PageEntry(string Url, string Title, string Group, DateTimeOffset At);
internal sealed record SiteLogin(string Origin, string User, string Password);

internal sealed class BrowserLibrary
{
    /// <summary>
    /// Keys are the exact path strings passed in, so two spellings of the same file get separate
    /// entries.
    /// </summary>
    private static readonly Dictionary<string, WeakReference<BrowserLibrary>> OpenLibraries = new Dictionary<string, WeakReference<BrowserLibrary>>();

    internal static BrowserLibrary Load(string file)
    {
        if (OpenLibraries.TryGetValue(file, out var reference) && reference.TryGetTarget(out var library))
            return library;
        // A missing file yields an empty library, and JSON that deserializes to null raises
        // FormatException.
        var loaded = File.Exists(file)
            ? JsonSerializer.Deserialize<BrowserLibrary>(Vault.Transform(File.ReadAllBytes(file), false))
                ?? throw new FormatException("Biblioteca inválida.")
            : new BrowserLibrary();
        OpenLibraries[file] = new WeakReference<BrowserLibrary>(loaded);
        return loaded;
    }

    internal static void ForgetFolder(string folder)
    {
        // Matches on the full key path against the folder plus a separator. With folder C:\P,
        // C:\P\a.json matches and C:\Px\a.json does not.
        foreach (var key in OpenLibraries.Keys.Where(k => Path.GetFullPath(k).StartsWith(folder + Path.DirectorySeparatorChar,
                     StringComparison.OrdinalIgnoreCase)).ToArray())
            OpenLibraries.Remove(key);
    }

    internal void Save(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Grava em arquivo temporário e publica o arquivo no destino por troca atômica.
        File.WriteAllBytes(file + ".tmp", Vault.Transform(JsonSerializer.SerializeToUtf8Bytes(this), true));
        // Replaces any existing file with the completed temporary one.
        File.Move(file + ".tmp", file, true);
        // Later Load calls for this path return this instance.
        OpenLibraries[file] = new WeakReference<BrowserLibrary>(this);
    }

    internal void Apply(Policy policy)
    {
        // Properties deserialized as null are replaced with defaults before they are validated.
        Preferences ??= new SettingsPreferences();
        Preferences.Validate();
        Profile ??= new UserProfile();
        Profile.Validate();
        // Pruning changes only the in-memory lists, and a later Save writes the result.
        if (!policy.AllowHistory)
            History.Clear();
        if (!policy.AllowPasswordSaving)
            Logins.Clear();
    }

    public List<PageEntry> History { get; set; } = [];
    public List<PageEntry> Favorites { get; set; } = [];
    public List<SiteLogin> Logins { get; set; } = [];
    public SettingsPreferences Preferences { get; set; } = new();
    public UserProfile Profile { get; set; } = new();
}
