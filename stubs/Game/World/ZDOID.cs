// Stand-in for Valheim's ZDOID (the id of a networked object: creator session plus counter); not the game's code.
using System;

public struct ZDOID : IEquatable<ZDOID>, IComparable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    readonly long m_userID;
    readonly uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public long UserID => m_userID;
    public uint ID => m_id;
    public bool IsNone() => m_userID == 0L && m_id == 0u;

    public static bool operator ==(ZDOID a, ZDOID b) => a.m_userID == b.m_userID && a.m_id == b.m_id;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID other && this == other;
    public override int GetHashCode() => m_userID.GetHashCode() ^ ((int)m_id * 486187739);

    public int CompareTo(ZDOID other)
    {
        int user = m_userID.CompareTo(other.m_userID);
        return user != 0 ? user : m_id.CompareTo(other.m_id);
    }

    public override string ToString() => m_userID + ":" + m_id;
}
