/*
 * Decodes a two-byte JEDEC manufacturer ID into a bank, code, parity status and name. Decode
 * checks for reserved codes first, then odd parity of both full bytes, then looks up the name in a
 * table loaded once from an embedded JSON resource. The returned record formats the raw bytes and
 * status for display.
 */
using System.Numerics;
using System.Text.Json;

namespace Calroria.Ctc.Core;

public sealed record JedecManufacturerId(byte ContinuationByte, byte IdentityByte, JedecIdStatus Status, string? Manufacturer)
{
    /// <summary>
    /// Bit 7 is the parity bit, so it is masked off here and in IdentityCode.
    /// </summary>
    public int ContinuationCount => ContinuationByte & 0x7f;
    public int BankNumber => ContinuationCount + 1;
    public int IdentityCode => IdentityByte & 0x7f;
    /// <summary>
    /// Both bytes appear as two hex digits each, so 0x01 and 0x02 give "0x0102".
    /// </summary>
    public string Raw => $"0x{ContinuationByte:X2}{IdentityByte:X2}";
    public string DisplayName => Status switch
    {
        JedecIdStatus.Known => Manufacturer!,
        JedecIdStatus.InvalidParity => "Invalid JEDEC ID (parity error)",
        JedecIdStatus.Reserved => "Unassigned / reserved JEDEC ID",
        _ => "Unknown manufacturer"
    };
    public string Details => $"{Raw} · bank {BankNumber}, code 0x{IdentityCode:X2} · " +
        (Status == JedecIdStatus.InvalidParity ? "invalid odd parity" : Status == JedecIdStatus.Reserved ? "reserved code" : "odd parity valid");
}

/// <summary>Decodes JEDEC manufacturer IDs against the JEDEC JEP106 manufacturer list.</summary>
public static class JedecManufacturer
{
    static readonly Lazy<string?[]> Names = new(LoadNames);
    public static JedecManufacturerId Decode(byte continuationByte, byte identityByte)
    {
        int bank = continuationByte & 0x7f;
        int code = identityByte & 0x7f;
        // Codes 0 and 127 are reported as Reserved before parity is checked, so a reserved code
        // with bad parity is never marked InvalidParity.
        if (code is 0 or 127)
            return new(continuationByte, identityByte, JedecIdStatus.Reserved, null);
        if (!OddParity(continuationByte) || !OddParity(identityByte))
            return new(continuationByte, identityByte, JedecIdStatus.InvalidParity, null);

        // This pair is named directly and does not use the table. Bank here is the continuation
        // count, so it displays as bank 7.
        string? name = bank == 6 && code == 0x32 ? "Montage Technology Group" : null;
        // Entries are indexed by 256 per continuation count plus the code; continuation 0x01 and
        // identity 0x02 give key 258. A key past the table's end returns Unknown.
        int key = bank * 256 + code;
        if (name is null && key < Names.Value.Length) name = Names.Value[key];
        return new(continuationByte, identityByte, name is null ? JedecIdStatus.Unknown : JedecIdStatus.Known, name);
    }
    static bool OddParity(byte value) => (BitOperations.PopCount(value) & 1) == 1;
    static string?[] LoadNames()
    {
        // The resource is loaded only on first use through Lazy, and a missing resource throws on
        // that first access.
        using var resource = typeof(JedecManufacturer).Assembly.GetManifestResourceStream("Calroria.Ctc.Core.Jep106Manufacturers.json")
            ?? throw new InvalidOperationException("Embedded JEDEC manufacturer data is missing.");
        using var document = JsonDocument.Parse(resource);
        var entries = document.RootElement.GetProperty("manufacturers");
        // JSON nulls stay null, so those slots decode as Unknown rather than Known.
        return entries.EnumerateArray().Select(entry => entry.ValueKind == JsonValueKind.Null ? null : entry.GetString()).ToArray();
    }
}
