// Stand-in for the game's FileHelpers (where a save lives: local folder, cloud, legacy).
public static class FileHelpers
{
    public enum FileSource
    {
        Auto,
        Local,
        Legacy,
        Cloud
    }

    public class FileLocation
    {
        public FileSource m_fileSource;
        public string m_path;
    }
}
