/*
 * Edits an RCD location as hex text fields and reads or writes it through an RcdAccess built on
 * the supplied II2cController. Both commands run inside owner.RunAsync, are enabled by
 * owner.CanUseHardware, and log an OK entry when they finish. A read stores a CaptureRecord for
 * export; a later read, write or Invalidate call prefixes its Quality with "Stale; " until the
 * next read replaces it. SavePage and LoadPage copy every field, that record included, to and from
 * an RcdPage.
 */
using System.Globalization;
using Calroria.Ctc.Core;

namespace Calroria.Ctc.Desktop;

/// <summary>RCD page: reads and writes registers by channel, page and register.</summary>
public sealed class RcdViewModel : ObservableModel
{
    private readonly RcdAccess rcd;
    /// <summary>
    /// Defaults are hex text: address 58, channel 0, page and register 00, value 00 and a one-byte
    /// width.
    /// </summary>
    private string address = "58";
    private string channel = "0";
    private string page = "00";
    private string register = "00";
    private string writeValue = "00";
    private string width = "1";
    private string result = "Read or write a register by channel, page and register.";
    private string captured = "No register read yet";

    public RcdViewModel(MainViewModel owner, II2cController controller)
    {
        rcd = new RcdAccess(controller);
        ReadCommand = new AsyncUiCommand(() => owner.RunAsync("Read RCD", async token =>
        {
            await ReadForCaptureAsync(token);
            owner.Log("OK", "Read RCD", $"{Captured} · {Result}");
        }), () => owner.CanUseHardware);
        WriteCommand = new AsyncUiCommand(() => owner.RunAsync("Write RCD", async token =>
        {
            var (target, ch, pg, reg) = Location();
            // Width is a decimal byte count; besides going to WriteAsync, it sets the hex digits
            // of the result message, two per byte.
            if (!int.TryParse(Width, NumberStyles.Integer, CultureInfo.InvariantCulture, out var bytes)) throw new FormatException("Width must be 1, 2 or 4 bytes.");
            var text = Value.Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) text = text[2..];
            // An optional 0x prefix is removed first, so "0x1A" and "1a" both give 26; more than
            // eight hex digits overflow uint and raise the FormatException.
            if (!uint.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var data)) throw new FormatException("'" + Value + "' is not a hexadecimal value (up to 8 digits).");
            // All input is converted before Invalidate, so bad text throws without marking the
            // last read stale; once a write is attempted, the old reading counts as stale even if
            // the write fails.
            Invalidate();
            await rcd.WriteAsync(target, ch, pg, reg, bytes, data, token);
            // Example: width 2 and data 0x12 format with "X4" as "Wrote 0x0012 · 2 byte(s)".
            Result = $"Wrote 0x{data.ToString("X" + bytes * 2, CultureInfo.InvariantCulture)} · {bytes} byte(s) · read to verify";
            owner.Log("OK", "Write RCD", $"0x{target:X2} · channel {ch:X} · page {pg:X2} · register {reg:X2} · {Result}");
        }), () => owner.CanUseHardware);
    }

    public string Address { get => address; set => Set(ref address, value); }
    public string Channel { get => channel; set => Set(ref channel, value); }
    public string Page { get => page; set => Set(ref page, value); }
    public string Register { get => register; set => Set(ref register, value); }
    public string Value { get => writeValue; set => Set(ref writeValue, value); }
    public string Width { get => width; set => Set(ref width, value); }
    public string Result { get => result; private set => Set(ref result, value); }
    public string Captured { get => captured; private set => Set(ref captured, value); }
    public CaptureRecord? CaptureRow { get; private set; }
    public AsyncUiCommand ReadCommand { get; }
    public AsyncUiCommand WriteCommand { get; }

    private (byte Address, byte Channel, byte Page, byte Register) Location() =>
        (HexInput.Address(Address), HexInput.Byte(Channel), HexInput.Byte(Page), HexInput.Byte(Register));

    public async Task ReadForCaptureAsync(CancellationToken token)
    {
        var (target, ch, pg, reg) = Location();
        Invalidate();
        RcdReadout readout = await rcd.ReadAsync(target, ch, pg, reg, token);
        // Taken once the read completes and used both for the display time and for the ISO 8601
        // "O" timestamp in the record.
        var at = DateTimeOffset.Now;
        Result = $"{readout.ValueHex} · status 0x{readout.Status:X2} · raw {readout.Raw}";
        Captured = $"0x{target:X2} · channel {ch:X} · page {pg:X2} · register {reg:X2} · read {at:HH:mm:ss}";
        CaptureRow = new CaptureRecord("RCD", $"0x{target:X2}", at.ToString("O"), $"Channel {ch:X} page {pg:X2} register {reg:X2}", readout.ValueHex, "", $"{reg:X2}", "Read", $"status=0x{readout.Status:X2}; raw={readout.Raw}");
    }

    public void Invalidate()
    {
        // Works at most once per reading: with no record, or one already starting with "Stale;",
        // nothing changes and Captured keeps its text.
        if (CaptureRow is null || CaptureRow.Quality.StartsWith("Stale;")) return;
        CaptureRow = CaptureRow with { Quality = "Stale; " + CaptureRow.Quality };
        Captured = "Previous read · stale; read again to refresh";
    }

    public void ClearReadings(string reason)
    {
        CaptureRow = null;
        Result = reason;
        Captured = reason;
    }

    public RcdPage SavePage() => new(Address, Channel, Page, Register, Value, Width, Result, Captured, CaptureRow);

    /// <summary>
    /// Values go through the property setters, so each changed one raises PropertyChanged;
    /// CaptureRow has no notification.
    /// </summary>
    public void LoadPage(RcdPage saved)
    {
        Address = saved.Address;
        Channel = saved.Channel;
        Page = saved.Page;
        Register = saved.Register;
        Value = saved.Value;
        Width = saved.Width;
        Result = saved.Result;
        Captured = saved.Captured;
        CaptureRow = saved.Record;
    }
}
