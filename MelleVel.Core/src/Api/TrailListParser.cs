/*
 * Maps the trail list body to read-only TrailSummary rows, and fails the whole list at the first
 * bad row.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;

namespace MelleVel.Core.Api
{
    /// <summary>Validates and maps the trail list (<c>{"schema":n,"trails":[{"id","name","name_en"}]}</c>).</summary>
    public static class TrailListParser
    {
        public static bool TryParse(
            byte[] utf8Json, [NotNullWhen(true)] out IReadOnlyList<TrailSummary>? list, out string error)
            => JsonRead.TryMapDocument(utf8Json, "trails", JsonValueKind.Array, TryMapTrails, out list, out error);

        private static bool TryMapTrails(JsonElement trails, out IReadOnlyList<TrailSummary>? list, out string error)
        {
            list = null;
            var rows = new List<TrailSummary>();
            foreach (JsonElement item in trails.EnumerateArray())
            {
                // The cap is checked before each add, so exactly MaxListRows rows are accepted and
                // one more fails the parse.
                if (rows.Count >= TrailLimits.MaxListRows)
                {
                    error = "'trails' has more than " + TrailLimits.MaxListRows + " rows";
                    return false;
                }
                if (!JsonRead.TryGetIntegerInRange(item, "id", 1, ApiLimits.MaxId, out long id))
                {
                    error = "'trails[].id' must be a positive integer of at most 10 digits";
                    return false;
                }
                string name = JsonRead.GetDisplayText(item, "name", ApiLimits.MaxNameLength, false);
                // The name falls back to name_en and then to "#" plus the id, so id 7 with both
                // names empty becomes "#7".
                if (name.Length == 0)
                    name = JsonRead.GetDisplayText(item, "name_en", ApiLimits.MaxNameLength, false);
                rows.Add(new TrailSummary(id, name.Length > 0 ? name : "#" + id.ToString(CultureInfo.InvariantCulture)));
            }
            // AsReadOnly wraps rows so callers cannot add to the list through the returned
            // interface.
            list = rows.AsReadOnly();
            error = "";
            return true;
        }
    }
}
