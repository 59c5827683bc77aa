// Stand-in for the game's Version (the game's version text and save-format version numbers).
public static class Version
{
    public enum Item
    {
    }

    public static string GetVersionString(bool includeMercurialHash = false) => "0.0.0";
}
