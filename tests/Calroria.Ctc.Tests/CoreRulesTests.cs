/*
 * Unit tests for the core rules that need no hardware. They cover CSV round trips of captures,
 * JEDEC ID lookup, hex parsing and I2C transaction limits. They also cover the rolling measurement
 * history, merging a partial PMIC ADC refresh, hub temperature encoding, and building and decoding
 * RCD block requests.
 */
using Calroria.Ctc.Core;

namespace Calroria.Ctc.Tests;

public class CoreRulesTests
{
    /// <summary>
    /// The fixed timestamp carries a +01:00 offset, so the round trip must keep the offset as well
    /// as the instant.
    /// </summary>
    static CaptureDocument Capture(params CaptureRecord[] records) =>
        new(Guid.NewGuid(), new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.FromHours(1)), records);

    [Fact]
    public void CaptureCsvWritesAndReadsBackTheSameCapture()
    {
        // The first record packs quotes, a comma, a CRLF line break and an en dash into one field.
        // The second starts with "=" and has "@x" in Details, so writing has to escape
        // formula-like text.
        var capture = Capture(new("HUB", "0x50", "t", "Device type", "0x5118", "", "00–01", "Read", "a \"quoted\", multi\r\nline"),
            new("Formula", "", "", "=SUM(A1)", "-5", Details: "@x"));
        var text = CaptureCsv.Write(capture);
        Assert.Contains("\"'=SUM(A1)\"", text);
        var read = CaptureCsv.Read(text);
        Assert.Equal(capture.Id, read.Id);
        Assert.Equal(capture.CapturedAt, read.CapturedAt);
        Assert.Equal(capture.Records, read.Records);
    }

    [Fact]
    public void CaptureCsvRefusesForeignMixedAndMalformedText()
    {
        // CSV text without the capture header is refused.
        Assert.Throws<InvalidDataException>(() => CaptureCsv.Read("a,b\r\n1,2\r\n"));
        var first = CaptureCsv.Write(Capture(new CaptureRecord("S", "", "", "n", "v")));
        var second = CaptureCsv.Write(Capture(new CaptureRecord("S", "", "", "n", "v")));
        // The second line of another capture's text, which has a different Id, is appended, so
        // rows mixed from two captures are refused.
        Assert.Throws<InvalidDataException>(() => CaptureCsv.Read(first + second.Split("\r\n")[1] + "\r\n"));
        // Text after a closing quote is rejected.
        Assert.Throws<InvalidDataException>(() => CaptureCsv.Read(first.Replace("\"n\"", "\"n\"x")));
        // A quote left open at the end of the text is rejected.
        Assert.Throws<InvalidDataException>(() => CaptureCsv.Read(first.TrimEnd() + ",\"open"));
        // Writing a capture with no records is refused.
        Assert.Throws<InvalidDataException>(() => CaptureCsv.Write(new(Guid.NewGuid(), DateTimeOffset.Now, [])));
    }

    [Fact]
    public void JedecManufacturerNamesKnownIdsAndFlagsBadOnes()
    {
        var idt = JedecManufacturer.Decode(0x80, 0xB3);
        Assert.Equal(JedecIdStatus.Known, idt.Status);
        Assert.Equal("IDT", idt.DisplayName);
        Assert.Equal("Montage Technology Group", JedecManufacturer.Decode(0x86, 0x32).Manufacturer);
        // Only the top bit of the second byte differs from the known IDT pair, and that is enough
        // to give InvalidParity.
        Assert.Equal(JedecIdStatus.InvalidParity, JedecManufacturer.Decode(0x80, 0x33).Status);
        Assert.Equal(JedecIdStatus.Reserved, JedecManufacturer.Decode(0x80, 0x7F).Status);
        Assert.Equal(JedecIdStatus.Unknown, JedecManufacturer.Decode(0xFE, 0x01).Status);
    }

    [Fact]
    public void HexInputAndTransactionsRefuseBadInput()
    {
        // "0x" prefixes, commas, spaces and tabs are all accepted, in either letter case.
        Assert.Equal(new byte[] { 0x0A, 0xFF, 0x00 }, HexInput.Bytes("0x0a, ff\t00"));
        // "100" does not fit in one byte.
        Assert.Throws<FormatException>(() => HexInput.Byte("100"));
        // "g1" is not hex.
        Assert.Throws<FormatException>(() => HexInput.Byte("g1"));
        Assert.Throws<FormatException>(() => HexInput.Address("78"));
        // 0x07 is below the accepted address range.
        Assert.Throws<ArgumentOutOfRangeException>(() => new I2cTransaction(0x07, [0], 1));
        // A read count of 4097 is over the limit, so 4096 is the largest accepted count.
        Assert.Throws<ArgumentOutOfRangeException>(() => new I2cTransaction(0x50, [0], 4097));
        // A transaction with nothing to write is refused.
        Assert.Throws<ArgumentException>(() => new I2cTransaction(0x50, [], 0));
        // Asking for a repeated start while reading zero bytes is refused.
        Assert.Throws<ArgumentException>(() => new I2cTransaction(0x50, [0], 0, true));
    }

    [Fact]
    public void MeasurementHistoryKeepsAnHourInOrderAndWritesCsv()
    {
        var history = new MeasurementHistory();
        var start = new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
        history.Add("T", start, 20);
        history.Add("T", start.AddMinutes(30), 21.5, "High", 50, 60);
        // The window runs 10 minutes back from 12:30, so only the 12:30 point is returned.
        Assert.Single(history.Read("T", start.AddMinutes(30), TimeSpan.FromMinutes(10)));
        // Timestamps must not go backwards: 12:10 comes after a 12:30 point.
        Assert.Throws<ArgumentException>(() => history.Add("T", start.AddMinutes(10), 1));
        // The value is null and the quality text gives the reason. At 13:01 the 12:00 point is
        // more than an hour old.
        history.Add("T", start.AddMinutes(61), null, "Invalid zero code");
        var all = history.Read("T", start.AddMinutes(61), TimeSpan.FromHours(2));
        // Even with a two-hour window, only 12:30 and 13:01 come back, because the 12:00 point was
        // dropped when the 13:01 point was added.
        Assert.Equal([21.5, null], all.Select(p => p.Value));
        // Text fields and the round-trip timestamp are quoted, and numbers are not. Segment is 0,
        // and the limits follow the quality column.
        Assert.Equal("timestamp,target,channel,unit,value,quality,segment,high_limit,critical_high_limit\r\n" +
            "\"2026-01-01T12:30:00.0000000+00:00\",\"HUB\",\"T\",\"°C\",21.5,\"High\",0,50,60\r\n",
            MeasurementHistory.Csv("HUB", "T", "°C", all.Take(1)));
    }

    [Fact]
    public void PmicPartialRefreshMergesOnlyTheAppliedSelection()
    {
        IReadOnlyList<PmicMeasurement> previous = [new("SWA", 0, 10, 15, 1), new("VBIAS", 7, 40, 25)];
        var update = new PmicAdcUpdate(0x80 | (5 << 3), 0x30, [2, 3, 4, 5], DateTimeOffset.Now);
        var merged = PmicPartialRefresh.Merge(previous, update);
        // Selections 0 and 7 are kept, 1–3 are added for the currents, and 5 is added for the
        // voltage. The result stays sorted.
        Assert.Equal([0, 1, 2, 3, 5, 7], merged.Select(m => (int)m.Selection));
        // Selection 0 keeps its old voltage, while its current becomes 2.
        Assert.Equal((byte)10, merged[0].VoltageRaw);
        Assert.Equal([2, 3, 4, 5], merged.Take(4).Select(m => (int)m.CurrentRaw!));
        Assert.Equal(new PmicMeasurement("VIN_BULK", 5, 0x30, 70, null), merged[4]);
        // Without the 0x80 bit (0x28), nothing is merged and the same list instance comes back.
        Assert.Same(previous, PmicPartialRefresh.Merge(previous, update with { AdcControl = 0x28 }));
        // A current array that does not have four entries is invalid.
        Assert.Throws<InvalidDataException>(() => PmicPartialRefresh.Merge(previous, update with { Currents = [1] }));
    }

    [Fact]
    public void HubTemperatureEncodesQuarterDegreesAndValidatesLimits()
    {
        // 25 °C encodes as 0x0190 = 400, which is 16 counts per degree, low byte first.
        Assert.Equal(new byte[] { 0x90, 0x01 }, HubTemperature.Encode(25));
        // -0.25 °C is -4 counts. Within the low 13 bits that is 0x1FFC, and decoding it gives
        // -0.25 back.
        Assert.Equal(new byte[] { 0xFC, 0x1F }, HubTemperature.Encode(-0.25));
        Assert.Equal(-0.25, DeviceDecoders.Temperature(0xFC, 0x1F));
        // 25.1 is not a multiple of 0.25.
        Assert.Throws<ArgumentOutOfRangeException>(() => HubTemperature.Encode(25.1));
        Assert.Throws<ArgumentOutOfRangeException>(() => HubTemperature.Encode(256));
        // A high limit above the critical limit is refused.
        Assert.Throws<ArgumentException>(() => HubTemperature.ValidateLimits(80, 70));
    }

    [Fact]
    public void RcdAccessBuildsBlockRequestsAndRefusesBadResponses()
    {
        var read = RcdAccess.ReadRequest(0x58, 2, 1, 0x40);
        // The three location arguments become bytes 3–5 after a command byte, a count byte and a
        // zero.
        Assert.Equal(new byte[] { 0xC2, 4, 0, 2, 1, 0x40 }, read.WriteBytes.ToArray());
        // The response is six bytes read after a repeated start.
        Assert.Equal((6, true), (read.ReadCount, read.RepeatedStart));
        var write = RcdAccess.WriteRequest(0x58, 2, 1, 0x40, 2, 0xBEEF);
        // Writing two bytes uses a different command byte and raises the count from 4 to 6. 0xBEEF
        // is appended low byte first.
        Assert.Equal(new byte[] { 0xCA, 6, 0, 2, 1, 0x40, 0xEF, 0xBE }, write.WriteBytes.ToArray());
        Assert.Equal(0, write.ReadCount);
        // A width of 3 is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => RcdAccess.WriteRequest(0x58, 0, 0, 0, 3, 1));
        // 0x100 does not fit in a width of 1.
        Assert.Throws<ArgumentOutOfRangeException>(() => RcdAccess.WriteRequest(0x58, 0, 0, 0, 1, 0x100));
        // 0x10 is too large for the first location argument.
        Assert.Throws<ArgumentOutOfRangeException>(() => RcdAccess.ReadRequest(0x58, 0x10, 0, 0));
        // Bytes 2–5 are read as a little-endian value: 78 56 34 12 gives 0x12345678.
        Assert.Equal(0x12345678u, RcdAccess.Decode([5, 0, 0x78, 0x56, 0x34, 0x12]).Value);
        // A first byte of 4 instead of 5 marks a malformed response.
        Assert.Throws<InvalidDataException>(() => RcdAccess.Decode([4, 0, 0, 0, 0, 0]));
        // A nonzero second byte throws InvalidOperationException, not a data error.
        Assert.Throws<InvalidOperationException>(() => RcdAccess.Decode([5, 0x10, 0, 0, 0, 0]));
    }
}
