using System;
using System.Collections.Generic;

namespace Ralderix.Core;

public sealed class NearbyStationRequirement
{
    public NearbyStationRequirement(string prefab, int level)
    {
        Prefab = prefab ?? throw new ArgumentNullException(nameof(prefab));
        Level = level;
    }

    public string Prefab { get; }
    public int Level { get; }
}

/// Parses a list of nearby crafting-station prefab names with their required
/// levels, e.g. "forge:2,piece_workbench:1". Entries may be separated by
/// commas or semicolons. "None" and an empty value mean the recipe requires
/// no nearby station and parse to an empty list. Entries are validated only
/// for the shape "prefab:level" with a positive level and no repeated prefab;
/// whether a prefab names a real crafting station is the host's concern.
public static class NearbyStationList
{
    public static bool TryParse(
        string? value, out IReadOnlyList<NearbyStationRequirement> requirements,
        out string? error)
    {
        var parsed = new List<NearbyStationRequirement>();
        var valueIsEmpty = string.IsNullOrWhiteSpace(value);
        var valueIsNone = !valueIsEmpty && value!.Trim()
            .Equals("None", StringComparison.OrdinalIgnoreCase);
        if (valueIsEmpty || valueIsNone)
        {
            requirements = parsed;
            error = null;
            return true;
        }

        // A trailing separator yields an empty segment, which fails the colon check. For example,
        // "forge:2," is rejected.
        var segments = value!.Split(new[] { ',', ';' });
        // Names are compared ordinally, so "Forge" and "forge" count as different prefabs.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in segments)
        {
            var segment = raw.Trim();
            var colon = segment.IndexOf(':');
            // Requires exactly one colon, and not as the first character.
            if (colon <= 0 || colon != segment.LastIndexOf(':'))
            {
                requirements = parsed;
                error = $"'{segment}' must use StationPrefab:Level";
                return false;
            }

            var prefab = segment.Substring(0, colon).Trim();
            var levelText = segment.Substring(colon + 1).Trim();
            if (prefab.Length == 0
                || !int.TryParse(levelText,
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var level)
                || level <= 0)
            {
                // On failure, requirements holds the entries parsed before the bad segment.
                requirements = parsed;
                error = $"'{segment}' must have a prefab name and a positive whole level";
                return false;
            }

            if (!seen.Add(prefab))
            {
                requirements = parsed;
                error = $"station prefab '{prefab}' is listed more than once";
                return false;
            }

            parsed.Add(new NearbyStationRequirement(prefab, level));
        }

        requirements = parsed;
        error = null;
        return true;
    }
}
