// Stand-in for the game's StringExtensionMethods (stable string hash used for ZDO keys and prefab ids).
public static class StringExtensionMethods
{
    /// <summary>Deterministic 32-bit hash (FNV-1a over the UTF-16 code units): same value in every process and run.</summary>
    public static int GetStableHashCode(this string str)
    {
        if (str == null) return 0;
        unchecked
        {
            uint h = 2166136261u;
            foreach (char c in str)
            {
                h = (h ^ (byte)c) * 16777619u;
                h = (h ^ (byte)(c >> 8)) * 16777619u;
            }
            return (int)h;
        }
    }
}
