/*
 * Defines the shape of the launcher feed that FeedClient reads as JSON, with property names
 * matched case-insensitively. FeedResult pairs a parsed feed with the base URI it came from, which
 * slide image paths are resolved against, and records whether it was read from the local cache.
 */
using System.Text.Json.Serialization;

namespace AlsaLix.Services;

/// <summary>Classic launcher server feed (revision, status, links, slides).</summary>
public sealed record FeedResult(LauncherFeed Feed, Uri BaseUri, bool FromCache);

public sealed class LauncherFeed
{
    public long Revision { get; set; }

    public string? StatusMessage { get; set; }

    public string? DiscordGuildId { get; set; }

    /// <summary>
    /// The initializer is kept when the JSON has no links key, so callers get an empty object
    /// rather than null in that case.
    /// </summary>
    public LauncherLinks Links { get; set; } = new();

    public List<LauncherSlide> Slides { get; set; } = [];
}

public sealed class LauncherLinks
{
    public string? Website { get; set; }

    public string? Register { get; set; }

    public string? Server { get; set; }

    public string? Donate { get; set; }

    public string? Rankings { get; set; }

    public string? Discord { get; set; }
}

public sealed class LauncherSlide
{
    public string? Title { get; set; }

    public string? Subtitle { get; set; }

    public string? Text { get; set; }

    public string? LinkUrl { get; set; }

    public string? LinkText { get; set; }

    /// <summary>Image path relative to the feed base (cached locally).</summary>
    public string? Image { get; set; } = string.Empty;
}
