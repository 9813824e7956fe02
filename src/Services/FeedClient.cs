using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AlsaLix.Services;

/// <summary>
/// Reads the website-controlled feed with the same fallback order as the classic
/// launcher client: primary base, mirror, then the last cached feed. Remote
/// strings stay plain text and images are bound to the accepted feed base.
/// </summary>
public sealed partial class FeedClient
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;
    private readonly string _cacheDirectory;

    public FeedClient(HttpClient http)
    {
        _http = http;
        _cacheDirectory = Path.Combine(LauncherConfig.CacheDirectory, "feed");
        Directory.CreateDirectory(Path.Combine(_cacheDirectory, "images"));
    }

    private string CachedFeedPath => Path.Combine(_cacheDirectory, "feed.json");

    private string CachedBasePath => Path.Combine(_cacheDirectory, "base-url.txt");

    /// <summary>
    /// Tries each allowed URL in order with a 6-second limit each; the first parseable feed is
    /// cached together with its base and returned. Returns null when no source and no cache works.
    /// </summary>
    public async Task<FeedResult?> LoadAsync(IEnumerable<string> urls, CancellationToken cancellationToken)
    {
        foreach (var raw in urls)
        {
            if (!LauncherConfig.IsAllowedUrl(raw, out var uri))
            {
                continue;
            }

            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(6));
                var json = await _http.GetStringAsync(uri, timeout.Token).ConfigureAwait(false);
                // JSON text "null" deserializes to null and moves on to the next source.
                var feed = JsonSerializer.Deserialize<LauncherFeed>(json, Options);
                if (feed is null)
                {
                    continue;
                }

                // The caller's token is used here, not the timeout, so a slow disk write is not
                // cut off by the 6-second limit.
                await File.WriteAllTextAsync(CachedFeedPath, json, cancellationToken).ConfigureAwait(false);
                // The base is saved beside the feed because image paths resolve against it.
                await File.WriteAllTextAsync(CachedBasePath, uri.AbsoluteUri, cancellationToken).ConfigureAwait(false);
                return new FeedResult(feed, uri, FromCache: false);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                or JsonException or IOException)
            {
                // Try the next source; the launcher must never fail to open.
            }
        }

        // Every remote source failed: fall back to the previous feed, as published.
        try
        {
            // Both files are required; a feed without its base cannot resolve images.
            if (File.Exists(CachedFeedPath) && File.Exists(CachedBasePath))
            {
                var json = await File.ReadAllTextAsync(CachedFeedPath, cancellationToken).ConfigureAwait(false);
                var feed = JsonSerializer.Deserialize<LauncherFeed>(json, Options);
                var baseText = await File.ReadAllTextAsync(CachedBasePath, cancellationToken).ConfigureAwait(false);
                var baseUri = new Uri(baseText);
                return feed is null ? null : new FeedResult(feed, baseUri, FromCache: true);
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UriFormatException)
        {
        }

        return null;
    }

    /// <summary>
    /// Downloads a launcher image referenced by the feed into the cache and
    /// returns its absolute URI, or null when it cannot be fetched. Paths are
    /// validated as the same opaque content-hash names the publisher emits,
    /// so a hostile feed cannot point the cache outside its own directory.
    /// </summary>
    public async Task<string?> GetImageAsync(FeedResult feed, string relativePath, CancellationToken cancellationToken)
    {
        // Only names like "images/" plus 24 lowercase hex digits plus ".jpg" pass, so the path
        // cannot contain ".." or separators that escape the cache directory.
        if (!ImagePathPattern().IsMatch(relativePath) || !LauncherConfig.IsAllowedUrl(feed.BaseUri + relativePath))
        {
            return null;
        }

        // The pattern gives the cache the same layout as the feed, under the "images" folder
        // created in the constructor.
        var target = Path.Combine(_cacheDirectory, relativePath.Replace('/', Path.DirectorySeparatorChar));
        try
        {
            // A file already present is reused without revalidation; content-hash names make a
            // changed image a new name.
            if (!File.Exists(target))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(6));
                var bytes = await _http.GetByteArrayAsync(new Uri(feed.BaseUri, relativePath), timeout.Token)
                    .ConfigureAwait(false);
                // Written beside the target and then moved in, so a failed write leaves no cut-short
                // image for later calls to reuse.
                await File.WriteAllBytesAsync(target + ".tmp", bytes, cancellationToken).ConfigureAwait(false);
                File.Move(target + ".tmp", target, overwrite: true);
            }

            return new Uri(target).AbsoluteUri;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // Another call may have completed the same image meanwhile.
            return File.Exists(target) ? new Uri(target).AbsoluteUri : null;
        }
    }

    /// <summary>Current online count of a public Discord server widget.</summary>
    public async Task<int?> GetDiscordOnlineAsync(string guildId, CancellationToken cancellationToken)
    {
        // Digits only, so the value cannot alter the request path; empty or null gives null.
        if (string.IsNullOrEmpty(guildId) || !guildId.All(char.IsAsciiDigit))
        {
            return null; // A stored value outside Discord's numeric-ID format is never trusted in a request.
        }

        try
        {
            var json = await _http.GetStringAsync(
                new Uri("https://discord.com/api/guilds/" + guildId + "/widget.json"),
                cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(json);
            // A missing or non-Int32 count gives null rather than throwing.
            return document.RootElement.TryGetProperty("presence_count", out var count) && count.TryGetInt32(out var value)
                ? value
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    [GeneratedRegex(@"^images/[a-f0-9]{24}\.jpg$")]
    private static partial Regex ImagePathPattern();
}
