namespace Calroria.Ctc.Core;

/// <summary>One physical USB I²C controller visible in this process.</summary>
public record ControllerInfo(uint Index, string Product, string Serial, BusCapabilities Capabilities);

/// <summary>A responding seven-bit address and the honest description we can derive.</summary>
public record DiscoveredDevice(byte Address, string Category)
{
    /// <summary>
    /// Two uppercase hex digits, so 10 shows as "0x0A".
    /// </summary>
    public string AddressText => $"0x{Address:X2}";

    /// <summary>Address-based classification, never presented as a confirmed device identity.</summary>
    public static string Classify(byte address) => address switch
    {
        >= 0x50 and <= 0x57 => "HUB / SPD",
        >= 0x58 and <= 0x5F => "RCD",
        >= 0x48 and <= 0x4F => "PMIC",
        0x22 or 0x23 => "GPIO",
        >= 0x10 and <= 0x17 or >= 0x30 and <= 0x37 => "Temperature sensor",
        _ => "Unclassified",
    };

    /// <summary>
    /// The same text for every device: a scan records only an acknowledge, never a read identity.
    /// </summary>
    public string Evidence => "ACK received · type inferred from address";
}
