/*
 * Decides which location proxy issues allow removal, and parses an id written as two numbers
 * separated by one colon.
 */
namespace Ralderix.Core;

static class LocationProxyRepairPolicy
{
    /// <summary>
    /// Only these two issue kinds are removable; every other value returns false.
    /// </summary>
    internal static bool IsRemovable(LocationProxyIssue issue)
        => issue is LocationProxyIssue.EmptyLocationHash
            or LocationProxyIssue.UnregisteredLocation;

    internal static bool TryParseZdoId(string value, out long userId, out uint id)
    {
        userId = 0;
        id = 0;
        if (string.IsNullOrWhiteSpace(value))
            return false;
        var separator = value.IndexOf(':');
        // Requires exactly one colon with text on both sides. For example, "-5:12" gives userId -5
        // and id 12. The id part accepts plain digits only, with no sign or spaces.
        if (separator <= 0 || separator != value.LastIndexOf(':')
            || separator == value.Length - 1)
            return false;
        return long.TryParse(value.Substring(0, separator),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out userId)
            && uint.TryParse(value.Substring(separator + 1),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out id);
    }
}
