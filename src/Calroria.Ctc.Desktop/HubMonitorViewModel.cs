/*
 * Drives monitoring of a hub temperature sensor: commands read or program the high and critical
 * limits, start and stop polling, and pause polling for scripts, while PollAsync and
 * CheckFreshness are called from outside to take each reading and to flag late ones. A generation
 * counter ties the pieces together: Stop, Fail and LoadPage each increment it, and every awaited
 * read compares the value it captured before awaiting so that results arriving after a stop or
 * reload are dropped. Monitoring can only begin once the limits read back from the device match
 * the pair this view model last applied at the same address. Notify publishes only the display
 * values that really changed.
 */
using System.Globalization;
using Calroria.Ctc.Core;

namespace Calroria.Ctc.Desktop;

public sealed class HubMonitorViewModel : ObservableModel
{
    private readonly MainViewModel owner;
    private readonly HubTemperature reader;
    /// <summary>
    /// Incremented by Stop, Fail and LoadPage; a captured copy that no longer matches marks an
    /// in-flight operation as superseded.
    /// </summary>
    private int generation;
    /// <summary>
    /// Address that polling and the banner use. Commands copy the configured Address into it only
    /// after a successful read.
    /// </summary>
    private byte target;
    private bool monitoring;
    private bool fault;
    private bool stale;
    /// <summary>
    /// Limits and address confirmed by the last successful apply. It is null until then, and it is
    /// cleared again by edits, reset, failure or load, which blocks Start until limits are applied
    /// again.
    /// </summary>
    private (double High, double Critical, byte Address)? appliedLimits;
    private HubTemperatureSample? sample;
    /// <summary>
    /// Last alert level written to the log while monitoring, so a level is logged only when it
    /// changes. Stop clears it so the first sample after a start is always logged.
    /// </summary>
    private TemperatureAlert? loggedAlert;
    /// <summary>
    /// Monitoring state that command availability was last refreshed for.
    /// </summary>
    private bool notifiedMonitoring;

