/*
 * Serializes a CaptureDocument to 12-column CSV text and rebuilds it from that text. Write puts a
 * fixed header above one row per record, and each row repeats the format tag, the capture id and
 * the capture time. Read runs Parse, then checks the header and each row's metadata. Cell and
 * Decode are a pair: every apostrophe Cell prepends is stripped by Decode, so text values
 * round-trip unchanged. Both directions enforce the same row and character limits.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace Calroria.Ctc.Core;

/// <summary>RFC 4180 capture CSV.</summary>
public static class CaptureCsv {
    public const string Format = "calroria-ctc-capture/1"; public const int MaxRows = 100_000, MaxCharacters = 32_000_000;
    static readonly string[] Header = { "format", "capture_id", "captured_at", "section", "target", "sampled_at", "name", "value", "unit", "register", "quality", "details" };
    /// <summary>
    /// Prepends an apostrophe when the value starts with an apostrophe, tab, CR or LF, or when its
    /// first non-whitespace character is =, +, - or @. It then wraps the value in quotes with inner
    /// quotes doubled. For example, " -5" becomes "' -5" and "'a" becomes "''a", and Decode's
    /// single strip restores both.
    /// </summary>
    static string Cell(string value) {
        var trimmed = value.TrimStart();
        if (value.StartsWith('\'') || value.StartsWith('\t') || value.StartsWith('\r') || value.StartsWith('\n') ||
            (trimmed.Length > 0 && "=+-@".Contains(trimmed[0]))) value = "'" + value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
    static string Decode(string value) => value.StartsWith('\'') ? value[1..] : value;
    public static string Write(CaptureDocument document) {
        // A capture without an identifier or any records is not a valid capture document.
        if (document.Id == Guid.Empty || document.Records.Count is < 1 or > MaxRows) throw new InvalidDataException("Capture must contain 1 to 100,000 records and an identifier.");
        var builder = new StringBuilder(string.Join(',', Header) + "\r\n");
        // The length check runs after each row is appended, so the row that crosses the limit
        // triggers the throw. CapturedAt uses the round-trip "O" format, which Read parses
        // exactly.
        foreach (var r in document.Records) { builder.Append(string.Join(',', new[] { Format, document.Id.ToString(), document.CapturedAt.ToString("O"), r.Section, r.Target, r.SampledAt, r.Name, r.Value, r.Unit, r.Register, r.Quality, r.Details }.Select(Cell))).Append("\r\n"); if (builder.Length > MaxCharacters) throw new InvalidDataException("Capture exceeds the 32 MB text limit."); }
        return builder.ToString();
    }
    public static CaptureDocument Read(string text) {
        if (text.Length > MaxCharacters) throw new InvalidDataException("Capture exceeds the 32 MB text limit.");
        // Leading byte-order mark characters are removed before parsing. The header must match
        // exactly, and at least one record row must follow it.
        var rows = Parse(text.TrimStart('\uFEFF'));
        if (rows.Count < 2 || !rows[0].SequenceEqual(Header)) throw new InvalidDataException("This is not an Calroria capture CSV. Use Save current data or Read devices & save CSV in Captures.");
        var id = Guid.Empty; var capturedAt = DateTimeOffset.MinValue; var records = new List<CaptureRecord>();
        foreach (var raw in rows.Skip(1)) {
            if (raw.Length != Header.Length) throw new InvalidDataException("Capture contains a row with missing or extra columns.");
            // Cells are decoded before they are validated. Every row needs the format tag, a
            // non-empty Guid and an "O" timestamp.
            var row = raw.Select(Decode).ToArray(); if (row[0] != Format || !Guid.TryParse(row[1], out var rowId) || rowId == Guid.Empty || !DateTimeOffset.TryParseExact(row[2], "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out var rowCapturedAt)) throw new InvalidDataException("Unsupported capture version or invalid metadata.");
            // The first record's id and time become the document's, and every later row must equal
            // them.
            if (records.Count == 0) { id = rowId; capturedAt = rowCapturedAt; }
            if (rowId != id || rowCapturedAt != capturedAt) throw new InvalidDataException("Rows from different captures cannot be mixed.");
            records.Add(new CaptureRecord(row[3], row[4], row[5], row[6], row[7], row[8], row[9], row[10], row[11]));
        }
        return new CaptureDocument(id, capturedAt, records);
    }
    /// <summary>
    /// Works as a character-by-character state machine. quoted means inside a quoted field, and
    /// closed means a quoted field just ended, so only a comma or a line break may follow.
    /// rowStarted records that the current row has begun even when every cell so far is empty.
    /// </summary>
    static List<string[]> Parse(string text) {
        var rows = new List<string[]>(); var cells = new List<string>(); var cell = new StringBuilder();
        bool quoted = false, closed = false, rowStarted = false;
        void EndCell() { cells.Add(cell.ToString()); cell.Clear(); closed = false; if (cells.Count > Header.Length) throw new InvalidDataException("Too many CSV columns."); }
        void EndRow() { EndCell(); rows.Add(cells.ToArray()); cells.Clear(); rowStarted = false; if (rows.Count > MaxRows + 1) throw new InvalidDataException("Too many capture records."); }
        for (var i = 0; i < text.Length; i++) {
            var c = text[i]; if (quoted) { if (c == '"') { if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; } else { quoted = false; closed = true; } } else cell.Append(c); continue; }
            // Outside quotes, a CR, an LF or a CRLF pair each end one row. A blank line therefore
            // yields a one-cell row, which Read rejects for its column count.
            if (c == ',') { EndCell(); rowStarted = true; } else if (c is '\n' or '\r') { if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++; EndRow(); }
            else if (c == '"' && cell.Length == 0 && !closed) { quoted = true; rowStarted = true; }
            else if (closed || c == '"') throw new InvalidDataException("Malformed CSV quoting.");
            else { cell.Append(c); rowStarted = true; }
        }
        if (quoted) throw new InvalidDataException("Unterminated CSV field.");
        // Flushes a last row that has no trailing line break. rowStarted catches a final row such
        // as a lone "", whose cell text is empty.
        if (rowStarted || cells.Count > 0 || cell.Length > 0) EndRow();
        return rows;
    }
}
