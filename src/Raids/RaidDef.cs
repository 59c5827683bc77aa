/*
 * Plain data holders for a raid and its bosses. Fields are public and unchecked, and the torch,
 * environment, music and floor and wall layout fields start with defaults that any caller may
 * overwrite.
 */
namespace ValheimMMO.Raids
{
    internal sealed class RaidBossDef
    {
        public string Prefab;
        public string Name;
        public float BaseHp;
        public int Gold;
        public long Xp;
    }

    internal sealed class RaidDef
    {
        public string Id;
        public int Tier;
        public string Name;
        public RaidBossDef[] Bosses;
        public string[][] Packs;
        public string Torch = "piece_groundtorch_wood";
        public string Env = "";
        public string Music = "";

        public string FloorPiece = "stone_floor";
        public float FloorStep = 4f;
        public string WallPiece = "stone_wall_4x2";
        public float WallStep = 4f;
        public int WallRows = 3;
    }
}
