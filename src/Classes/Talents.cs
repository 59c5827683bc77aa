/*
 * Defines string keys for talent flags, each naming an ability and a modifier joined by a dot,
 * plus a helper that takes such a key apart again so the ability it belongs to can be recovered.
 */
namespace ValheimMMO.Classes
{
    // The talent flag keys, each of the form "<Ability>.<Modifier>".
    public static class Talents
    {
        /// <summary>
        /// No ability part here contains a '.', so splitting at the last dot always yields the
        /// whole ability name, even where that name has spaces, apostrophes or hyphens; a new key
        /// whose ability name held a dot would be split in the wrong place.
        /// </summary>
        public const string CleaveWide      = "Cleave.Wide";
        public const string CleaveBleed     = "Cleave.Bleed";
        public const string CleaveEcho      = "Cleave.Echo";
        public const string DeathblowRefund = "Deathblow.Refund";
        public const string CleaveTwin      = "Cleave.Twin";
        public const string ShieldBashWeaken = "Shield Bash.Weaken";
        public const string SecondWindGroup  = "Second Wind.Group";
        public const string LastStandShield   = "Last Stand.Shield";
        public const string SecondWindReady  = "Second Wind.Ready";
        public const string BattleCryDaunt   = "Battle Cry.Daunt";
        public const string BattleCryGroup   = "Battle Cry.Group";
        public const string LeapCry          = "Leap.Cry";
        public const string BattleCryExtend  = "Battle Cry.Extend";
        public const string AimedShotSplash  = "Aimed Shot.Splash";

        /// <summary>
        /// The apostrophe stays in the key as it is, unlike Icons.Slug, which would turn "Hunter's
        /// Focus" into hunter-s-focus.
        /// </summary>
        public const string HuntersFocusVolley = "Hunter's Focus.Volley";
        public const string KillingShotWide     = "Killing Shot.Wide";
        public const string HuntersMarkVenom    = "Hunter's Mark.Venom";
        public const string ExplosiveTrapBurn   = "Explosive Trap.Burn";
        public const string EvasionTrap         = "Evasion.Trap";
        public const string DashEvade           = "Dash.Evade";
        public const string DisengageTrap       = "Disengage.Trap";
        public const string CamouflageAmbush    = "Camouflage.Ambush";
        public const string ChallengeShield     = "Challenge.Shield";
        public const string HallowedGroundWeaken = "Hallowed Ground.Weaken";
        public const string RuneArmorTaunt      = "Rune Armor.Taunt";
        public const string OdinsGiftFree        = "Odin's Gift.Free";
        public const string PurgeHeal            = "Purge.Heal";
        public const string MendingRuneHot       = "Mending Rune.Hot";
        public const string MendingRuneChain     = "Mending Rune.Chain";
        public const string RuneStrikeDrain      = "Rune Strike.Drain";
        public const string VerdictChain         = "Verdict.Chain";
        public const string HammerChain          = "Hammer of Runes.Chain";
        public const string LifeThreadJump       = "Life Thread.Jump";
        public const string ChainMendExtra       = "Chain Mend.Extra";
        public const string MendHot              = "Mend.Hot";
        public const string HexBoltJump          = "Hex Bolt.Jump";
        public const string WitherSpread         = "Wither.Spread";
        public const string DoomBurst            = "Doom.Burst";
        public const string SpiritWardHeal       = "Spirit Ward.Heal";
        public const string HexOfWeaknessStagger = "Hex of Weakness.Stagger";
        public const string SpiritWardDaunt      = "Spirit Ward.Daunt";
        public const string FireboltBurn         = "Firebolt.Burn";
        public const string IgniteSpread         = "Ignite.Spread";
        public const string MeteorBurn           = "Meteor.Burn";
        public const string RimeShellNova        = "Rime Shell.Nova";
        public const string FrostLanceShatter    = "Frost Lance.Shatter";
        public const string FrostNovaChill       = "Frost Nova.Chill";
        public const string ChainLightningFork   = "Chain Lightning.Fork";
        public const string BlinkClap            = "Blink.Clap";
        public const string StormLanceReset      = "Storm Lance.Reset";

        /// <summary>
        /// All five of these keys reduce to the same ability, "Speak the Verse", so code grouping
        /// flags by AbilityOf treats them as one ability with several modifiers.
        /// </summary>
        public const string SpeakTheVerseStef    = "Speak the Verse.Stef";
        public const string SpeakTheVerseDrapa   = "Speak the Verse.Drapa";
        public const string SpeakTheVerseMeadwave = "Speak the Verse.Meadwave";
        public const string SpeakTheVerseCleanse  = "Speak the Verse.Cleanse";
        public const string SpeakTheVerseSilence  = "Speak the Verse.Silence";
        /// <summary>
        /// The hyphen is part of the ability name and is never treated as a separator; only the
        /// last dot is.
        /// </summary>
        public const string RavenFeederShame = "Raven-Feeder.Shame";
        public const string ThingPeaceTwin   = "Thing-Peace.Twin";
        public const string NithingPoleDread = "Nithing-Pole.Dread";

        // The ability part of a flag: everything before the last '.'.
        public static string AbilityOf(string flag)
        {
            // For "Hunter's Focus.Volley" the last dot is at index 14; a null flag gives -1
            // without calling LastIndexOf.
            int dot = flag != null ? flag.LastIndexOf('.') : -1;
            // Substring(0, 14) gives "Hunter's Focus". A flag with no dot (-1) or a leading dot
            // (0) comes back unchanged, and null comes back as null. A trailing dot is simply
            // dropped, so "Cleave." gives "Cleave".
            return dot <= 0 ? flag : flag.Substring(0, dot);
        }
    }
}
