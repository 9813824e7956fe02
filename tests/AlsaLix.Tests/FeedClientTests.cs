/*
 * Tests feed loading, image caching, the Discord count and the start-up clean-up against
 * FakeHandler. Cached feed and image files persist in the launcher's cache folder between tests,
 * so a later test can read what an earlier one saved.
 */
using System.Net;
using AlsaLix.Services;

namespace AlsaLix.Tests;

/// <summary>News and start-up. One class, so its tests do not run at once on the shared cache folder.</summary>
public class FeedClientTests
{
    [Fact]
    public async Task FeedFallsBackToTheMirrorThenToTheCachedCopy()
    {
        string[] urls = ["http://plain.test/feed.json", "https://primary.test/feed.json", "https://mirror.test/feed.json"];
        // Only the mirror answers, so the primary's 500 must lead on to the mirror.
        var handler = new FakeHandler(r => r.RequestUri!.Host == "mirror.test"
            ? new HttpResponseMessage { Content = new StringContent("""{"statusMessage":"Up","slides":[{"title":"A"}]}""") }
            : new HttpResponseMessage(HttpStatusCode.InternalServerError));

        var live = await new FeedClient(new HttpClient(handler)).LoadAsync(urls, CancellationToken.None);

        Assert.Equal("Up", live!.Feed.StatusMessage);
        Assert.False(live.FromCache);
        Assert.Equal(urls[2], live.BaseUri.AbsoluteUri);
        // The http:// source was skipped without a request.
        Assert.Equal(["primary.test", "mirror.test"], handler.Requests.Select(r => r.RequestUri!.Host));

        // Every source now fails, so the result must come from the copy the first call cached.
        var failing = new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
        var cached = await new FeedClient(new HttpClient(failing)).LoadAsync(urls, CancellationToken.None);

        Assert.True(cached!.FromCache);
        Assert.Equal("A", Assert.Single(cached.Feed.Slides).Title);
        // The cached result still reports the mirror as its base, so relative image names resolve
        // against the source that served it.
        Assert.Equal(urls[2], cached.BaseUri.AbsoluteUri);
    }

    [Fact]
    public async Task ImageIsFetchedOnceAndOnlyOnThePattern()
    {
        // A fresh random name ensures no earlier run has this image cached.
        var name = "images/" + Guid.NewGuid().ToString("N")[..24] + ".jpg";
        var handler = new FakeHandler(_ => new HttpResponseMessage { Content = new ByteArrayContent([1, 2, 3]) });
        var client = new FeedClient(new HttpClient(handler));
        var feed = new FeedResult(new LauncherFeed(), new Uri("https://site.test/launcher/"), FromCache: false);

        var first = await client.GetImageAsync(feed, name, CancellationToken.None);
        var second = await client.GetImageAsync(feed, name, CancellationToken.None);
        // A name climbing out of the images folder is refused with no request.
        var outside = await client.GetImageAsync(feed, "images/../../launcher.jpg", CancellationToken.None);

        Assert.Equal([1, 2, 3], File.ReadAllBytes(new Uri(first!).LocalPath));
        Assert.Equal(first, second);
        Assert.Null(outside);
        // The single request proves the second call was answered from the cache.
        Assert.Equal("https://site.test/launcher/" + name, Assert.Single(handler.Requests).RequestUri!.AbsoluteUri);
        File.Delete(new Uri(first!).LocalPath);
    }

    [Fact]
    public async Task DiscordCountIsReadOnlyForANumericId()
    {
        var handler = new FakeHandler(_ => new HttpResponseMessage { Content = new StringContent("""{"presence_count":42}""") });
        var client = new FeedClient(new HttpClient(handler));

        Assert.Equal(42, await client.GetDiscordOnlineAsync("123", CancellationToken.None));
        // An id containing a slash is refused before any request is made.
        Assert.Null(await client.GetDiscordOnlineAsync("12/3", CancellationToken.None));
        Assert.Equal("/api/guilds/123/widget.json", Assert.Single(handler.Requests).RequestUri!.AbsolutePath);
    }

    [Fact]
    public void CleanUpDeletesOldFiles()
    {
        // A file matching *.old beside the test binaries stands where CleanUp looks.
        var file = Path.Combine(AppContext.BaseDirectory, "AlsaLix.dll.old");
        File.WriteAllText(file, string.Empty);

        SelfUpdater.CleanUp();

        Assert.False(File.Exists(file));
    }
}
