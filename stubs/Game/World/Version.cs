// Stand-in for Valheim's Version (save-format versions) and FileHelpers (save locations); not the game's code.
public static class Version
{
    /// <summary>The world save format this stand-in writes.</summary>
    public static readonly World CurrentWorldVersion = new World(1);

    public readonly struct World
    {
        public readonly int m_number;

        public World(int number) { m_number = number; }

        public override string ToString() => "world format " + m_number;
    }
}

public static class FileHelpers
{
    public enum FileSource
    {
        Local,
        Cloud,
    }
}
