/*
 * Round-trips settings.cfg through Load and Save in a temporary folder: changed values persist,
 * unknown lines survive, bad values keep defaults, and the forget flag drops the saved login
 * lines.
 */
using AlsaLix.Services;

namespace AlsaLix.Tests;

public class GameSettingsTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each one gets its own empty temporary folder.
    /// </summary>
    private readonly string _path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.cfg");

    [Fact]
    public void SaveKeepsChangesAndUnknownLines()
    {
        // MusicVolume=loud cannot convert to int; Custom and ServerAddress are not writable keys
        // and must come back unchanged.
        File.WriteAllLines(_path, ["Windowed=False", "Custom=1", "SoundVolume=7", "MusicVolume=loud", "ServerAddress=play.test"]);
        var settings = GameSettings.Load(_path);
        Assert.False(settings.Windowed);
        Assert.Equal(7, settings.SoundVolume);
        // A value the type cannot hold keeps the default.
        Assert.Equal(5, settings.MusicVolume);

        settings.Windowed = true;
        settings.Locale = "de";
        settings.WindowWidth = 1920;
        settings.Save();
        var again = GameSettings.Load(_path);

        Assert.True(again.Windowed);
        Assert.Equal("de", again.Locale);
        Assert.Equal(1920, again.WindowWidth);
        Assert.Equal(7, again.SoundVolume);
        Assert.Equal("play.test", again.ServerAddress);
        Assert.Contains("Custom=1", File.ReadAllLines(_path));
    }

    [Fact]
    public void ForgetSavedLoginDropsTheLogin()
    {
        File.WriteAllLines(_path, ["SavedLogin=alice", "SavedPassword=secret", "RememberMe=True"]);
        var settings = GameSettings.Load(_path);
        Assert.True(settings.HasSavedLogin);

        settings.ForgetSavedLogin = true;
        settings.Save();

        var again = GameSettings.Load(_path);
        Assert.False(again.HasSavedLogin);
        // Only the login lines are dropped; RememberMe is still written.
        Assert.True(again.RememberMe);
    }

    [Fact]
    public void MissingFileGivesTheDefaults()
    {
        // Nothing is written first, so Load sees no file.
        var settings = GameSettings.Load(_path);

        Assert.False(settings.HasSavedLogin);
        Assert.Equal(string.Empty, settings.ServerAddress);
        Assert.Equal(100, settings.UiScalePercent);
        Assert.Equal(5, settings.SoundVolume);
        Assert.Contains(GameSettings.Locales, c => c.Value == settings.Locale);
    }
}
