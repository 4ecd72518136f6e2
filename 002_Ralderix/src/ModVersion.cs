namespace Ralderix;

/// <summary>
/// Project version string (major.minor.patch).
/// </summary>
public static class ModVersion
{
    /// <summary>
    /// A const is compiled into any assembly that uses it, so those assemblies must be rebuilt
    /// after a change.
    /// </summary>
    public const string Value = "0.1.6";
}
