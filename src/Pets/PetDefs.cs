/*
 * Plain data for pets: PetDef describes one pet and how it is obtained, PetBonusEntry describes
 * one bonus it gives, and PetSource tags the source that SourceText, HintText, Special and Earned
 * branch on.
 */
using ValheimMMO.Cosmetics;

namespace ValheimMMO.Pets
{
    /// <summary>
    /// One way to get a pet.
    /// </summary>
    public enum PetSource { Gear, Boss, Dungeon, Sanctum, Charity, MiniMe, Endgame, TrophyThunder, TrophyYagluth, Dvergr, Wild, Crypt }

    public class PetDef
    {
        public string Id;
        public int Tier;
        public string Icon;
        public bool Flying;
        public float Height;
        public bool Reward;
        public string Prefab;
        public string Display;

        public float Hue, Saturation, Value;

        public PetSource Source;
        public string Dungeon, DungeonName;
        public string BossKey, BossName;
        public string Fallback;
        public PetBonusEntry[] Own;
        /// <summary>
        /// Special is true for the Boss, Endgame, Dvergr and MiniMe sources; Earned is true for
        /// every source except Gear.
        /// </summary>
        public bool Special => Source == PetSource.Boss || Source == PetSource.Endgame || Source == PetSource.Dvergr || Source == PetSource.MiniMe;
        public bool Earned => Source != PetSource.Gear;
        /// <summary>
        /// The prefab to load: Prefab when set, else the id, as for every pet made by D.
        /// </summary>
        public string Creature => string.IsNullOrEmpty(Prefab) ? Id : Prefab;
        /// <summary>
        /// True when any of Hue, Saturation or Value is non-zero, as on the saga wolf.
        /// </summary>
        public bool Tinted => Hue != 0f || Saturation != 0f || Value != 0f;
    }

    public class PetBonusEntry
    {
        public PetBonusKind Kind;
        public float Amount;
        /// <summary>
        /// -1 means the bonus applies in every zone; 0 or more limits it to that zone tier.
        /// </summary>
        public int ZoneTier = -1;
    }
}
