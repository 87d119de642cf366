/*
 * Reads a PMIC inside one RunSequenceAsync callback. It saves register 0x30, then steps the ADC
 * selection through Channels, reading each voltage from 0x31 and, for the four switch rails, a
 * current from 0x0C–0x0F. It then reads a fixed set of status registers. Register 0x30 is written
 * back and checked whether or not the scan succeeded, and a failed restore raises
 * PmicRestoreException carrying both errors. Decoded fields, a hex dump and the measurements make
 * up the returned DeviceReadout.
 */
namespace Calroria.Ctc.Core;
public static class PmicReader
{
    /// <summary>
    /// Selection is the ADC selection code placed in bits 3–6 of 0x30, and Scale is carried into
    /// each PmicMeasurement. Code 4 is not scanned.
    /// </summary>
    private static readonly (string Name, byte Selection, int Scale)[] Channels =
    [
        ("SWA", 0, 15), ("SWB", 1, 15), ("SWC", 2, 15), ("SWD", 3, 15),
        ("VIN_BULK", 5, 70), ("VIN_MGMT", 6, 15), ("VBIAS", 7, 25),
        ("VOUT_1.8", 8, 15), ("VOUT_1.0", 9, 15)
    ];

    public static Task<DeviceReadout> ReadAsync(II2cController controller, byte address, CancellationToken token) =>
        controller.RunSequenceAsync((bus, cancellation) =>
        {
            byte read(byte register, CancellationToken ct)
            {
                var result = bus.Transfer(new I2cTransaction(address, [register], 1, true), ct);
                if (result.Length != 1)
                    throw new InvalidDataException($"Short PMIC read at {register:X2}.");
                return result[0];
            }
            void write(byte value, CancellationToken ct) =>
                bus.Transfer(new I2cTransaction(address, [0x30, value], 0, false), ct);

            var original = read(0x30, cancellation);
            var registers = new Dictionary<byte, byte>();
            var measurements = new List<PmicMeasurement>();
            Exception? operationFailure = null;
            try
            {
                foreach (var channel in Channels)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Keeps the saved low three bits, sets bit 7 (reported as enabled) and places
                    // the selection in bits 3–6; for example, original 0x05 with selection 5 gives
                    // 0x05 | 0x80 | 0x28 = 0xAD.
                    byte selected = (byte)((original & 0x07) | 0x80 | (channel.Selection << 3));
                    write(selected, cancellation);
                    // The read-back catches a write the part ignored before any voltage is taken
                    // from the wrong channel.
                    if (read(0x30, cancellation) != selected)
                        throw new InvalidOperationException("PMIC ADC selection did not latch. Check the part profile and write protection.");
                    // Waits 15 ms between selecting and reading 0x31; WaitOne returns true early
                    // only when the token is cancelled, and the throw follows.
                    if (cancellation.WaitHandle.WaitOne(15)) cancellation.ThrowIfCancellationRequested();
                    var voltage = read(0x31, cancellation);
                    // Only selections 0–3 have a current register, at 0x0C plus the selection; the
                    // other channels keep a null current.
                    byte? current = channel.Selection < 4 ? read((byte)(0x0C + channel.Selection), cancellation) : null;
                    if (current is { } c) registers[(byte)(0x0C + channel.Selection)] = c;
                    measurements.Add(new PmicMeasurement(channel.Name, channel.Selection, voltage, channel.Scale, current, null));
                }
                foreach (var register in new byte[] { 0x08, 0x09, 0x0A, 0x0B, 0x32, 0x33, 0x3A, 0x3B, 0x3C, 0x3D })
                    registers[register] = read(register, cancellation);
                // Preserve the operation failure while still attempting restoration.
            }
            catch (Exception ex)
            {
                // Recorded so a restore failure in finally can report both errors; when
                // restoration succeeds, the original exception is rethrown unchanged.
                operationFailure = ex;
                throw;
            }
            finally
            {
                try
                {
                    // CancellationToken.None lets restoration proceed even when cancellation
                    // caused the failure.
                    write(original, CancellationToken.None);
                    if (read(0x30, CancellationToken.None) != original)
                        throw new InvalidOperationException("Restored R30 did not read back correctly.");
                }
                catch (Exception restoreFailure)
                {
                    // This exception replaces whatever was in flight, including a rethrown scan
                    // failure.
                    throw new PmicRestoreException(original, operationFailure, restoreFailure);
                }
            }
            // Stores 0x30 as the restored value and 0x31 as zero, so decoding sees the original
            // state rather than the last channel selected; 0x31 is then left out of the dump.
            registers[0x30] = original;
            registers[0x31] = 0;
            // Drops the decoder's ADC measurement, enable and selection fields and every field
            // ending in " current", because per-channel values are carried in Measurements; one
            // ADC control summary for 0x30 is added next.
            var fields = DeviceDecoders.Pmic(registers).Where(field => field.Name is not "ADC measurement" and not "ADC enabled" and not "ADC selection" && !field.Name.EndsWith(" current", StringComparison.Ordinal)).ToList();
            fields.Add(new("ADC control", $"Restored 0x{original:X2} · {((original & 0x80) != 0 ? "enabled" : "disabled")} · select {((original >> 3) & 0x0F)}", "30"));
            // Lists every stored register except 0x31 in key order, then one 0x31 line per
            // channel, such as "31   xx   VBIAS (select 7)".
            var raw = string.Join(Environment.NewLine, registers.Where(r => r.Key != 0x31).OrderBy(r => r.Key).Select(r => $"{r.Key:X2}   {r.Value:X2}")) +
                Environment.NewLine + string.Join(Environment.NewLine, measurements.Select(m => $"31   {m.VoltageRaw:X2}   {m.Rail} (select {m.Selection:X1})"));
            // PmicState is built from the original 0x30 and from 0x32; its OutputsEnabled value is
            // copied into every measurement.
            var state = new PmicState(original, registers[0x32]);
            return new DeviceReadout("PMIC", address, DateTimeOffset.Now, fields, raw) { PmicState = state, Measurements = measurements.Select(m => m with { OutputsEnabled = state.OutputsEnabled }).ToList() };
        }, token);
}

/// <summary>The device may have been modified while restoration failed.</summary>
public sealed class PmicRestoreException(byte original, Exception? operation, Exception restore) : Exception(
    $"PMIC ADC restoration failed (original R30 = 0x{original:X2}). ADC state is uncertain; reconnect and check R30. " +
    (operation is null ? "" : $"Read also failed: {operation.Message} ") + restore.Message, restore);
