/*
 * Builds and decodes block transfers for RCD register access. ReadRequest sends a six-byte command
 * naming channel, page and register and expects six bytes back, which Decode checks and turns into
 * a status and a 32-bit value. WriteRequest packs a 1-, 2- or 4-byte value behind a width-specific
 * opcode. RcdAccess runs both through II2cController.TransferAsync.
 */
using System.Buffers.Binary;
namespace Calroria.Ctc.Core;
public record RcdReadout(uint Value, byte Status, string Raw)
{
    public string ValueHex => $"0x{Value:X8}";
}
public sealed class RcdAccess(II2cController controller)
{
    public static I2cTransaction ReadRequest(byte address, byte channel, byte page, byte register)
    {
        Validate(channel);
        // Byte 1 counts the four bytes after it; byte 2 stays zero.
        return new I2cTransaction(address, [0xC2, 0x04, 0x00, channel, page, register], 6, true);
    }
    public static I2cTransaction WriteRequest(byte address, byte channel, byte page, byte register, int width, uint value)
    {
        Validate(channel);
        // Because "and" binds tighter than "or", this rejects values below 1 and values above 2
        // other than 4, so 3 fails.
        if (width is < 1 or > 2 and not 4) throw new ArgumentOutOfRangeException(nameof(width), "Choose 1, 2 or 4 bytes.");
        if ((width == 1 && value > 0xFF) || (width == 2 && value > 0xFFFF))
            throw new ArgumentOutOfRangeException(nameof(value), "Value does not fit the selected write width.");
        var data = new byte[6 + width];
        data[0] = width switch { 1 => 0xC6, 2 => 0xCA, _ => 0xCE };
        // The count is the number of bytes after it, 4 + width; a 2-byte write gives 6.
        data[1] = (byte)(4 + width);
        data[3] = channel; data[4] = page; data[5] = register;
        // Least significant byte first: 0x1234 at width 2 becomes 34 12.
        for (int i = 0; i < width; i++) data[6 + i] = (byte)(value >> (8 * i));
        return new I2cTransaction(address, data);
    }
    public static RcdReadout Decode(byte[] response)
    {
        if (response.Length != 6 || response[0] != 5)
            throw new InvalidDataException($"Invalid RCD block response: {HexInput.Format(response)}. Expected count 05, status and four data bytes (PEC disabled).");
        // Only bit 0x10 of the status stops decoding; other status bits pass through in
        // RcdReadout.Status.
        if ((response[1] & 0x10) != 0) throw new InvalidOperationException($"RCD internal target abort (status 0x{response[1]:X2}).");
        // Data bytes 2–5 are read little-endian, the same order WriteRequest uses.
        return new RcdReadout(BinaryPrimitives.ReadUInt32LittleEndian(response.AsSpan(2)), response[1], HexInput.Format(response));
    }
    static void Validate(byte channel)
    { if (channel > 0xF) throw new ArgumentOutOfRangeException(nameof(channel), "RCD channel/function must be 0 through F."); }
    public async Task<RcdReadout> ReadAsync(byte address, byte channel, byte page, byte register, CancellationToken token) =>
        Decode(await controller.TransferAsync(ReadRequest(address, channel, page, register), token));
    public async Task WriteAsync(byte address, byte channel, byte page, byte register, int width, uint value, CancellationToken token) =>
        await controller.TransferAsync(WriteRequest(address, channel, page, register, width, value), token);
}
