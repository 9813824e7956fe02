using System.IO;
using System.IO.Compression;
using System.Net.Http;

namespace AlsaLix.Services;

/// <summary>Chooses and checks the install folder, then downloads and unpacks the game there.</summary>
public static class Installer
{
    private const string GameFolder = "PrisaNor";

    /// <summary>
    /// Games\PrisaNor on the first ready fixed drive with room for the download, the system drive
    /// first; on the system drive when none has room.
    /// </summary>
    public static string SuggestFolder(long downloadSize)
    {
        var system = Path.GetPathRoot(Environment.SystemDirectory) ?? string.Empty;
        var drive = DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .OrderBy(d => !string.Equals(d.Name, system, StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault(d => d.AvailableFreeSpace >= downloadSize);
        return Path.Combine(drive?.Name ?? system, "Games", GameFolder);
    }

    /// <summary>Null when the folder can be used, else the message to show.</summary>
    public static string? Validate(string folder, long downloadSize)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return "Choose a folder.";
        }

        if (!Path.IsPathFullyQualified(folder))
        {
            return "Enter a full path, such as C:\\Games\\PrisaNor.";
        }

        try
        {
            // The window reads its folder with GetFullPath once this passes, so it must not throw.
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!);
            if (!drive.IsReady)
            {
                return $"Drive {drive.Name} is not ready.";
            }

            return drive.AvailableFreeSpace < downloadSize ? $"Not enough free space on {drive.Name}." : null;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return "This is not a usable path.";
        }
    }

    /// <summary>The picked folder plus PrisaNor, unless the pick already is that folder.</summary>
    public static string FromChosenFolder(string chosen) =>
        string.Equals(Path.GetFileName(chosen), GameFolder, StringComparison.OrdinalIgnoreCase)
            ? chosen
            : Path.Combine(chosen, GameFolder);

    /// <summary>The download's Content-Length from a HEAD request; 0 when the server sends none.</summary>
    public static async Task<long> GetDownloadSizeAsync(HttpClient http, string url, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Head, url);
        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return response.Content.Headers.ContentLength ?? 0;
    }

    /// <summary>Downloads the zip to a temporary file and unpacks it into the folder, overwriting files.</summary>
    public static async Task InstallAsync(HttpClient http, string url, string folder, CancellationToken ct)
    {
        var zip = Path.GetTempFileName();
        try
        {
            // Streamed after the headers, so HttpClient's timeout does not cut off a large client.
            using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                await using var file = File.Create(zip);
                await response.Content.CopyToAsync(file, ct).ConfigureAwait(false);
            }

            await ZipFile.ExtractToDirectoryAsync(zip, folder, overwriteFiles: true, ct).ConfigureAwait(false);
        }
        finally
        {
            File.Delete(zip);
        }
    }
}