    public HubMonitorViewModel(MainViewModel owner, II2cController controller)
    {
        this.owner = owner;
        reader = new HubTemperature(controller);
        ApplyIntervalCommand = new(() =>
        {
            // Parses with the current culture; non-numeric text or a value outside 1–3600 keeps
            // the old interval and only sets the error text.
            if (!int.TryParse(IntervalInput, NumberStyles.Integer,
                    CultureInfo.CurrentCulture, out var seconds) ||
                seconds is < 1 or > 3600)
            {
                IntervalError =
                    "Enter a whole number from 1 to 3600 seconds. The current interval is unchanged.";
                return;
            }
            RestoreInterval(seconds);
            owner.Log("INFO", "HUB interval",
                $"Polling interval set to {pollIntervalSeconds} seconds.");
        }, () => !owner.IsOffline);
        ReadLimitsCommand = new(() => owner.RunAsync("Read HUB limits", async token =>
        {
            byte address = Address;
            int epoch = generation;
            var result = await reader.ReadAsync(address, true, token);
            // The result is applied only if no stop or reload happened during the read and the
            // address setting did not change. This command does not stop monitoring, so a read at
            // a new address also redirects later polls to that address.
            if (epoch == generation && address == Address)
            {
                target = address;
                Accept(result);
                owner.Log("OK", "Read HUB limits", ActualLimits);
            }
        }), () => owner.CanUseHardware);
        StartCommand = new(() => owner.RunAsync("Start HUB monitoring", async token =>
        {
            // Stopping first bumps the generation, so polls still in flight from an earlier
            // session cannot overwrite the first reading of this one.
            Stop("Starting monitoring…");
            int epoch = generation;
            byte address = Address;
            try
            {
                var first = await reader.ReadAsync(address, true, token);
                // A Stop or reload during the read wins; the result is discarded silently.
                if (epoch != generation)
                {
                    return;
                }
                // Throws unless the device reports exactly the limits applied at this same
                // address. The catch below then turns that into a fault.
                VerifyConfiguredLimits(first, address);
                target = address;
                monitoring = true;
                Accept(first);
                owner.Log("INFO", "HUB monitor", $"Started at 0x{target:X2}; polling every {pollIntervalSeconds} seconds.");
            }
            catch
            {
                // Only the current generation records the fault; a superseded attempt rethrows
                // without touching the displayed state.
                if (epoch == generation)
                {
                    Fail("Cannot start monitoring; check the HUB address and temperature sensor.");
                }
                throw;
            }
        }), () => owner.CanUseHardware);
        ApplyLimitsCommand = new(() => owner.RunAsync("Apply HUB limits", async token =>
        {
            double high = Number(High), critical = Number(Critical);
            HubTemperature.ValidateLimits(high, critical);
            // Clearing the applied limits before the write means an apply that fails or is
            // interrupted always leaves Start blocked.
            appliedLimits = null;
            Changed(nameof(LimitsHint));
            Stop("Applying limits…");
            int epoch = generation;
            byte address = Address;
            try
            {
                var result = await reader.SetLimitsAsync(address, high, critical, token);
                if (epoch != generation)
                {
                    return;
                }
                target = address;
                Accept(result);
                // Recorded only after SetLimitsAsync returns the device's sample, which is what
                // VerifyConfiguredLimits later compares against.
                appliedLimits = (high, critical, address);
                // Accept has just written a "stopped" status, so this message overrides it before
                // Notify publishes it.
                status = "Limits applied and verified. Monitoring off; click Start monitoring when ready.";
                Changed(nameof(LimitsHint));
                Notify();
                RefreshCommands();
                owner.Log("OK", "Apply HUB limits", $"0x{target:X2} · {ActualLimits} · monitoring remains off");
            }
            catch
            {
                if (epoch == generation)
                {
                    Fail("Limit update failed; monitoring stopped. Read limits before retrying.");
                }
                throw;
            }
        }), () => owner.CanUseHardware && ValidInputs);
        StopCommand = new(() =>
        {
            Stop("Monitoring stopped");
            owner.Log("INFO", "HUB monitor", "Stopped by user.");
        }, () => !owner.IsOffline);
    }

    public int PollIntervalSeconds => pollIntervalSeconds;
    /// <summary>
    /// Three missed polls, with a floor of 6 s: an interval of 1 s gives 6 s, and 5 s gives 15 s.
    /// </summary>
    public TimeSpan StaleAfter =>
        TimeSpan.FromSeconds(Math.Max(6, pollIntervalSeconds * 3));
    public string IntervalInput
    {
        get => intervalInput;
        set => Set(ref intervalInput, value);
    }

    public string IntervalError
    {
        get => intervalError;
        private set => Set(ref intervalError, value);
    }

    public string PollingDescription =>
        $"Polling every {pollIntervalSeconds} seconds while connected, including on other pages. " +
        "Amber at the high limit; red at critical high. Limits use 0.25 °C steps. Stop ends polling and leaves device limits in place.";

    public UiCommand ApplyIntervalCommand { get; }

    public string High
    {
        get => high;
        set { if (Set(ref high, value)) LimitsEdited(); }
    }

    public string Critical
    {
        get => critical;
        set { if (Set(ref critical, value)) LimitsEdited(); }
    }

    public string LimitsHint =>
        ValidInputs
            ? (appliedLimits is null
                ? "Apply limits to verify them on the HUB. Monitoring stays off until you click Start monitoring."
                : "Limits verified. Start monitoring is a separate action.")
            : "Enter both limits in 0.25 °C steps (-256 to 255.75); high must not exceed critical high.";

