// Stand-in for Valheim's StringExtensionMethods (the stable string hash); not the game's code.
public static class StringExtensionMethods
{
    /// <summary>
    /// A hash that is the same in every process and on every run: 32-bit FNV-1a over the UTF-16
    /// code units of the string.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash ^= (byte)c;
                hash *= 16777619u;
                hash ^= (byte)(c >> 8);
                hash *= 16777619u;
            }
            return (int)hash;
        }
    }
}
