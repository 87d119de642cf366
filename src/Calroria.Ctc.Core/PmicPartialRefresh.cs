/*
 * Folds an ADC refresh into an existing PMIC measurement list. With ADC disabled the previous list
 * comes back unchanged; otherwise the four switch rails get new currents and the selected rail
 * gets the new voltage sample, and rows missing from the list are created with default names and
 * scales.
 */
using System.Linq;
namespace Calroria.Ctc.Core;
public static class PmicPartialRefresh
{
    public static IReadOnlyList<PmicMeasurement> Merge(
        IReadOnlyList<PmicMeasurement> previous,
        PmicAdcUpdate update)
    {
        if (!update.AdcEnabled) return previous;
        if (update.AdcSample is null || update.Currents.Count != 4)
            throw new InvalidDataException("Incomplete ADC refresh.");
        var rows = previous.ToList();
        // Distinct avoids visiting a rail twice when the selection is 0–3; for example, selection
        // 2 updates voltage and current on the same row.
        foreach (var selection in new[] { (byte)0, (byte)1, (byte)2, (byte)3, update.Selection }.Distinct())
        {
            var i = rows.FindIndex(m => m.Selection == selection);
            var row = i >= 0 ? rows[i] :
                new PmicMeasurement(selection switch
                {
                    0 => "SWA", 1 => "SWB", 2 => "SWC", 3 => "SWD", 5 => "VIN_BULK",
                    6 => "VIN_MGMT", 7 => "VBIAS", 8 => "VOUT_1.8", 9 => "VOUT_1.0", _ => "Unknown"
                }, selection, null, selection == 5 ? 70 : selection == 7 ? 25 : 15, null, null);
            if (selection == update.Selection) row = row with { VoltageRaw = update.AdcSample };
            if (selection < 4) row = row with { CurrentRaw = update.Currents[selection] };
            if (i >= 0) rows[i] = row; else rows.Add(row);
        }
        return rows.OrderBy(m => m.Selection).ToList();
    }
}
