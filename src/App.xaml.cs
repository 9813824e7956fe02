using System.Windows;

namespace AlsaLix;

/// <summary>The launcher app. Starts with MainWindow.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Runs before base.OnStartup, so cleanup finishes before the StartupUri window is created.
        Services.SelfUpdater.CleanUp();
        base.OnStartup(e);
    }
}
