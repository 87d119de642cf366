/*
 * Drives the view model's polling from a dispatcher timer whose interval follows the monitor's
 * setting, and holds the window open until shutdown has finished.
 */
using System.Windows;

namespace Calroria.Ctc.Desktop;

/// <summary>The main window: polls the HUB temperature and closes the controller before it closes.</summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel model = new(new Calroria.Ctc.Hardware.Mcp2221Controller(new Calroria.Ctc.Hardware.NativeBridge()));
    private readonly System.Windows.Threading.DispatcherTimer poll = new();
    private bool closing, closed;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = model;
        poll.Interval = TimeSpan.FromSeconds(model.HubMonitor.PollIntervalSeconds);
        poll.Tick += async (_, _) => await model.PollAsync();
        model.HubMonitor.PropertyChanged += (_, e) =>
        {
            // Changing the interval while the timer is running takes effect without a restart.
            if (e.PropertyName == nameof(HubMonitorViewModel.PollIntervalSeconds)) poll.Interval = TimeSpan.FromSeconds(model.HubMonitor.PollIntervalSeconds);
        };
        poll.Start();
    }

    protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        if (closed) return;
        // The first close request is cancelled so the shutdown can be awaited. The later Close()
        // re-enters, and the closed flag lets that call through.
        e.Cancel = true;
        // Extra close requests during the await, or declining to discard, leave the window open.
        if (closing || !model.Scripts.ConfirmDiscard()) return;
        closing = true;
        poll.Stop();
        await model.ShutdownAsync();
        closed = true;
        Close();
    }
}
