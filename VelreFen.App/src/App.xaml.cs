using System.Windows;

namespace VelreFen.App;

public partial class App : Application
{
    /// <summary>
    /// Set when Windows logs off or shuts down, so closing the window then really closes it
    /// instead of hiding it to the tray (which would block the session end).
    /// </summary>
    public static bool IsSessionEnding { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Created in code rather than by StartupUri, which resolves from the application root and
        // not from src/ where the XAML lives.
        new MainWindow().Show();
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        IsSessionEnding = true;
        base.OnSessionEnding(e);
    }
}
