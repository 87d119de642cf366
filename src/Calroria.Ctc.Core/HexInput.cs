/*
 * Parses typed hexadecimal bytes and 7-bit I2C addresses, and formats byte spans as hex text or as
 * dumps of 16 bytes per line.
 */
using System.Globalization;

namespace Calroria.Ctc.Core;

public static class HexInput {
    public static byte Byte(string input) {
        // Accepts one or two hex digits after trimming and removing an optional 0x prefix. "0x1F"
        // gives 31, while "", "0x" or "1FF" throw FormatException.
        var value = input.Trim(); if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) value = value[2..];
        if (value.Length is > 2 or 0 || !byte.TryParse(value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var result))
            throw new FormatException("'" + input + "' is not a hexadecimal byte (00–FF).");
        return result;
    }

    public static byte Address(string input) {
        var result = Byte(input);
        if (result is < 0x08 or > 0x77) throw new FormatException("Use a 7-bit address from 08 to 77 (hexadecimal).");
        return result;
    }

    /// <summary>
    /// Tokens are split on spaces, commas, tabs and line breaks, so "0x01, 2" gives [1, 2] and
    /// empty input gives an empty array.
    /// </summary>
    public static byte[] Bytes(string input) => input.Split([' ', ',', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(Byte).ToArray();
    public static string Format(ReadOnlySpan<byte> bytes) => string.Join(" ", bytes.ToArray().Select(b => b.ToString("X2")));
    /// <summary>
    /// Each line starts with a four-digit hex offset, so 20 bytes produce lines beginning 0000 and
    /// 0010.
    /// </summary>
    public static string Dump(ReadOnlySpan<byte> bytes) => string.Join(Environment.NewLine, bytes.ToArray().Chunk(16).Select((line, index) => $"{index * 16:X4}   {Format(line)}"));
}
