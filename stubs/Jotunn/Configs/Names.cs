// Stand-in for Jotunn's name constants: CraftingStations, PieceTables, PieceCategories (the game's
// prefab and category names that configs refer to).
namespace Jotunn.Configs
{
    /// <summary>Prefab names of the game's crafting stations.</summary>
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
        public const string Forge = "forge";
        public const string BlackForge = "blackforge";
    }

    /// <summary>Prefab names of the game's piece tables.</summary>
    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
        public const string Hoe = "_HoePieceTable";
    }

    /// <summary>Names of the game's build categories.</summary>
    public static class PieceCategories
    {
        public const string Misc = "Misc";
    }
}
