/*
 * Declares the contract for an I2C host adapter: counting controllers, connecting by index, single
 * transfers, multi-step callbacks, scanning with progress, LEDs and bulk voltage reads. Connected
 * is null when no ControllerInfo is held.
 */
namespace Calroria.Ctc.Core;
using System.Threading.Tasks;
/// <summary>
/// Synchronous transfer handle given to RunSequenceAsync callbacks; PmicReader makes all its
/// register reads and writes through it.
/// </summary>
public interface II2cSequence { byte[] Transfer(I2cTransaction transaction, CancellationToken cancellationToken); }
public interface II2cController : IAsyncDisposable
{
    ControllerInfo? Connected { get; }
    Task<uint> CountAsync(CancellationToken cancellationToken = default);
    Task<ControllerInfo> ConnectAsync(uint index, CancellationToken cancellationToken = default);
    Task DisconnectAsync();
    Task<byte[]> TransferAsync(I2cTransaction transaction, CancellationToken cancellationToken = default);
    Task<T> RunSequenceAsync<T>(Func<II2cSequence, CancellationToken, T> sequence, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DiscoveredDevice>> ScanAsync(IProgress<int> progress, CancellationToken cancellationToken = default);
    Task SetLedsAsync(bool led0, bool led1, CancellationToken cancellationToken = default);
    Task<double> ReadBulkVoltageAsync(BoardProfile board, CancellationToken cancellationToken = default);
}
