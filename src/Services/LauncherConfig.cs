using System.IO;
using System.Text.Json;

namespace AlsaLix.Services;

/// <summary>
/// The launcher's own settings, kept as JSON in %LocalAppData%\AlsaLix\launcher.json. The website
/// addresses default to placeholders under the reserved .example domain until that file sets them.
/// </summary>
public sealed class LauncherConfig
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlsaLix");

    /// <summary>Where FeedClient keeps the last feed and its images.</summary>
    public static string CacheDirectory => Path.Combine(Folder, "cache");

    private static string ConfigPath => Path.Combine(Folder, "launcher.json");

    /// <summary>Feed addresses in the order tried: primary, then mirror.</summary>
    public List<string> FeedUrls { get; set; } =
        ["https://launcher.example/feed.json", "https://mirror.launcher.example/feed.json"];

    /// <summary>The game client as one zip.</summary>
    public string DownloadUrl { get; set; } = "https://launcher.example/PrisaNor.zip";

    /// <summary>File name of the game in the install folder.</summary>
    public string GameExecutable { get; set; } = "PrisaNor.exe";

    /// <summary>Set by an install; null until the game has been installed.</summary>
    public string? InstallFolder { get; set; }

    /// <summary>True for an absolute https URL, the only kind the launcher requests or opens.</summary>
    public static bool IsAllowedUrl(string url, out Uri uri)
    {
        var allowed = Uri.TryCreate(url, UriKind.Absolute, out var parsed) && parsed.Scheme == Uri.UriSchemeHttps;
        uri = parsed!;
        return allowed;
    }

    /// <summary>The same check as the other overload, for callers that need no Uri.</summary>
    public static bool IsAllowedUrl(string url) => IsAllowedUrl(url, out _);

    /// <summary>Reads launcher.json; a missing or unreadable file gives the defaults.</summary>
    public static LauncherConfig Load()
    {
        try
        {
            return JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(ConfigPath)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    /// <summary>Writes launcher.json, creating its folder when needed.</summary>
    public void Save()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, Options));
    }
}
