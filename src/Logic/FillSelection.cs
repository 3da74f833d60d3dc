/*
 * Merges fills by id, keeps those inside an inclusive time window, sorts them, and splits them
 * into pages.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace FendaZo.Logic;

public static class FillSelection
{
    public const int MinAgeSeconds = 60;
    public static List<FillItem> Select(
        IEnumerable<FillItem> history,
        IEnumerable<FillItem> live,
        DateTime fromUtc,
        DateTime cutoffUtc)
    {
        var map = new Dictionary<string, FillItem>();
        // History goes in first, so when both sources share a FillId, TryAdd keeps the history
        // row.
        foreach (var row in history) map.TryAdd(row.FillId, row);
        foreach (var row in live) map.TryAdd(row.FillId, row);
        return map.Values
            .Where(f => f.TimeUtc >= fromUtc && f.TimeUtc <= cutoffUtc)
            .OrderBy(f => f.TimeUtc)
            .ThenBy(f => f.FillId, StringComparer.Ordinal)
            .ToList();
    }

    public static IEnumerable<List<FillItem>> Pages(IReadOnlyList<FillItem> items)
    {
        // 250 fills give pages of 100, 100 and 50; an empty list gives none.
        for (var i = 0; i < items.Count; i += Wire.PageSize)
            yield return items.Skip(i).Take(Wire.PageSize).ToList();
    }
}
