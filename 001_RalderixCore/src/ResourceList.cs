using System;
using System.Collections.Generic;

namespace Ralderix.Core;

public static class ResourceList
{
    /// <summary>Parses a list of resource prefab names with their required
    /// amounts, e.g. "Wood:1,Stone:2". "None" and an empty value mean no extra
    /// resources are required and parse to an empty list; any other value is
    /// parsed by IngredientList.</summary>
    public static bool TryParse(
        string? value, out IReadOnlyList<IngredientAmount> resources, out string? error)
    {
        if (string.IsNullOrWhiteSpace(value)
            || value!.Trim().Equals("None", StringComparison.OrdinalIgnoreCase))
        {
            // Returns a shared empty array without calling IngredientList.
            resources = Array.Empty<IngredientAmount>();
            error = null;
            return true;
        }
        // The value is passed untrimmed.
        return IngredientList.TryParse(value, out resources, out error);
    }
}
