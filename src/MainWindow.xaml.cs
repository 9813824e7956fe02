/*
 * Builds the launcher window and drives its two paths. On load it fills the news area from the
 * feed: status, link buttons, slides with images fetched side by side, and a Discord online count.
 * The Play button either starts the installed game or runs an install: a HEAD request for the
 * size, a folder dialog, then the download and unzip. The install folder is saved to the launcher
 * config only after a successful install. A single HttpClient and config object are shared by the
 * feed client and the installer, and UpdatePlayButton refreshes the button after each install
 * attempt.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlsaLix.Services;

namespace AlsaLix;

/// <summary>
/// Borderless main window: the website's news, Install or Play, and the game's settings once the
/// game is installed.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// One HttpClient serves the feed client and both installer calls.
    /// </summary>
    private readonly HttpClient _http = new();
    /// <summary>
    /// InstallFolder stays null here until an install saves it, which keeps Play labelled Install
    /// and the settings button disabled.
    /// </summary>
    private readonly LauncherConfig _config = LauncherConfig.Load();
    private readonly FeedClient _feedClient;

    public MainWindow()
    {
        InitializeComponent();
        _feedClient = new FeedClient(_http);
        // Runs after InitializeComponent, because the buttons it sets only exist once the XAML has
        // loaded.
        UpdatePlayButton();
    }

    /// <summary>
    /// Both a saved folder and the executable inside it are needed, so removing the game file
    /// brings the Install path back.
    /// </summary>
    private bool IsInstalled =>
        _config.InstallFolder is { } folder && File.Exists(Path.Combine(folder, _config.GameExecutable));

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // A null result means no feed source answered and no saved copy exists; the tests show
        // sources tried in order, non-https ones skipped, and the cache used last.
        var result = await _feedClient.LoadAsync(_config.FeedUrls, CancellationToken.None);
        if (result is null)
        {
            FeedInfo.Text = "No news could be loaded.";
            return;
        }

        var feed = result.Feed;
        StatusText.Text = feed.StatusMessage ?? string.Empty;
        FeedInfo.Text = result.FromCache ? "The website could not be reached: this is the saved news." : string.Empty;
        AddLink(LinksPanel, "Website", feed.Links.Website);
        AddLink(LinksPanel, "Register", feed.Links.Register);
        AddLink(LinksPanel, "Server", feed.Links.Server);
        AddLink(LinksPanel, "Donate", feed.Links.Donate);
        AddLink(LinksPanel, "Rankings", feed.Links.Rankings);
        // The Discord button is kept so its label can gain the online count later; it is null when
        // the feed gives no usable https link.
        var discord = AddLink(LinksPanel, "Discord", feed.Links.Discord);

        // Each slide adds its panel before its first await, so the panels keep feed order while
        // the images load side by side.
        await Task.WhenAll(feed.Slides.Select(slide => AddSlideAsync(result, slide)));
        // The count is requested only when the button exists; a null count leaves the plain label.
        if (discord is not null
            && await _feedClient.GetDiscordOnlineAsync(feed.DiscordGuildId ?? string.Empty, CancellationToken.None) is { } online)
        {
            discord.Content = $"Discord · {online} online";
        }
    }

    private async Task AddSlideAsync(FeedResult result, LauncherSlide slide)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
        SlidesPanel.Children.Add(panel);
        // The Image goes in first so the picture sits above the texts even though its source
        // arrives after them.
        var image = new Image { MaxHeight = 240, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(image);
        AddText(panel, slide.Title, 18);
        AddText(panel, slide.Subtitle, 14);
        AddText(panel, slide.Text, 12);
        AddLink(panel, slide.LinkText, slide.LinkUrl);
        // GetImageAsync returns a local file URI string, or null when the name is refused or
        // cannot be fetched.
        if (!string.IsNullOrEmpty(slide.Image)
            && await _feedClient.GetImageAsync(result, slide.Image, CancellationToken.None) is { } source)
        {
            try
            {
                image.Source = new BitmapImage(new Uri(source));
            }
            catch (Exception ex) when (ex is NotSupportedException or FormatException or IOException)
            {
                // A served file that is not an image: the slide shows without it.
            }
        }
    }

    /// <summary>
    /// Empty or missing texts add no element, so a slide with missing fields leaves no blank gaps.
    /// </summary>
    private static void AddText(Panel panel, string? text, double size)
    {
        if (!string.IsNullOrEmpty(text))
        {
            panel.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = size,
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
            });
        }
    }

    // Only links the feed sets to an https address get a button; it opens them in the browser.
    private static Button? AddLink(Panel panel, string? text, string? url)
    {
        if (string.IsNullOrEmpty(text) || url is null || !LauncherConfig.IsAllowedUrl(url, out var uri))
        {
            return null;
        }

        var button = new Button
        {
            Content = text,
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 4, 0, 4),
        };
        // The handler captures the parsed https Uri; UseShellExecute lets the shell open the
        // address in the default browser.
        button.Click += (_, _) => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        panel.Children.Add(button);
        return button;
    }

    private void UpdatePlayButton()
    {
        var installed = IsInstalled;
        PlayButton.Content = installed ? "Play" : "Install";
        SettingsButton.IsEnabled = installed;
    }

    private async void OnPlay(object sender, RoutedEventArgs e)
    {
        MessageText.Text = string.Empty;
        if (IsInstalled)
        {
            // Non-null here because IsInstalled has just checked it.
            var folder = _config.InstallFolder!;
            try
            {
                // The working directory is set to the install folder so the game starts from its
                // own folder; a file that cannot be started raises Win32Exception.
                Process.Start(new ProcessStartInfo(Path.Combine(folder, _config.GameExecutable)) { WorkingDirectory = folder });
            }
            catch (Win32Exception ex)
            {
                MessageText.Text = ex.Message;
            }

            return;
        }

        // Disabled while the download runs so a second click cannot start a parallel install; the
        // finally block re-enables it.
        PlayButton.IsEnabled = false;
        try
        {
            // A size of 0, when the server sends no length, passes every free-space check in the
            // dialog.
            var size = await Installer.GetDownloadSizeAsync(_http, _config.DownloadUrl, CancellationToken.None);
            var dialog = new InstallWindow(size) { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                var folder = dialog.Folder;
                MessageText.Text = "Installing…";
                await Installer.InstallAsync(_http, _config.DownloadUrl, folder, CancellationToken.None);
                // Saved only after the unzip succeeds, so a failed install leaves the previous
                // InstallFolder in place.
                _config.InstallFolder = folder;
                _config.Save();
                MessageText.Text = string.Empty;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
            or UnauthorizedAccessException or InvalidDataException)
        {
            MessageText.Text = ex.Message;
        }
        finally
        {
            PlayButton.IsEnabled = true;
            // Relabels the button Play once the executable exists in the new folder.
            UpdatePlayButton();
        }
    }

    private void OnSettings(object sender, RoutedEventArgs e)
    {
        // The settings button is enabled only when IsInstalled is true, so the folder is set here;
        // a missing settings.cfg loads with defaults.
        var path = Path.Combine(_config.InstallFolder!, "settings.cfg");
        new SettingsWindow(GameSettings.Load(path), _config) { Owner = this }.ShowDialog();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs a pressed mouse button, so it is called only while the button that raised
        // the event is down.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
