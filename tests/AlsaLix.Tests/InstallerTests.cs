/*
 * Checks the installer's folder rules and an install from a served zip: refused inputs, the game
 * folder added once, and the overwrite of an existing file.
 */
using System.IO.Compression;
using AlsaLix.Services;

namespace AlsaLix.Tests;

public class InstallerTests
{
    [Fact]
    public void ValidateRefusesWhatCannotBeUsed()
    {
        var temp = Path.GetTempPath();

        Assert.NotNull(Installer.Validate(" ", 0));
        // A relative path fails the fully qualified check.
        Assert.NotNull(Installer.Validate(Path.Combine("Games", "PrisaNor"), 0));
        // The null character makes the path fail inside Validate's try, so it is refused without
        // an exception reaching the test.
        Assert.NotNull(Installer.Validate(Path.Combine(temp, "a\0b"), 0));
        // No drive has long.MaxValue bytes free, so this triggers the free-space message.
        Assert.Contains("free space", Installer.Validate(temp, long.MaxValue));
        Assert.Null(Installer.Validate(temp, 0));
        // A suggested folder must itself pass validation for the same size.
        Assert.Null(Installer.Validate(Installer.SuggestFolder(1), 1));
    }

    [Fact]
    public void ChosenFolderGetsTheGameFolderOnce()
    {
        var games = Path.Combine(Path.GetTempPath(), "Games");
        var game = Path.Combine(games, "PrisaNor");

        Assert.Equal(game, Installer.FromChosenFolder(games));
        // A pick already ending in PrisaNor is not given a second PrisaNor.
        Assert.Equal(game, Installer.FromChosenFolder(game));
    }

    [Fact]
    public async Task InstallUnpacksTheServedZip()
    {
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(archive.CreateEntry("PrisaNor.exe").Open()))
        {
            writer.Write("game");
        }

        var handler = new FakeHandler(_ => new HttpResponseMessage { Content = new ByteArrayContent(zip.ToArray()) });
        var http = new HttpClient(handler);
        var folder = Directory.CreateTempSubdirectory().FullName;
        // An existing file with other content shows that extraction overwrites it.
        File.WriteAllText(Path.Combine(folder, "PrisaNor.exe"), "old");

        var size = await Installer.GetDownloadSizeAsync(http, "https://site.test/game.zip", CancellationToken.None);
        await Installer.InstallAsync(http, "https://site.test/game.zip", folder, CancellationToken.None);

        Assert.Equal(zip.Length, size);
        // The size must come from a HEAD request, the first one sent.
        Assert.Equal(HttpMethod.Head, handler.Requests[0].Method);
        Assert.Equal("game", File.ReadAllText(Path.Combine(folder, "PrisaNor.exe")));
    }
}
