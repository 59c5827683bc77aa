// Stand-in for the game's ZDOID (id of a networked object: creator peer + counter).
using System;

public struct ZDOID : IEquatable<ZDOID>, IComparable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    private long m_userID;
    private uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public ZDOID(ZPackage pkg)
    {
        m_userID = pkg.ReadLong();
        m_id = pkg.ReadUInt();
    }

    public long UserID => m_userID;
    public uint ID => m_id;

    public bool IsNone() => m_userID == 0L && m_id == 0u;

    public override string ToString() => m_userID + ":" + m_id;

    public static bool operator ==(ZDOID a, ZDOID b) => a.m_userID == b.m_userID && a.m_id == b.m_id;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);

    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object other) => other is ZDOID z && this == z;
    public override int GetHashCode() => m_userID.GetHashCode() ^ ((int)m_id * 486187739);

    public int CompareTo(ZDOID other)
    {
        int c = m_userID.CompareTo(other.m_userID);
        return c != 0 ? c : m_id.CompareTo(other.m_id);
    }
}
