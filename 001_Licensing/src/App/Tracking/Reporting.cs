/*
 * Builds JSON summaries from the entries array that GetEntries reads from a root element.
 * BuildGroupSummaries buckets integer pairs from each entry into groups keyed by a floored first
 * value. BuildReport totals per-seat amounts from nested parts and logs reported against computed
 * totals for each entry. Both assemble their output as JSON text by concatenation and reparse it
 * through ParseJson.
 */
using System.Text.Json;

namespace App.Tracking;

internal static class Reporting
{
    /// <summary>
    /// Returns one element per group in ascending key order, which SortedDictionary guarantees.
    /// Each element carries the total entry count and the group's rows. GetProperty throws if a
    /// pair lacks either field.
    /// </summary>
    internal static List<JsonElement> BuildGroupSummaries(JsonElement root)
    {
      List<JsonElement> entries = Reporting.GetEntries(root);
      // Maps each group key to rows of (entry index, second values of that entry's pairs in the
      // group).
      SortedDictionary<int, List<(int, List<int>)>> groups = new SortedDictionary<int, List<(int, List<int>)>>();
      for (int index = 0; index < entries.Count; ++index)
      {
        if (entries[index].TryGetProperty(Localization.StringTable.GetString711(), out JsonElement pairs) && pairs.ValueKind == JsonValueKind.Array)
        {
          // Math.Max folds every first value below 3 into group 3. For example, firsts 1, 2 and 5
          // give groups 3, 3 and 5, and the seconds of the first two share one row. Sorting first
          // keeps each row's seconds in ascending order of their first values.
          foreach (IGrouping<int, (int, int)> source in pairs.EnumerateArray().Select(ch =>
         {
           return (ch.GetProperty(Localization.StringTable.GetString981()).GetInt32(), ch.GetProperty(Localization.StringTable.GetString982()).GetInt32());
         }).OrderBy(c => c.Item1).GroupBy(c => Math.Max(c.Item1, 3)))
        {
            List<(int, List<int>)> rows;
            if (!groups.TryGetValue(source.Key, out rows))
              groups[source.Key] = rows = new List<(int, List<int>)>();
            // Each entry adds at most one row per group, so rows appear in entry order.
            rows.Add((index, source.Select(c => c.Item2).ToList()));
          }
        }
      }
      return groups.Values.Select(list => Reporting.ParseJson(Localization.StringTable.GetString725() + entries.Count.ToString() + Localization.StringTable.GetString985() + string.Join(Localization.StringTable.GetString103(), list.Select(r => Localization.StringTable.GetString983() + r.Item1.ToString() + Localization.StringTable.GetString984() + string.Join(Localization.StringTable.GetString103(), r.Item2) + Localization.StringTable.GetString728())) + Localization.StringTable.GetString728())).ToList();
    }

    /// <summary>
    /// Returns one report element holding the entry count, one line per seat and one log line per
    /// entry.
    /// </summary>
    internal static JsonElement BuildReport(JsonElement root)
    {
      List<JsonElement> source = Reporting.GetEntries(root);
      // Per-seat sums of max(peak, amount) for parts whose flag is not false.
      Dictionary<int, long> totalsBySeat = new Dictionary<int, long>();
      // The same sums for parts whose flag is the JSON value false.
      Dictionary<int, long> falseFlagTotalsBySeat = new Dictionary<int, long>();
      List<string> Logs = new List<string>();
      foreach (JsonElement entry in source)
      {
        long total = 0;
        JsonElement element;
        if (entry.TryGetProperty(Localization.StringTable.GetString628(), out element) && element.ValueKind == JsonValueKind.Array)
        {
          foreach (JsonElement item in element.EnumerateArray())
          {
            int key = item.GetProperty(Localization.StringTable.GetString579()).GetInt32();
            JsonElement parts;
            if (item.TryGetProperty(Localization.StringTable.GetString712(), out parts) && parts.ValueKind == JsonValueKind.Array)
            {
              foreach (JsonElement part in parts.EnumerateArray())
              {
                // A missing amount counts as 0, and a missing peak defaults to the amount. For
                // example, a part with amount 5 and peak 8 adds 5 to the entry total but 8 to its
                // seat.
                long amount = part.TryGetProperty(Localization.StringTable.GetString669(), out element) ? element.GetInt64() : 0L;
                long peak = part.TryGetProperty(Localization.StringTable.GetString713(), out JsonElement _) ? part.GetProperty(Localization.StringTable.GetString713()).GetInt64() : amount;
                total += amount;
                // Only a literal JSON false selects the second dictionary. An absent flag, true or
                // any other value goes to the first.
                Dictionary<int, long> dictionary = part.TryGetProperty(Localization.StringTable.GetString714(), out JsonElement b) && b.ValueKind == JsonValueKind.False ? falseFlagTotalsBySeat : totalsBySeat;
                dictionary[key] = dictionary.GetValueOrDefault(key) + Math.Max(peak, amount);
              }
            }
          }
        }
        // The logged reported value comes from the entry when the property exists, otherwise it
        // equals the computed total, so the two differ only when the entry states its own.
        long reported = entry.TryGetProperty(Localization.StringTable.GetString715(), out JsonElement _) ? entry.GetProperty(Localization.StringTable.GetString715()).GetInt64() : total;
        Logs.Add(Localization.StringTable.GetString716() + reported.ToString() + Localization.StringTable.GetString717() + total.ToString() + Localization.StringTable.GetString718());
      }
      List<string> seatEntries = new List<string>();
      JsonElement listElement;
      // Seats are listed from the root's own array, not from the dictionaries. A listed seat with
      // no parts shows 0 for both totals, and seats seen only in parts are left out.
      if (root.TryGetProperty(Localization.StringTable.GetString719(), out listElement) && listElement.ValueKind == JsonValueKind.Array)
      {
        foreach (JsonElement item in listElement.EnumerateArray())
        {
          int key = item.GetProperty(Localization.StringTable.GetString579()).GetInt32();
          seatEntries.Add(Localization.StringTable.GetString720() + key.ToString() + Localization.StringTable.GetString721() + totalsBySeat.GetValueOrDefault(key).ToString() + Localization.StringTable.GetString722() + falseFlagTotalsBySeat.GetValueOrDefault(key).ToString() + Localization.StringTable.GetString723() + item.GetProperty(Localization.StringTable.GetString629()).GetInt64().ToString() + Localization.StringTable.GetString724());
        }
      }
      return Reporting.ParseJson(Localization.StringTable.GetString725() + source.Count.ToString() + Localization.StringTable.GetString726() + string.Join(Localization.StringTable.GetString103(), seatEntries) + Localization.StringTable.GetString727() + string.Join(Localization.StringTable.GetString103(), Logs) + Localization.StringTable.GetString728());
    }

    private static List<JsonElement> GetEntries(JsonElement root)
    {
      // A missing or non-array property yields an empty list, so both builders report a count of 0
      // and produce no groups.
      return root.TryGetProperty(Localization.StringTable.GetString729(), out JsonElement _) && root.GetProperty(Localization.StringTable.GetString729()).ValueKind == JsonValueKind.Array ? root.GetProperty(Localization.StringTable.GetString729()).EnumerateArray().ToList<JsonElement>() : new List<JsonElement>();
    }

    private static JsonElement ParseJson(string json)
    {
      // Clone copies the root so it stays valid after the using block disposes the document.
      using (JsonDocument jsonDocument = JsonDocument.Parse(json))
        return jsonDocument.RootElement.Clone();
    }
}
