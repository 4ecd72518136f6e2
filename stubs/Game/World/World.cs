// Stand-in for Valheim's World, BiomeData and BiomeSector (a world's identity, seed and save files); not the game's code.
using System.IO;

public class World
{
    public string m_name = "";
    public string m_seedName = "";
    public int m_seed;
    public bool m_menu;
    public BiomeData m_biomeData = new BiomeData();
    /// <summary>The folder of the world's files.</summary>
    public string m_saveFolder = "";

    public World() { }

    public World(string name, string seedName, string saveFolder)
    {
        m_name = name;
        m_seedName = seedName;
        m_seed = seedName.GetStableHashCode();
        m_saveFolder = saveFolder;
    }

    public string GetDBPath() => Path.Combine(m_saveFolder, m_name + ".db");

    public string GetMetaPath() => Path.Combine(m_saveFolder, m_name + ".fwl");

    /// <summary>The world of that name in the folder: read from its .fwl when there is one, else new.</summary>
    public static World LoadOrCreate(string name, string saveFolder)
    {
        World world = new World(name, name, saveFolder);
        string meta = world.GetMetaPath();
        if (!File.Exists(meta)) return world;
        using (BinaryReader reader = new BinaryReader(File.OpenRead(meta)))
        {
            reader.ReadInt32();
            world.m_name = reader.ReadString();
            world.m_seedName = reader.ReadString();
            world.m_seed = reader.ReadInt32();
        }
        return world;
    }

    public void SaveWorldMetaData()
    {
        Directory.CreateDirectory(m_saveFolder);
        using (BinaryWriter writer = new BinaryWriter(File.Create(GetMetaPath())))
        {
            writer.Write(Version.CurrentWorldVersion.m_number);
            writer.Write(m_name);
            writer.Write(m_seedName);
            writer.Write(m_seed);
        }
    }
}

public class BiomeData
{
    /// <summary>True once the world generator has set up this world's biomes.</summary>
    public bool IsReady { get; set; }
}

public class BiomeSector
{
    public Heightmap.Biome Biome;

    public BiomeSector(Heightmap.Biome biome) { Biome = biome; }
}
