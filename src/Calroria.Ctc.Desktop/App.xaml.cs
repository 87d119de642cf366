using System.Windows;

namespace Calroria.Ctc.Desktop;

/// <summary>The program's start: the installation check with --check-installation, else the main window.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Runs the check only with exactly the flag and one path. The process exit code is the
        // check's result, and no window is created.
        if (e.Args.Length == 2 && e.Args[0] == "--check-installation")
        {
            Shutdown(InstallationCheck.Write(e.Args[1]));
            return;
        }
        new MainWindow().Show();
    }
}
