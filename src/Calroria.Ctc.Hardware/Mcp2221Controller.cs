/*
 * Serializes every use of one MCP2221 USB-to-I2C bridge through a single-slot gate and runs the
 * blocking INativeBridge calls on the thread pool. Each public operation goes through Worker, and
 * all but counting, connecting and disposing require a handle stored by ConnectAsync. Nonzero
 * native status codes become ControllerException.
 */
using Calroria.Ctc.Core;

namespace Calroria.Ctc.Hardware;

public sealed class Mcp2221Controller(INativeBridge bridge) : II2cController, IAsyncDisposable
{
    private readonly SemaphoreSlim gate = new(1, 1);
    private nint handle;
    private bool disposed;
    public ControllerInfo? Connected { get; private set; }

    /// <summary>
    /// The gate is held for the whole delegate, and disposal is checked only after acquiring it, so
    /// it cannot race DisposeAsync. Task.Run gets CancellationToken.None, so the delegate itself
    /// observes cancellation; a token cancelled while waiting for the gate throws before the try,
    /// leaving nothing to release.
    /// </summary>
    private async Task<T> Worker<T>(Func<T> work, CancellationToken token)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try { ObjectDisposedException.ThrowIf(disposed, this); return await Task.Run(() => { token.ThrowIfCancellationRequested(); return work(); }, CancellationToken.None).ConfigureAwait(false); }
        finally { gate.Release(); }
    }
    private static void Check(int code, string operation) { if (code != 0) throw new ControllerException(operation, code); }
    private void RequireConnection() { if (handle == 0) throw new InvalidOperationException("Connect a controller first."); }
    public Task<uint> CountAsync(CancellationToken cancellationToken = default) => Worker(() => { Check(bridge.Count(out var count), "Detect controllers"); return count; }, cancellationToken);
    public Task<ControllerInfo> ConnectAsync(uint index, CancellationToken cancellationToken = default) => Worker<ControllerInfo>(() =>
    {
        if (handle != 0) throw new InvalidOperationException("Disconnect the current controller first.");
        var opened = bridge.Open(index);
        // Open reports failure as either 0 or -1, and the error code then comes from LastError
        // rather than from the return value.
        if (opened == 0 || opened == -1) throw new ControllerException("Open controller", bridge.LastError());
        // The handle is stored only after the speed is set and the descriptors are read; any
        // failure closes the opened handle, so the controller stays disconnected.
        try { Check(bridge.Speed(opened, 100_000), "Set I2C speed to 100 kHz"); cancellationToken.ThrowIfCancellationRequested(); var info = new ControllerInfo(index, bridge.Product(opened), bridge.Serial(opened), BusCapabilities.All); handle = opened; return Connected = info; } catch { _ = bridge.Close(opened); throw; }
    }, cancellationToken);
    /// <summary>
    /// Not cancellable, and a no-op when nothing is connected; if Close fails, the handle is kept.
    /// </summary>
    public async Task DisconnectAsync() => await Worker(() => { if (handle != 0) { Check(bridge.Close(handle), "Close controller"); handle = 0; Connected = null; } return true; }, CancellationToken.None);

    /// <summary>
    /// Runs only inside Worker, with the gate held. RepeatedStart goes to both the write and the
    /// read, and either step is skipped when its length is zero. On any failure the bridge is asked
    /// to cancel, errors from that are swallowed, and the original exception is rethrown.
    /// </summary>
    private byte[] Transfer(I2cTransaction transaction, CancellationToken token)
    {
        RequireConnection();
        var read = new byte[transaction.ReadCount];
        try
        {
            token.ThrowIfCancellationRequested();
            if (!transaction.WriteBytes.IsEmpty) Check(bridge.Write(handle, transaction.Address, transaction.WriteBytes.ToArray(), transaction.RepeatedStart), $"Write 0x{transaction.Address:X2}");
            token.ThrowIfCancellationRequested();
            if (read.Length != 0) Check(bridge.Read(handle, transaction.Address, read, transaction.RepeatedStart), $"Read 0x{transaction.Address:X2}");
            return read;
        }
        catch { try { _ = bridge.Cancel(handle); } catch { } throw; }
    }
    public Task<byte[]> TransferAsync(I2cTransaction transaction, CancellationToken cancellationToken = default) => Worker(() => Transfer(transaction, cancellationToken), cancellationToken);
    public Task<T> RunSequenceAsync<T>(Func<II2cSequence, CancellationToken, T> sequence, CancellationToken cancellationToken = default) => Worker(() => { RequireConnection(); var guard = new Sequence(this); try { return sequence(guard, cancellationToken); } finally { guard.Active = false; } }, cancellationToken);
    public Task<IReadOnlyList<DiscoveredDevice>> ScanAsync(IProgress<int>? progress, CancellationToken cancellationToken = default) => Worker<IReadOnlyList<DiscoveredDevice>>(() =>
    {
        RequireConnection(); var found = new List<DiscoveredDevice>();
        for (byte address = 0x08; address <= 0x77; address++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A ControllerException with code -407 just leaves the address out, while any other
            // error ends the scan.
            try { _ = Transfer(new I2cTransaction(address, new byte[] { 0 }, 1, true), cancellationToken); found.Add(new DiscoveredDevice(address, DiscoveredDevice.Classify(address))); }
            catch (ControllerException exception) when (exception.Code == -407) { }
            // Address 0x08 reports (8 - 7) * 100 / 112 = 0, and 0x77 reports 112 * 100 / 112 =
            // 100.
            progress?.Report(((address - 7) * 100) / 112);
        }
        return found;
    }, cancellationToken);
    public async Task SetLedsAsync(bool led0, bool led1, CancellationToken cancellationToken = default) => await Worker(() => { RequireConnection(); Check(bridge.Leds(handle, led0, led1), "Set LEDs"); return true; }, cancellationToken);
    /// <summary>
    /// Only index 1 of the three ADC values is used: a reading of 512 gives 3.3 * 6 * 512 / 1024 =
    /// 9.9.
    /// </summary>
    public Task<double> ReadBulkVoltageAsync(BoardProfile board, CancellationToken cancellationToken = default) => Worker(() => { if (board != BoardProfile.Ctc3) throw new NotSupportedException("VIN_BULK ADC wiring is only implemented for the CTC3 profile."); RequireConnection(); var values = new uint[3]; Check(bridge.Adc(handle, values), "Read VIN_BULK ADC"); return Math.Round(3.3 * 6 * values[1] / 1024.0, 2); }, cancellationToken);
    public async ValueTask DisposeAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        // Idempotent, and the Close status is ignored; afterwards every Worker call throws
        // ObjectDisposedException.
        try { if (disposed) return; if (handle != 0) { await Task.Run(() => bridge.Close(handle)).ConfigureAwait(false); handle = 0; } Connected = null; disposed = true; } finally { gate.Release(); }
    }

    /// <summary>
    /// Transfer is accepted only while Active and on the creating thread, which rejects calls after
    /// the callback returns or from a continuation on another thread.
    /// </summary>
    private sealed class Sequence(Mcp2221Controller controller) : II2cSequence
    {
        private readonly int thread = Environment.CurrentManagedThreadId;
        public bool Active { get; set; } = true;
        public byte[] Transfer(I2cTransaction transaction, CancellationToken cancellationToken) { if (!Active || Environment.CurrentManagedThreadId != thread) throw new InvalidOperationException("Bus sequence access must stay inside its worker callback."); return controller.Transfer(transaction, cancellationToken); }
    }
}
