/*
 * Defines the readout records and the decoders that turn raw HUB, SPD and PMIC register bytes into
 * named, formatted fields, each tagged with its source register. Hub and Spd check the snapshot
 * length and read fixed offsets, while Pmic looks registers up by address. Temperature and
 * KeyToName are shared helpers for signed temperature words and lookup tables.
 */
using System.Runtime.CompilerServices;

namespace Calroria.Ctc.Core;

/// <summary>One decoded device reading with its raw data.</summary>
public record ReadoutField(string Name, string Value, string Register);

/// <summary>
/// Fields and RawData apply to every kind. Measurements defaults to an empty array, and
/// DeviceReader sets TemperatureSample only for a HUB whose sensor is enabled.
/// </summary>
public record DeviceReadout(
    string Name, byte Address, DateTimeOffset CapturedAt,
    IReadOnlyList<ReadoutField> Fields, string RawData) {
    public IReadOnlyList<PmicMeasurement> Measurements { get; init; } = Array.Empty<PmicMeasurement>();
    public PmicState PmicState { get; init; }
    public HubTemperatureSample? TemperatureSample { get; init; }
}

/// <summary>HUB, PMIC and SPD register decoders.</summary>
public static class DeviceDecoders {
    public static IReadOnlyList<ReadoutField> Hub(byte[] data) {
        if (data.Length != 64) throw new ArgumentException("HUB snapshot requires exactly 64 bytes.");
        string Hex(int index) => $"0x{data[index]:X2}";
        string Temp(int index) => $"{Temperature(data[index], data[index + 1]):F2} °C";
        var vendor = JedecManufacturer.Decode(data[3], data[4]);
        var fields = new List<ReadoutField>(11) {
            new("Device type", $"0x{data[0]:X2}{data[1]:X2}", "00–01"), new("Revision register", Hex(2), "02"),
            new("Manufacturer", vendor.DisplayName, "03–04"), new("JEDEC vendor ID", vendor.Details, "03–04"),
            new("Capabilities", $"HUB: {((data[5] & 1) != 0 ? "yes" : "no")} · temperature: {((data[5] & 2) != 0 ? "yes" : "no")}", "05"), new("Recovery configuration (raw)", Hex(6), "06"),
            new("I2C configuration / page", $"{Hex(11)} / {data[11] & 0b111}", "0B"), new("NVM write protection", $"{Hex(12)} {Hex(13)}", "0C–0D"),
            new("Pull-up selection", (data[14] & 0b0010_0000) == 0 ? "Internal" : "External", "0E"), new("Temperature sensor", (data[26] & 1) == 0 ? "Enabled" : "Disabled", "1A"),
            new("Interrupt enable (raw)", Hex(27), "1B")
        };
        // The six temperature fields are added whenever byte 1 is 24 (0x18), whatever the enable
        // bit in register 0x1A says.
        if (data[1] == 24) fields.AddRange([new("Current temperature", Temp(49), "31–32"), new("High limit", Temp(28), "1C–1D"), new("Low limit", Temp(30), "1E–1F"), new("Critical high", Temp(32), "20–21"), new("Critical low", Temp(34), "22–23"), new("Temperature status (raw)", Hex(51), "33")]);
        return fields;
    }

    /// <summary>
    /// Reads the two bytes as a little-endian word and keeps bits 12:2 as an 11-bit
    /// two's-complement count of 0.25 °C steps. For example, low 0x90 with high 0x01 gives 0x190
    /// &gt;&gt; 2 = 100, which is 25.0 °C. Low 0xFC with high 0x1F gives 0x7FF, and subtracting
    /// 0x800 leaves -1, which is -0.25 °C.
    /// </summary>
    public static double Temperature(byte low, byte high) {
        var raw = ((high << 8) | low) >> 2 & 0x7FF;
        if ((raw & 0x400) != 0) raw -= 0x800;
        return raw * .25;
    }

