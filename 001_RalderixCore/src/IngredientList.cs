/*
 * Parses text such as "Wood:5;Stone:2,Wood:3" into ingredient amounts, combining repeated prefab
 * names. That example gives Wood 8 and Stone 2, in first-appearance order. The first bad entry
 * stops parsing with an error message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Ralderix.Core {

/// <summary>A normalised item requirement; duplicate prefabs are already combined.</summary>
public sealed class IngredientAmount
{
    public IngredientAmount(string item, int amount)
    {
        Item = item ?? throw new ArgumentNullException("item");
        Amount = amount;
    }

    public string Item { get; }
    public int Amount { get; }
}

/// <summary>
/// Parses ItemPrefab:Quantity pairs separated by commas or semicolons for the ingredient list.
///
/// This seam deliberately has no Jotunn, Unity or game API dependencies so it can
/// be tested outside the game process.
/// </summary>
public static class IngredientList
{
    /// <summary>
    /// Returns false with an error when it fails; ingredients then holds whatever was parsed before
    /// the bad entry.
    /// </summary>
    public static bool TryParse(string value, out IReadOnlyList<IngredientAmount> ingredients, out string error)
    {
        var result = new List<IngredientAmount>();
        var indexByItem = new Dictionary<string, int>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(value)) {
            ingredients = result;
            error = "the ingredient list is empty";
            return false;
        }

        // Empty pieces are kept, so "Wood:1,,Stone:2" fails on the empty entry, which has no
        // colon.
        foreach (string raw in value.Split(new[] { ',', ';' })) {
            string entry = raw.Trim();
            int separator = entry.IndexOf(':');
            // Rejects an entry with no colon, a colon at the start, or more than one colon.
            if (separator <= 0 || separator != entry.LastIndexOf(':')) {
                ingredients = result;
                error = "'" + entry + "' must use ItemPrefab:Quantity";
                return false;
            }
            string item = entry.Substring(0, separator).Trim();
            string quantityText = entry.Substring(separator + 1).Trim();
            int quantity;
            // NumberStyles.None accepts only digits, so "-1", "+3" and "1.5" are all rejected;
            // zero is refused by the quantity check.
            if (item.Length == 0 || !int.TryParse(quantityText, NumberStyles.None, CultureInfo.InvariantCulture,
                out quantity) || quantity <= 0) {
                ingredients = result;
                error = "'" + entry + "' must have a prefab name and a positive whole quantity";
                return false;
            }

            if (indexByItem.TryGetValue(item, out int existing)) {
                try {
                    // checked turns an int overflow of the running total into the error below
                    // rather than a wrapped value.
                    result[existing] = new IngredientAmount(item, checked(result[existing].Amount + quantity));
                } catch (OverflowException) {
                    ingredients = result;
                    error = "the combined quantity for '" + item + "' is too large";
                    return false;
                }
            } else {
                indexByItem.Add(item, result.Count);
                result.Add(new IngredientAmount(item, quantity));
            }
        }

        ingredients = result;
        error = null;
        return true;
    }
}
}
