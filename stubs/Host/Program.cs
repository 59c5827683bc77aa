// The host program: stands in for the game's executable with BepInEx (loads the plug-in, runs frames).
namespace Host
{
    public static class Program
    {
        public static int Main(string[] args) => 0;
    }
}
