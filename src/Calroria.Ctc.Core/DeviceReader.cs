/*
 * Takes one snapshot of an I2C device through the injected controller. HUB and SPD are fetched
 * with one transfer and decoded here, PMIC is passed to PmicReader, and any other kind throws
 * ArgumentException.
 */
namespace Calroria.Ctc.Core;

/// <summary>Reads HUB, PMIC and SPD snapshots through an I2C controller.</summary>
public sealed class DeviceReader(II2cController controller) {
    public async Task<DeviceReadout> ReadAsync(string kind, byte address, CancellationToken cancellationToken) {
        if (kind is "HUB" or "SPD") {
            var selectorByte = kind == "SPD" ? (byte)0x80 : (byte)0;
            // The one-byte span holds 0x80 for SPD or 0 for HUB. The requested count of 8 or 64
            // bytes matches the exact length that DeviceDecoders.Spd and Hub demand.
            var data = await controller.TransferAsync(new I2cTransaction(address, new ReadOnlySpan<byte>(in selectorByte), kind == "SPD" ? 8 : 64, true), cancellationToken);
            var capturedAt = DateTimeOffset.Now;
            // Temperature comes from the same hub snapshot as the decoded fields.
            var temperature = kind == "HUB" && data[0] == 0x51 && data[1] == 0x18 && (data[5] & 0b10) != 0 && (data[26] & 1) == 0 ? new HubTemperatureSample(DeviceDecoders.Temperature(data[49], data[50]), DeviceDecoders.Temperature(data[28], data[29]), DeviceDecoders.Temperature(data[32], data[33]), data[51], capturedAt) : null;
            return new(kind, address, capturedAt, kind == "SPD" ? DeviceDecoders.Spd(data) : DeviceDecoders.Hub(data), HexInput.Dump(data)) { TemperatureSample = temperature };
        }
        if (kind != "PMIC") throw new ArgumentException("Unsupported snapshot kind.");
        return await PmicReader.ReadAsync(controller, address, cancellationToken);
    }
}
