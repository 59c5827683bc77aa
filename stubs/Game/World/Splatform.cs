// Stand-in for the game's platform layer (Splatform): a player's platform user id.
using System;

namespace Splatform
{
    public struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public static readonly PlatformUserID None = default;

        public string m_platform;
        public string m_userID;

        public PlatformUserID(string platform, string userID)
        {
            m_platform = platform ?? "";
            m_userID = userID ?? "";
        }

        public PlatformUserID(string platformAndUserID)
        {
            int sep = (platformAndUserID ?? "").IndexOf('_');
            m_platform = sep < 0 ? "" : platformAndUserID.Substring(0, sep);
            m_userID = sep < 0 ? platformAndUserID ?? "" : platformAndUserID.Substring(sep + 1);
        }

        public bool IsValid => !string.IsNullOrEmpty(m_userID);

        public bool Equals(PlatformUserID other) => (m_platform ?? "") == (other.m_platform ?? "") && (m_userID ?? "") == (other.m_userID ?? "");

        public override bool Equals(object obj) => obj is PlatformUserID other && Equals(other);

        public override int GetHashCode() => ((m_platform ?? "") + "_" + (m_userID ?? "")).GetHashCode();

        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.Equals(b);

        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !a.Equals(b);

        public override string ToString() => string.IsNullOrEmpty(m_userID) ? "" : (m_platform ?? "") + "_" + m_userID;
    }
}