    /// <summary>
    /// Registers 0x08–0x0F, 0x30–0x33 and 0x3B–0x3D must all be present, because the dictionary
    /// indexer throws KeyNotFoundException for a missing key.
    /// </summary>
    public static IReadOnlyList<ReadoutField> Pmic(IReadOnlyDictionary<byte, byte> registers) {
        byte R(byte address) => registers[address];
        var divider = (R(0x30) & 0b0111_1000) >> 3;
        // Bits 6:3 of register 0x30 pick the ADC step: 7 gives 25 mV, 5 gives 70 mV and any other
        // value gives 15 mV. For example, 0x30 = 0xA8 gives selection 5 with the ADC enabled, so
        // 0x31 = 44 reads 3,080 mV.
        var multiplier = divider == 7 ? 25 : divider == 5 ? 70 : 15;
        var vendor = JedecManufacturer.Decode(R(0x3C), R(0x3D));
        var fields = new List<ReadoutField>();
        for (byte address = 0x08; address <= 0x0B; address++) fields.Add(new($"Status register {address:X2}", $"0x{R(address):X2}", $"{address:X2}"));
        // Registers 0x0C–0x0F become SWA–SWD at 125 mA per count, so a value of 16 shows 2,000 mA.
        // The N0 grouping follows the current culture.
        for (byte address = 0x0C; address <= 0x0F; address++) fields.Add(new($"SW{(char)('A' + address - 0x0C)} current", $"{R(address) * 125:N0} mA", $"{address:X2}"));
        fields.AddRange([new("ADC enabled", (R(0x30) & 0x80) != 0 ? "Yes" : "No", "30"), new("ADC selection", divider.ToString(), "30"), new("ADC measurement", $"{R(0x31) * multiplier:N0} mV", "31"), new("Regulator enable (raw)", $"0x{R(0x32):X2}", "32"), new("Temperature register (raw)", $"0x{R(0x33):X2}", "33"), new("Revision", $"{(R(0x3B) & 0x30) >> 4}.{(R(0x3B) & 0b1110) >> 1}", "3B"), new("Manufacturer", vendor.DisplayName, "3C–3D"), new("JEDEC vendor ID", vendor.Details, "3C–3D")]);
        return fields;
    }

    public static IReadOnlyList<ReadoutField> Spd(byte[] data) {
        if (data.Length != 8) throw new ArgumentException("SPD baseline decoder requires exactly eight bytes.");
        var protocol = data[2] switch {
            0x10 => "LPDDR4 SDRAM", 0x11 => "LPDDR4X SDRAM", 0x12 => "DDR5 SDRAM", 0x13 => "LPDDR5 SDRAM",
            0x14 => "DDR5 NVDIMM-P", 0x15 => "LPDDR5X SDRAM", _ => $"Unknown (0x{data[2]:X2})"
        };
        var capacity = new ReadoutField("SPD capacity", DeviceDecoders.KeyToName((data[0] & 0b0111_0000) >> 4, "Undefined", "256 bytes", "512 bytes", "1,024 bytes", "2,048 bytes"), "00");
        // Bit 7 adds 16 to the low nibble, so 0x85 gives beta level 21 together with capacity key
        // 0 (Undefined).
        var betaLevel = new ReadoutField("Beta level", ((data[0] & 0b0000_1111) + ((data[0] & 0b1000_0000) != 0 ? 16 : 0)).ToString(), "00");
        var encoding = new ReadoutField("Encoding / additions", $"{data[1] >> 4} / {data[1] & 0b1111}", "01");
        var protocolField = new ReadoutField("Protocol", protocol, "02");
        var hybridMedia = (data[3] >> 4) switch { 0 => "Not hybrid", 9 => "NVDIMM-N hybrid", 10 => "NVDIMM-P hybrid", _ => "Reserved" };
        return [capacity, betaLevel, encoding, protocolField, new("Hybrid media", hybridMedia, "03"),
            new("Module type", KeyToName(data[3] & 0b1111, "Reserved", "RDIMM", "UDIMM", "SODIMM", "LRDIMM", "CUDIMM", "CSODIMM", "MRDIMM", "CAMM2", "SOCAMM2", "DDIMM", "Solder down"), "03"),
            new("Die package", KeyToName(data[4] >> 5, "1 die, monolithic", "2 die, dual-die", "2 die, 2H 3DS", "4 die, 4H 3DS", "8 die, 8H 3DS", "16 die, 16H 3DS"), "04"),
            new("Density per die", KeyToName(data[4] & 0b1_1111, "Not defined", "4 Gb", "8 Gb", "12 Gb", "16 Gb", "24 Gb", "32 Gb", "48 Gb", "64 Gb"), "04"),
            new("Column address bits", KeyToName(data[5] >> 5, "10", "11"), "05"), new("Row address bits", KeyToName(data[5] & 0b1_1111, "16", "17", "18"), "05"),
            new("SDRAM width", KeyToName(data[6] >> 5, "x4", "x8", "x16", "x32"), "06"), new("Bank group encoding (raw)", (data[7] >> 5).ToString(), "07[7:5]"),
            new("Banks per group", KeyToName(data[7] & 0b111, "1", "2", "4"), "07")];
    }

    /// <summary>
    /// Keys past the end of the table become "Reserved (n)", so module types 12–15 read "Reserved
    /// (12)" through "Reserved (15)". Every caller passes a masked, non-negative key.
    /// </summary>
    internal static string KeyToName(int key, params string[] values) => key >= values.Length ? $"Reserved ({key})" : values[key];
}
