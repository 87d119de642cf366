/*
 * Immutable record of one timestamped reading, its quality, segment and optional limits.
 */
namespace Calroria.Ctc.Core;
public record HistoryPoint(DateTimeOffset Time, double? Value, string Quality, int Segment, double? High = null, double? Critical = null);