    /// <summary>
    /// Parse errors (FormatException) and ArgumentException from ValidateLimits both count as
    /// invalid instead of propagating, so command availability can be evaluated safely.
    /// </summary>
    private bool ValidInputs
    {
        get
        {
            try
            {
                HubTemperature.ValidateLimits(Number(High), Number(Critical));
                return true;
            }
            catch (Exception ex) when (ex is ArgumentException or FormatException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Any change to a limit field stops monitoring and makes the limits unverified, so the next
    /// start needs a fresh apply.
    /// </summary>
    private void LimitsEdited()
    {
        appliedLimits = null;
        Stop("Monitoring off. Apply the entered limits, then click Start monitoring.");
        Changed(nameof(LimitsHint));
        RefreshCommands();
    }

    /// <summary>
    /// Assigns the backing fields directly so LimitsEdited does not run, then raises the
    /// notifications itself.
    /// </summary>
    public void ResetConfiguration(string reason)
    {
        appliedLimits = null;
        high = "";
        critical = "";
        sample = null;
        Changed(nameof(High));
        Changed(nameof(Critical));
        Changed(nameof(LimitsHint));
        Stop(reason);
        RefreshCommands();
    }

    private void VerifyConfiguredLimits(HubTemperatureSample result, byte address)
    {
        // Fails when no limits were applied, when the address differs from the applied one, or
        // when either device limit is not exactly equal to the applied value.
        if (appliedLimits is not (double configuredHigh, double configuredCritical, byte configuredAddress) ||
            configuredAddress != address ||
            result.High != configuredHigh ||
            result.Critical != configuredCritical)
        {
            throw new InvalidOperationException(
                "HUB limits changed or have not been applied. Apply your limits again before starting monitoring.");
        }
    }

    public bool IsMonitoring => monitoring;
    public bool ShowBanner => monitoring || fault;
    public string Status => status;
    public string Temperature => sample is { } value ? $"{value.Temperature:F2} °C" : "— °C";

    public string ActualLimits => sample is { } value
        ? $"Device high {value.High:F2} °C · critical {value.Critical:F2} °C · status {value.Status:X2}"
        : "Device limits not read";

    /// <summary>
    /// Priority order: a fault first, then critical and high alerts (only while monitoring), then a
    /// stale reading, then the normal colour. Foreground follows the same order.
    /// </summary>
    public string Background => fault ? "#FDE9E7" : sample?.Alert == TemperatureAlert.Critical && monitoring
        ? "#FDE9E7"
        : sample?.Alert == TemperatureAlert.High && monitoring
            ? "#FFF0CC"
            : stale
                ? "#FFF0CC"
                : "#E9F4F4";

    public string Foreground => fault ? "#A52222" : sample?.Alert == TemperatureAlert.Critical && monitoring
        ? "#A52222"
        : sample?.Alert == TemperatureAlert.High && monitoring
            ? "#805400"
            : stale
                ? "#805400"
                : "#16636B";

    public string Banner => $"HUB 0x{target:X2} · {Temperature} · {Status}";

    public TrendViewModel Trend { get; } = new(true, "HUB 0x50");

    public AsyncUiCommand ReadLimitsCommand { get; }
    public AsyncUiCommand ApplyLimitsCommand { get; }
    public AsyncUiCommand StartCommand { get; }
    public UiCommand StopCommand { get; }
    private byte Address => HexInput.Address(owner.Hub.Address);

    private static double Number(string value)
    {
        if (!double.TryParse(value, NumberStyles.Float,
                CultureInfo.CurrentCulture, out var result))
        {
            throw new FormatException("Enter a temperature in °C, in 0.25 °C steps.");
        }
        return result;
    }

    private string high = "";
    private string critical = "";
    private string status =
        "Monitoring off. Enter and apply both temperature limits, then click Start monitoring.";
    private int pollIntervalSeconds = 5;
    private string intervalInput = "5";
    private string intervalError = "";
    /// <summary>
    /// Last value published for each display property. It starts empty, so the first Notify raises
    /// every property.
    /// </summary>
    private readonly Dictionary<string, object?> notified = [];

    public void RefreshCommands()
    {
        ApplyIntervalCommand.Refresh();
        ReadLimitsCommand.Refresh();
        ApplyLimitsCommand.Refresh();
        StartCommand.Refresh();
        StopCommand.Refresh();
    }

    public void RestoreInterval(int seconds)
    {
        // Out-of-range values fall back to 5 s; for example, a saved interval of 0 restores as 5.
        pollIntervalSeconds = seconds is >= 1 and <= 3600 ? seconds : 5;
        IntervalInput = pollIntervalSeconds.ToString(CultureInfo.CurrentCulture);
        IntervalError = "";
        Changed(nameof(PollIntervalSeconds));
        Changed(nameof(PollingDescription));
        Changed(nameof(StaleAfter));
        // Re-evaluates staleness against the new threshold. For a sample 20 s old, an interval of
        // 5 s (threshold 15 s) is stale, while 10 s (threshold 30 s) is not.
        if (monitoring && sample is not null)
        {
            stale = DateTimeOffset.Now - sample.CapturedAt > StaleAfter;
            status = stale
                ? $"Reading delayed · last sample {sample.CapturedAt:HH:mm:ss} · {sample.Alert}"
                : SampleStatus(sample);
            Notify();
        }
    }

    public void Stop(string reason)
    {
        // Marks a gap in the trend before the generation bump invalidates every pending read.
        Trend.Break(reason);
        generation++;
        monitoring = false;
        fault = false;
        stale = false;
        loggedAlert = null;
        status = reason;
        Notify();
    }

    /// <summary>
    /// Always stops monitoring. It returns null if nothing was running; otherwise it returns a
    /// resume function that re-reads the sensor, checks the limits again and restarts monitoring,
    /// returning false when it has been superseded.
    /// </summary>
    public Func<CancellationToken, Task<bool>>? PauseForScript()
    {
        bool wasMonitoring = monitoring;
        byte address = target;
        Stop("Script running · temperature monitoring paused");
        // Captured after this method's own Stop, so only a later Stop, Fail or load makes the
        // resume function give up.
        int epoch = generation;
        if (!wasMonitoring)
        {
            return null;
        }
        return async token =>
        {
            // Also gives up if the configured address no longer matches the one that was being
            // monitored before the pause.
            if (epoch != generation || address != Address)
            {
                return false;
            }
            try
            {
                var result = await reader.ReadAsync(address, true, token);
                token.ThrowIfCancellationRequested();
                if (epoch != generation || address != Address)
                {
                    return false;
                }
                VerifyConfiguredLimits(result, address);
                target = address;
                monitoring = true;
                Accept(result);
                owner.Log("INFO", "HUB monitor",
                    $"Resumed at 0x{target:X2} after script; polling every {pollIntervalSeconds} seconds.");
                return true;
            }
            catch
            {
                if (epoch == generation)
                {
                    Fail("Monitoring could not resume after script; check the HUB address and sensor.");
                }
                throw;
            }
        };
    }

    /// <summary>
    /// Unlike Stop, this clears the applied limits and sets both fault and stale, so the display
    /// shows an error and Start requires limits to be applied again.
    /// </summary>
    private void Fail(string reason)
    {
        Trend.Break(reason);
        appliedLimits = null;
        Changed(nameof(LimitsHint));
        generation++;
        monitoring = false;
        fault = true;
        stale = true;
        status = reason;
        Notify();
        RefreshCommands();
    }

    public void CheckFreshness()
    {
        if (monitoring && sample is not null && DateTimeOffset.Now - sample.CapturedAt > StaleAfter)
        {
            // Breaks the trend only on the transition to stale, so repeated checks on the same
            // late sample add one gap.
            if (!stale)
            {
                Trend.Break("Reading delayed · gap in acquisition");
            }
            stale = true;
            status = $"Reading delayed · last sample {sample.CapturedAt:HH:mm:ss} · {sample.Alert}";
            Notify();
        }
    }

    public async Task PollAsync(CancellationToken token)
    {
        if (!monitoring)
        {
            return;
        }
        int epoch = generation;
        try
        {
            // Polls use target rather than the configured Address, so editing the address field
            // does not redirect a running session.
            var result = await reader.ReadAsync(target, false, token);
            // A poll that completes after Stop, or after a stop-and-restart, is discarded.
            if (monitoring && epoch == generation)
            {
                Accept(result);
            }
        }
        catch
        {
            if (epoch == generation)
            {
                Fail("Temperature unavailable · last reading stale; restart monitoring after checking the connection.");
            }
            throw;
        }
    }

    private void Accept(HubTemperatureSample result)
    {
        Trend.AddTemperature(result);
        sample = result;
        fault = false;
        stale = false;
        status = monitoring
            ? SampleStatus(result)
            : $"Monitoring stopped · read {result.CapturedAt:HH:mm:ss}";
        owner.Hub.UpdateHubTemperature(result);
        // Logs at ALERT level for any level other than Normal, and only when the level differs
        // from the last one logged.
        if (monitoring && loggedAlert != result.Alert)
        {
            owner.Log(result.Alert == TemperatureAlert.Normal ? "INFO" : "ALERT",
                "HUB temperature", $"0x{target:X2} · {result.Temperature:F2} °C · {result.Alert} · high {result.High:F2}, critical {result.Critical:F2} °C");
            loggedAlert = result.Alert;
        }
        Notify();
    }

    /// <summary>
    /// Takes a reading obtained elsewhere as current, at the configured address. The status shows a
    /// read time unless monitoring is on.
    /// </summary>
    public void RecordSnapshot(HubTemperatureSample result)
    {
        target = Address;
        Accept(result);
    }

    private void Notify()
    {
        (string Name, object? Value)[] values =
        [
            (nameof(IsMonitoring), IsMonitoring), (nameof(ShowBanner), ShowBanner),
            (nameof(Status), Status),
            (nameof(Temperature), Temperature), (nameof(ActualLimits), ActualLimits),
            (nameof(Background), Background), (nameof(Foreground), Foreground),
            (nameof(Banner), Banner)
        ];
        foreach (var (name, value) in values)
        {
            // Equals compares the boxed strings and booleans by value, so unchanged text raises no
            // notification.
            if (!notified.TryGetValue(name, out var old) || !Equals(old, value))
            {
                notified[name] = value;
                Changed(name);
            }
        }
        // Commands are refreshed only when monitoring flips, since their availability depends on
        // it.
        if (notifiedMonitoring != monitoring)
        {
            notifiedMonitoring = monitoring;
            RefreshCommands();
        }
    }

    private string SampleStatus(HubTemperatureSample result) =>
        $"{(result.Alert == TemperatureAlert.Critical ? "CRITICAL HIGH" : result.Alert == TemperatureAlert.High ? "HIGH TEMPERATURE" : "Within limits")}" +
        $" · updated {result.CapturedAt:HH:mm:ss} · polls every {pollIntervalSeconds} s";

    public MonitorPage SavePage(DateTimeOffset at)
        => new(High, Critical, PollIntervalSeconds, Status, sample, monitoring, Trend.SavePage(at));

    /// <summary>
    /// Restores a saved page with monitoring always off and limits unverified, even if the page was
    /// saved while monitoring.
    /// </summary>
    public void LoadPage(MonitorPage page, DateTimeOffset at, bool offline)
    {
        generation++;
        monitoring = false;
        appliedLimits = null;
        fault = false;
        stale = false;
        loggedAlert = null;
        high = page.High;
        critical = page.Critical;
        sample = page.Sample;
        status = page.Status;
        Changed(nameof(High));
        Changed(nameof(Critical));
        Changed(nameof(LimitsHint));
        // Runs while monitoring is already false, so it only updates the interval fields and does
        // not recompute staleness.
        RestoreInterval(page.Interval);
        Trend.LoadPage(page.Trend, at, offline);
        Notify();
        RefreshCommands();
    }
}
