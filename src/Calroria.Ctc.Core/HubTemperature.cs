/*
 * Reads and sets the high and critical temperature limits of a memory-module HUB over I2C, and
 * samples its current temperature. Each public operation runs as one sequence on the controller,
 * so the identity check, limit reads and temperature read share a single bus session. Setting
 * limits reads the old values first, merges their reserved bits into the new encodings, writes,
 * verifies by reading back, and on any failure writes and verifies the old values again before
 * rethrowing.
 */
using System.IO;

namespace Calroria.Ctc.Core;

public record HubTemperatureSample(double Temperature, double High, double Critical, byte Status, DateTimeOffset CapturedAt)
{
    /// <summary>
    /// The critical check comes first, so a temperature at or above both limits reports Critical
    /// rather than High.
    /// </summary>
    public TemperatureAlert Alert => Temperature >= Critical ? TemperatureAlert.Critical : Temperature >= High ? TemperatureAlert.High : TemperatureAlert.Normal;
}

public sealed class HubTemperature(II2cController controller)
{
    public static byte[] Encode(double celsius)
    {
        // The value must be an exact multiple of 0.25, so 25.3 is rejected while 25.25 passes.
        if (!double.IsFinite(celsius) || celsius is < -256 or > 255.75 || celsius * 4 != Math.Truncate(celsius * 4))
            throw new ArgumentOutOfRangeException(nameof(celsius), "Use -256 to 255.75 °C in 0.25 °C steps.");
        // Quarter degrees are kept as an 11-bit two's-complement value shifted left two bits, sent
        // low byte first. For example, 25.5 gives 102, then 408 (0x198), so the bytes are 0x98,
        // 0x01; -1 gives -4, masked to 0x7FC, shifted to 0x1FF0, so the bytes are 0xF0, 0x1F.
        int code = ((int)(celsius * 4) & 0x7ff) << 2;
        return [(byte)code, (byte)(code >> 8)];
    }
    /// <summary>
    /// Encode is called only for its range and step checks, and the order check rejects a high
    /// limit above critical while allowing them to be equal.
    /// </summary>
    public static void ValidateLimits(double high, double critical)
    { Encode(high); Encode(critical); if (high > critical) throw new ArgumentException("High limit must not exceed critical high."); }
    /// <summary>
    /// Writes the register number and reads length bytes in one transaction; a shorter or longer
    /// reply throws, so callers can index the result without further checks.
    /// </summary>
    static byte[] Read(II2cSequence bus, byte address, byte register, int length, CancellationToken token)
    { var response = bus.Transfer(new I2cTransaction(address, stackalloc[] { register }, length, true), token); if (response.Length != length) throw new InvalidDataException($"Short HUB read at {register:X2}."); return response; }
    /// <summary>
    /// Reads six bytes from register 0 and requires 0x51, 0x18 in the first two and bit 1 set in
    /// the sixth.
    /// </summary>
    static void CheckIdentity(II2cSequence bus, byte address, CancellationToken token)
    { var id = Read(bus, address, 0, 6, token); if (id[0] != 0x51 || id[1] != 0x18 || (id[5] & 0x02) == 0) throw new NotSupportedException("Temperature alerts require an SPD5118 HUB with temperature-sensor capability."); }
    static HubTemperatureSample Sample(II2cSequence bus, byte address, CancellationToken token)
    {
        // Bit 0 of register 26 set means the sensor is disabled, so the sample fails instead of
        // returning a stale temperature.
        if ((Read(bus, address, 26, 1, token)[0] & 1) != 0) throw new InvalidOperationException("HUB temperature sensor is disabled; monitoring cannot report a fresh temperature.");
        var high = Read(bus, address, 28, 2, token); var critical = Read(bus, address, 32, 2, token); var current = Read(bus, address, 49, 3, token);
        // Limits read from the device are validated too, so a HUB holding a high limit above
        // critical makes sampling throw.
        double highLimit = DeviceDecoders.Temperature(high[0], high[1]), criticalLimit = DeviceDecoders.Temperature(critical[0], critical[1]); ValidateLimits(highLimit, criticalLimit);
        return new(DeviceDecoders.Temperature(current[0], current[1]), highLimit, criticalLimit, current[2], DateTimeOffset.Now);
    }
    /// <summary>
    /// The identity check is optional here, but SetLimitsAsync always performs it before writing.
    /// </summary>
    public Task<HubTemperatureSample> ReadAsync(byte address, bool verifyIdentity, CancellationToken token) => controller.RunSequenceAsync((bus, ct) => { if (verifyIdentity) CheckIdentity(bus, address, ct); return Sample(bus, address, ct); }, token);
    public Task<HubTemperatureSample> SetLimitsAsync(byte address, double high, double critical, CancellationToken token)
    {
        // Arguments are validated before any bus work, so bad input never starts a sequence.
        ValidateLimits(high, critical); return controller.RunSequenceAsync((bus, ct) =>
        {
            CheckIdentity(bus, address, ct);
            // The old raw values are read before writing, both to keep their reserved bits and to
            // restore them on failure.
            var oldHigh = Read(bus, address, 28, 2, ct); var oldCritical = Read(bus, address, 32, 2, ct);
            var newHigh = Encode(high); var newCritical = Encode(critical);
            Preserve(newHigh, oldHigh); Preserve(newCritical, oldCritical);
            void Write(byte reg, byte[] value, CancellationToken cancellation) => bus.Transfer(new I2cTransaction(address, stackalloc[] { reg, value[0], value[1] }, 0, false), cancellation);
            try
            {
                Write(28, newHigh, ct); Write(32, newCritical, ct);
                // A readback mismatch throws inside the try, so it also triggers the restore
                // below.
                if (!Read(bus, address, 28, 2, ct).SequenceEqual(newHigh) ||
                    !Read(bus, address, 32, 2, ct).SequenceEqual(newCritical))
                    throw new InvalidOperationException("HUB limits did not read back correctly; check write protection.");
                // A failure in this final sample, such as a disabled sensor, also rolls the limits
                // back even though the writes verified.
                return Sample(bus, address, ct);
            }
            catch (Exception write)
            {
                try
                {
                    // CancellationToken.None keeps a cancelled operation from also stopping the
                    // restore.
                    Write(28, oldHigh, CancellationToken.None); Write(32, oldCritical, CancellationToken.None);
                    if (!Read(bus, address, 28, 2, CancellationToken.None).SequenceEqual(oldHigh) ||
                        !Read(bus, address, 32, 2, CancellationToken.None).SequenceEqual(oldCritical))
                        throw new InvalidOperationException("Original limits failed verification.");
                }
                catch (Exception restore) { throw new HubLimitRestoreException(write, restore); }
                // When the restore verifies, the original failure is rethrown unchanged.
                throw;
            }
        }, token);
    }
    /// <summary>
    /// Encode leaves bits 0–1 of the low byte and bits 5–7 of the high byte clear, so OR-ing in the
    /// old bits keeps what the device held there.
    /// </summary>
    internal static void Preserve(byte[] next, byte[] old)
    { next[0] |= (byte)(old[0] & 0x03); next[1] |= (byte)(old[1] & 0xe0); }
}
/// <summary>
/// The message joins both failures, and the restore failure becomes the inner exception.
/// </summary>
public sealed class HubLimitRestoreException(Exception operation, Exception restore)
    : Exception("HUB limit update failed and restoration could not be verified. Read the limits again after reconnecting. " + operation.Message + " Restoration: " + restore.Message, restore);
