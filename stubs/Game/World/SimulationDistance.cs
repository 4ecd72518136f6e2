// Stand-in for Valheim's SimulationDistance (how many sectors around a point a search covers); not the game's code.
public struct SimulationDistance
{
    /// <summary>Sectors within this Chebyshev distance count as near.</summary>
    public int m_activeArea;
    /// <summary>Width of the ring beyond the active area where distant objects are also found.</summary>
    public int m_distantArea;
    /// <summary>Whether the distant ring is searched at all.</summary>
    public bool m_includeDistant;

    public SimulationDistance(int activeArea, int distantArea, bool includeDistant)
    {
        m_activeArea = activeArea;
        m_distantArea = distantArea;
        m_includeDistant = includeDistant;
    }
}
