/*
 * Dialog that edits a GameSettings object. The constructor fills the controls from it through
 * Load, and OnOk copies them back through Store before calling Save. DialogResult becomes true
 * only when Save succeeds. The navigation list shows one of four panels. The volume sliders and
 * their on/off toggles keep each other in step, and the last audible level is remembered so that
 * turning a toggle back on restores it. The footer warns when a process named like the game
 * executable is running.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AlsaLix.Services;

namespace AlsaLix;

public partial class SettingsWindow : Window
{
    private readonly GameSettings _settings;
    /// <summary>
    /// Last non-zero slider levels, restored by OnVolumeToggle; 5 is used when no audible level is
    /// known.
    /// </summary>
    private int _lastSound = 5;
    private int _lastMusic = 5;

    public SettingsWindow(GameSettings settings, LauncherConfig config)
    {
        InitializeComponent();
        _settings = settings;
        Load();
        Nav.SelectedIndex = 0;
        // Any running process whose name matches the executable's file name without its extension
        // counts, so a path ending in game.exe matches processes named game.
        var running = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(config.GameExecutable)).Length > 0;
        FooterInfo.Text = running
            ? "The game is running: it keeps its own settings until it is closed and may overwrite these."
            : "Saved in " + settings.ConfigPath;
    }

    private void Load()
    {
        var s = _settings;
        RememberMeBox.IsChecked = s.RememberMe;
        SavePasswordBox.IsChecked = s.SavePassword;
        ForgetLoginButton.IsEnabled = s.HasSavedLogin;
        ForgetLoginInfo.Text = s.HasSavedLogin ? string.Empty : "No login saved.";
        ServerText.Text = s.ServerAddress;

        var resolutions = GameSettings.GetDisplayResolutions();
        // Tuples compare by value, so the stored size is found when the same width and height pair
        // is in the list.
        if (!resolutions.Contains((s.WindowWidth, s.WindowHeight)))
        {
            // Keep a custom engine value selectable instead of silently replacing it.
            resolutions.Add((s.WindowWidth, s.WindowHeight));
            // Tuples sort by width and then height, so a stored 1366x700 lands after every 1280
            // entry and before 1440 ones.
            resolutions.Sort();
        }

        ResolutionBox.ItemsSource = resolutions
            .Select(r => new Choice($"{r.Width}x{r.Height}", $"{r.Width} × {r.Height}"))
            .ToList();
        // Looked up after sorting, so the index matches the ItemsSource built from the same list,
        // and the stored size is always present.
        ResolutionBox.SelectedIndex = resolutions.IndexOf((s.WindowWidth, s.WindowHeight));
        WindowedBox.IsChecked = s.Windowed;
        UiScaleSlider.Value = s.UiScalePercent;
        CursorSlider.Value = s.CursorSizePercent;
        // Select falls back to the first choice when the stored value matches no choice, ignoring
        // case.
        Select(LocaleBox, GameSettings.Locales, s.Locale);
        Select(FontBox, GameSettings.Fonts, s.Font);
        Select(PresetBox, GameSettings.GraphicsPresets, s.GraphicsPreset);
        Select(TextureBox, GameSettings.TextureQualities, s.TextureQuality);
        ModernHudBox.IsChecked = s.ModernHud;
        VSyncBox.IsChecked = s.VSync;
        ShowFpsBox.IsChecked = s.ShowFps;

        // 0 mutes the engine regardless of the toggles, which perma-mutes when restored.
        _lastSound = s.SoundVolume > 0 ? s.SoundVolume : 5;
        _lastMusic = s.MusicVolume > 0 ? s.MusicVolume : 5;
        SoundSlider.Value = s.SoundVolume;
        MusicSlider.Value = s.MusicVolume;
        // Called directly because setting a slider to the value it already holds raises no change
        // event.
        UpdateVolumeLabels();
    }

    private static void Select(ComboBox box, IReadOnlyList<Choice> choices, string value)
    {
        box.ItemsSource = choices;
        box.SelectedItem = choices.FirstOrDefault(c =>
            c.Value.Equals(value, StringComparison.OrdinalIgnoreCase)) ?? choices[0];
    }

    private void Store()
    {
        var s = _settings;
        s.RememberMe = RememberMeBox.IsChecked == true;
        s.SavePassword = SavePasswordBox.IsChecked == true;
        if (ResolutionBox.SelectedItem is Choice res)
        {
            // Values have the form built in Load, for example "1920x1080", which gives 1920 and
            // 1080; with no selection the stored size is left as it was.
            var parts = res.Value.Split('x');
            s.WindowWidth = int.Parse(parts[0]);
            s.WindowHeight = int.Parse(parts[1]);
        }

        s.Windowed = WindowedBox.IsChecked == true;
        // The cast truncates the slider value, so 137.6 is stored as 137.
        s.UiScalePercent = (int)UiScaleSlider.Value;
        s.CursorSizePercent = (int)CursorSlider.Value;
        // When nothing is selected, the value already in the settings is kept.
        s.Locale = (LocaleBox.SelectedItem as Choice)?.Value ?? s.Locale;
        s.Font = (FontBox.SelectedItem as Choice)?.Value ?? s.Font;
        s.GraphicsPreset = (PresetBox.SelectedItem as Choice)?.Value ?? s.GraphicsPreset;
        s.TextureQuality = (TextureBox.SelectedItem as Choice)?.Value ?? s.TextureQuality;
        s.ModernHud = ModernHudBox.IsChecked == true;
        s.VSync = VSyncBox.IsChecked == true;
        s.ShowFps = ShowFpsBox.IsChecked == true;
        s.SoundVolume = (int)SoundSlider.Value;
        s.MusicVolume = (int)MusicSlider.Value;
    }

    private void OnNavChanged(object sender, SelectionChangedEventArgs e)
    {
        // The array order must match the Nav items: index 0 is Account and index 3 is Audio; an
        // index of -1 hides all four.
        var panels = new FrameworkElement[] { AccountPanel, WindowPanel, RenderingPanel, AudioPanel };
        for (var i = 0; i < panels.Length; i++)
        {
            panels[i].Visibility = i == Nav.SelectedIndex ? Visibility.Visible : Visibility.Collapsed;
        }

        ContentScroll.ScrollToTop();
    }

    private void OnForgetLogin(object sender, RoutedEventArgs e)
    {
        // Only a flag is set here, and it is acted on by Save. Unchecking the box means that Store
        // also writes SavePassword as false.
        _settings.ForgetSavedLogin = true;
        SavePasswordBox.IsChecked = false;
        ForgetLoginButton.IsEnabled = false;
        ForgetLoginInfo.Text = "Removed when you press OK.";
    }

    private void OnVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (SoundSlider is null || MusicSlider is null)
        {
            return; // First invocation happens inside InitializeComponent.
        }

        // Remember the last audible level so the speaker buttons can restore it.
        if (SoundSlider.Value > 0)
        {
            _lastSound = (int)SoundSlider.Value;
        }

        if (MusicSlider.Value > 0)
        {
            _lastMusic = (int)MusicSlider.Value;
        }

        UpdateVolumeLabels();
    }

    private void OnVolumeToggle(object sender, RoutedEventArgs e)
    {
        if (SoundSlider is null || MusicSlider is null)
        {
            return;
        }

        // Acts only when the toggle disagrees with the slider. Toggles changed by
        // UpdateVolumeLabels already match, so they leave the slider alone. For example, with the
        // slider at 0, checking Sound sets it to _lastSound.
        if (sender == SoundOnBox && (SoundOnBox.IsChecked == true) != SoundSlider.Value > 0)
        {
            SoundSlider.Value = SoundOnBox.IsChecked == true ? _lastSound : 0;
        }
        else if (sender == MusicOnBox && (MusicOnBox.IsChecked == true) != MusicSlider.Value > 0)
        {
            MusicSlider.Value = MusicOnBox.IsChecked == true ? _lastMusic : 0;
        }
    }

    private void UpdateVolumeLabels()
    {
        // The labels are still null during InitializeComponent, when the first slider events
        // arrive.
        if (SoundValue is null || MusicValue is null)
        {
            return;
        }

        SoundValue.Text = ((int)SoundSlider.Value).ToString();
        MusicValue.Text = ((int)MusicSlider.Value).ToString();
        // Toggles follow the slider, so dragging to 0 unchecks one.
        SoundOnBox.IsChecked = SoundSlider.Value > 0;
        MusicOnBox.IsChecked = MusicSlider.Value > 0;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Store runs first, so the settings object is already updated even if Save throws. In that
        // case the dialog stays open and shows the error in the footer.
        Store();
        try
        {
            _settings.Save();
            DialogResult = true;
        }
        catch (IOException ex)
        {
            FooterInfo.Text = ex.Message;
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // Store is not called here, so control values are not copied into the settings object.
        DialogResult = false;
    }

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs the left button to be down while it runs.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
