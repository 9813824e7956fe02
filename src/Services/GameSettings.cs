using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace AlsaLix.Services;

/// <summary>A value as the game's settings file holds it, shown by its label.</summary>
public sealed record Choice(string Value, string Label)
{
    /// <summary>The label, because the ComboBoxes show items without a DisplayMemberPath.</summary>
    public override string ToString() => Label;
}

/// <summary>
/// The game's settings.cfg: one Key=Value a line, keys named as the properties below. Lines this
/// class does not know are written back as they were, so the game's other settings survive.
/// </summary>
public sealed class GameSettings
{
    private const string SavedLogin = "SavedLogin";
    private const string SavedPassword = "SavedPassword";

    // Every property with a public setter is a key of the file, except the dialog's flag.
    private static readonly Dictionary<string, PropertyInfo> Keys = typeof(GameSettings).GetProperties()
        .Where(p => p.SetMethod?.IsPublic == true && p.Name != nameof(ForgetSavedLogin))
        .ToDictionary(p => p.Name);

    private List<string> _lines = [];

    private GameSettings(string path)
    {
        ConfigPath = path;
    }

    /// <summary>Short fixed list of the game's languages.</summary>
    public static IReadOnlyList<Choice> Locales { get; } =
        [new("en", "English"), new("de", "Deutsch"), new("fr", "Français"), new("es", "Español")];

    /// <summary>Short fixed list of the game's interface fonts.</summary>
    public static IReadOnlyList<Choice> Fonts { get; } = [new("Default", "Default"), new("Classic", "Classic")];

    /// <summary>Short fixed list of the game's graphics presets.</summary>
    public static IReadOnlyList<Choice> GraphicsPresets { get; } =
        [new("Low", "Low"), new("Medium", "Medium"), new("High", "High")];

    /// <summary>Short fixed list of the game's texture qualities.</summary>
    public static IReadOnlyList<Choice> TextureQualities { get; } =
        [new("Low", "Low"), new("Medium", "Medium"), new("High", "High")];

    /// <summary>The settings file this object reads and writes.</summary>
    public string ConfigPath { get; }

    /// <summary>True when the file holds a saved login or password.</summary>
    public bool HasSavedLogin => _lines.Any(l => KeyOf(l) is SavedLogin or SavedPassword && ValueOf(l).Length > 0);

    /// <summary>Set by the dialog: Save then leaves the saved login out.</summary>
    public bool ForgetSavedLogin { get; set; }

    /// <summary>The game keeps the account name.</summary>
    public bool RememberMe { get; set; }

    /// <summary>The game keeps the password too.</summary>
    public bool SavePassword { get; set; }

    /// <summary>The game's server, shown only: its line is written back as it was.</summary>
    public string ServerAddress =>
        _lines.Where(l => KeyOf(l) == nameof(ServerAddress)).Select(ValueOf).FirstOrDefault() ?? string.Empty;

    /// <summary>Game window width in pixels.</summary>
    public int WindowWidth { get; set; } = 1280;

    /// <summary>Game window height in pixels.</summary>
    public int WindowHeight { get; set; } = 720;

    /// <summary>Windowed rather than full screen.</summary>
    public bool Windowed { get; set; } = true;

    /// <summary>Interface scale, 50 to 200.</summary>
    public int UiScalePercent { get; set; } = 100;

    /// <summary>Cursor size, 50 to 200.</summary>
    public int CursorSizePercent { get; set; } = 100;

    /// <summary>A value of <see cref="Locales"/>.</summary>
    public string Locale { get; set; } = "en";

    /// <summary>A value of <see cref="Fonts"/>.</summary>
    public string Font { get; set; } = "Default";

    /// <summary>A value of <see cref="GraphicsPresets"/>.</summary>
    public string GraphicsPreset { get; set; } = "Medium";

    /// <summary>A value of <see cref="TextureQualities"/>.</summary>
    public string TextureQuality { get; set; } = "Medium";

    /// <summary>The newer HUD layout.</summary>
    public bool ModernHud { get; set; } = true;

    /// <summary>Vertical sync.</summary>
    public bool VSync { get; set; } = true;

    /// <summary>The game shows its frame rate.</summary>
    public bool ShowFps { get; set; }

    /// <summary>Sound volume, 0 to 10.</summary>
    public int SoundVolume { get; set; } = 5;

    /// <summary>Music volume, 0 to 10.</summary>
    public int MusicVolume { get; set; } = 5;

    /// <summary>Reads the file; a missing file or a missing or unreadable value keeps its default.</summary>
    public static GameSettings Load(string path)
    {
        var settings = new GameSettings(path);
        if (File.Exists(path))
        {
            settings._lines = [.. File.ReadAllLines(path)];
        }

        foreach (var line in settings._lines)
        {
            var key = Keys.GetValueOrDefault(KeyOf(line));
            try
            {
                key?.SetValue(settings, Convert.ChangeType(ValueOf(line), key.PropertyType, CultureInfo.InvariantCulture));
            }
            catch (Exception ex) when (ex is FormatException or OverflowException)
            {
                // A value the type cannot hold keeps the default.
            }
        }

        return settings;
    }

    /// <summary>
    /// Writes each key in place of its line and appends those the file lacked; other lines stay as
    /// they were. An IOException reaches the caller.
    /// </summary>
    public void Save()
    {
        string Line(PropertyInfo p) => p.Name + "=" + Convert.ToString(p.GetValue(this), CultureInfo.InvariantCulture);
        var written = new HashSet<string>();
        var lines = new List<string>();
        foreach (var line in _lines)
        {
            var key = KeyOf(line);
            if (ForgetSavedLogin && key is SavedLogin or SavedPassword)
            {
                continue;
            }

            var property = Keys.GetValueOrDefault(key);
            if (property is null)
            {
                lines.Add(line);
            }
            else if (written.Add(key))
            {
                lines.Add(Line(property));
            }
        }

        lines.AddRange(Keys.Values.Where(p => !written.Contains(p.Name)).Select(Line));
        File.WriteAllLines(ConfigPath, lines);
        _lines = lines;
    }

    /// <summary>The display's modes, distinct and sorted; a new list each call.</summary>
    public static List<(int Width, int Height)> GetDisplayResolutions()
    {
        var modes = new SortedSet<(int, int)>();
        var mode = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
        for (var i = 0; EnumDisplaySettings(null, i, ref mode); i++)
        {
            modes.Add((mode.PelsWidth, mode.PelsHeight));
        }

        return [.. modes];
    }

    private static string KeyOf(string line) => line.Split('=', 2)[0].Trim();

    private static string ValueOf(string line) => line[(line.IndexOf('=') + 1)..].Trim();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string? deviceName, int modeNum, ref DevMode devMode);

    // DEVMODEW as user32 fills it; only the pixel sizes are read.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        public short SpecVersion, DriverVersion, Size, DriverExtra;
        public int Fields, PositionX, PositionY, DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string FormName;
        public short LogPixels;
        public int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency, IcmMethod, IcmIntent,
            MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }
}
