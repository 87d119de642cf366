/*
 * Immutable records group named captured values under one document id and capture timestamp.
 */
namespace Calroria.Ctc.Core;

public sealed record CaptureRecord(
    string Section,
    string Target,
    string SampledAt,
    string Name,
    string Value,
    string Unit = "",
    string Register = "",
    string Quality = "",
    string Details = "")
{
    /// <summary>
    /// Values longer than 240 characters are cut to 240 plus an ellipsis, and line breaks become
    /// two spaces.
    /// </summary>
    public string PreviewValue => (Value.Length > 240 ? Value[..240] + "…" : Value).ReplaceLineEndings("  ");
}

public sealed record CaptureDocument(
    Guid Id,
    DateTimeOffset CapturedAt,
    IReadOnlyList<CaptureRecord> Records);
