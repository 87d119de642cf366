/*
 * Validates an I²C request on construction, so every instance holds a legal address, bounded phase
 * sizes and a consistent repeated-start choice.
 */
namespace Calroria.Ctc.Core;

/// <summary>A 7-bit request whose write and read phases share one I²C controller session.</summary>
public sealed class I2cTransaction
{
    public byte Address { get; }
    public ReadOnlyMemory<byte> WriteBytes { get; }
    public int ReadCount { get; }
    public bool RepeatedStart { get; }

    public I2cTransaction(byte address, ReadOnlySpan<byte> write, int readCount = 0, bool repeatedStart = false)
    {
        if (address is < 0x08 or > 0x77) throw new ArgumentOutOfRangeException(nameof(address), "Use a non-reserved 7-bit address from 0x08 to 0x77.");
        // Both phases are capped at 4,096 bytes, and an overlong write is reported under the
        // readCount parameter name.
        if (readCount is < 0 or > 4096 || write.Length > 4096) throw new ArgumentOutOfRangeException(nameof(readCount), "Transfer limit is 4,096 bytes per phase.");
        if (write.IsEmpty && readCount == 0) throw new ArgumentException("Enter bytes to write or a nonzero read count.");
        if (repeatedStart && (write.IsEmpty || readCount == 0)) throw new ArgumentException("Repeated start requires both write bytes and a read count.");
        Address = address;
        // The bytes are copied to an owned array, so later changes to the caller's buffer don't
        // affect this request.
        WriteBytes = write.ToArray();
        ReadCount = readCount;
        RepeatedStart = repeatedStart;
    }
}
