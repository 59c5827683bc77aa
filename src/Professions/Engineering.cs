using System; using System.Collections.Generic; using System.Linq; using System.Reflection;
using HarmonyLib; using UnityEngine;
using LevelSync = ValheimMMO.Progression.LevelSync;
using Combat = ValheimMMO.Classes.Combat;
using Buffs = ValheimMMO.Classes.Buffs;
using Jotunn.Configs; using Jotunn.Entities; using Jotunn.Managers;
using Dmg = ValheimMMO.Classes.Combat.Dmg;
using FxLifetime = ValheimMMO.Classes.FxLifetime;

namespace ValheimMMO.Professions
{
    // ---- Engineering --------------------------------------------------------
    // Engineering makes the bright lantern, throws bombs, and runs the little
    // gadgets (cart, lure, scope).
    [HarmonyPatch] public static class Engineering
    {
        public const string Name = "Engineering";
        public const string LanternPrefab = "MMO_BrightLantern";
        // Engineering adds to a bomb's power; this is the per-point bonus.
        public const float SkillBombBonus = 0.001f;
        // A thrown bomb is a ~25 m / 22 m/s lob with its blast centred where the
        // player aimed.
        public const float BombRange = 25f;
        public const float BombSpeed = 22f;
        // The Bright Lantern's light: how much farther and brighter it shines.
        public const float LanternReach = 2f;
        public const float LanternBright = 1.4f;

        // The last blast (the commands read them back to us).
        public static int LastThrowHits;
        public static float LastThrowDamage;

        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddLantern;
        }

        // Bright Lantern: a deeper reflecting bowl and a brighter lamp.
        private static void AddLantern()
        {
            // Unsubscribed first so the lantern is only added once, even if vanilla prefabs become
            // available again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddLantern;
            try
            {
                var item = new CustomItem(LanternPrefab, "Lantern");
                // The item is cloned from the vanilla Lantern; with no such prefab there is
                // nothing to copy, so nothing is added.
                if (item.ItemDrop == null)
                {
                    Plugin.Log.LogWarning("Engineering: no Lantern to base the Bright Lantern on");
                    return;
                }
                var sh = item.ItemDrop.m_itemData.m_shared;
                sh.m_name = "Bright Lantern";
                sh.m_description = "A lantern with a bright lens and a deep reflector: it lights twice as far.\n"
                                 + "<color=#9d9d9d>Requires Engineering 25 to make.</color>";
                ItemManager.Instance.AddItem(item);
                // Crafted at the workbench, Engineering 25.
                Crafting.AddRecipe(LanternPrefab, "piece_workbench", 2, Name, 25,
                    new RequirementConfig { Item = "Bronze", Amount = 3, Recover = true },
                    new RequirementConfig { Item = "MMO_RoughGem", Amount = 2, Recover = true },
                    new RequirementConfig { Item = "Crystal", Amount = 2, Recover = true });
            }
            catch (Exception e) { Plugin.Log.LogError("Engineering: Bright Lantern: " + e.Message); }
        }

        // Live math ------------------------------------------------------------

        // A bomb's blast: the bomb's base power, through the level's hit curve
        // (so it scales with level, like the other kit numbers), a little more
        // for Engineering you put into them, and the player's Engineering perks
        // (their branch of the specialization trees).
        public static float BombDamage(Player p, Consumables.Def d)
        {
            // With no player, the curve is read at combat level 1 and the skill counts as 0.
            int combat = p != null ? LevelSync.CombatLevel(p) : 1;
            float skill = p != null && Crafting.Knows(p, Name) ? Crafting.Skill(p, Name) : 0f;
            // Example: Engineering 100 gives 1 + 0.001 × 100 = ×1.1, and a 0.2 perk gives another
            // ×1.2, for ×1.32 over the curved base.
            return d.power * Classes.AbilityKit.DmgAt(combat)
                * (1f + SkillBombBonus * skill)
                * (1f + Specializations.Perk(p, Name, "bomb"));
        }

        // Throwing problems, in words (null if you can).
        public static string ThrowBlock(Player p)
        {
            // Checked in this order, so the player sees the first reason that applies.
            if (!ProfessionSwitches.BombsOn) return "Bombs are switched off on this realm";
            if (p.IsDead() || World.DeathSystem.IsSpirit(p)) return "You can't throw that now";
            if (Buffs.IsActive("bombcd"))
                return string.Format("Bombs are on cooldown ({0:0} s)", Buffs.Remaining("bombcd"));
            return null;
        }

        private static Combat.Dmg KindOf(string element)
        {
            // A null or unknown element falls back to Fire.
            switch ((element ?? "").ToLowerInvariant())
            {
                case "frost": return Combat.Dmg.Frost;
                case "poison": return Combat.Dmg.Poison;
                case "lightning": return Combat.Dmg.Lightning;
                case "spirit": return Combat.Dmg.Spirit;
                default: return Combat.Dmg.Fire;
            }
        }

        // The bomb flies to where they aimed, then blows up there.
        public static void Throw(Player p, Consumables.Def d)
        {
            Vector3 target = Combat.AimPoint(p, BombRange);
            // Flight time is distance over 22 m/s, held between 0.15 s and 1.3 s. A full 25 m
            // throw takes about 1.14 s; a 2 m throw would take 0.09 s and is raised to 0.15 s.
            float fly = Mathf.Clamp(Vector3.Distance(p.GetCenterPoint(), target) / BombSpeed, 0.15f, 1.3f);
            // Damage is fixed at the throw, so level or perk changes during the flight don't alter
            // the blast.
            float damage = BombDamage(p, d);
            LastThrowDamage = damage;
            // Reset now and filled in by Detonate, so it reads 0 until the bomb lands.
            LastThrowHits = 0;
            // Skill is gained per throw, whether or not anything is hit.
            ProfessionSkill.SkillUp(p, Name, d.skill, 1f);
            // The aimed point is captured, so the blast lands there even if the player moves or
            // turns.
            Combat.After(fly, () => Detonate(p, target, d, damage));
        }

        // The blast at `at`, on whoever is hostile in the bomb's radius.
        // Returns how many it hit.
        public static int Detonate(Player p, Vector3 at, Consumables.Def d, float damage)
        {
            // The effect is played before damage. PlayBlast swallows its own errors, so a missing
            // effect never stops the hits.
            PlayBlast(at, d.element);
            Dmg kind = KindOf(d.element);
            // Only frost hits are tied to a skill (Elemental Magic).
            Skills.SkillType skill = kind == Dmg.Frost ? Skills.SkillType.ElementalMagic : Skills.SkillType.None;
            var near = new List<Character>();
            // The radius is never under 1 m, even for a bomb with zero or negative radius.
            Character.GetCharactersInRange(at, Mathf.Max(1f, d.radius), near);
            int hit = 0;
            foreach (Character c in near)
                if (Combat.Hostile(p, c))
                {
                    Combat.Direct(p, c, damage, 12f, true, false, kind, skill);
                    hit++;
                }
            LastThrowHits = hit;
            return hit;
        }

        // The element's own projectile-impact effect (fire burst, poison vial,
        // frost blob), with a cleave hit if none of them is found.
        private static readonly Dictionary<string, string[]> FxSources =
            new Dictionary<string, string[]> {
                { "Fire", new[] { "BombLava", "StaffFireball" } },
                { "Poison", new[] { "BombOoze", "BombBile" } },
                { "Frost", new[] { "BombBlob_Frost", "StaffIceShards" } }
            };

        private static void PlayBlast(Vector3 at, string element)
        {
            try
            {
                // Keys are case-sensitive. An element with no entry, such as Lightning or Spirit,
                // plays the Fire effects.
                if (!FxSources.TryGetValue(string.IsNullOrEmpty(element) ? "Fire" : element, out var names))
                    names = FxSources["Fire"];
                // The first prefab with usable hit effects wins, and only one effect is played.
                foreach (string name in names)
                {
                    GameObject proj = ObjectDB.instance?.GetItemPrefab(name)
                        ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack?.m_attackProjectile;
                    var fx = proj != null ? proj.GetComponent<Projectile>()?.m_hitEffects : null;
                    if (fx != null && fx.HasEffects())
                    {
                        FxLifetime.Track(fx.Create(at, Quaternion.identity, null, 1f, -1,
                            default(ZDOID)), 3f);
                        return;
                    }
                }
                // Reached only when no listed prefab has hit effects.
                Classes.AbilityFx.CleaveHit(at);
            }
            catch (Exception) { }
        }

        // What a gadget does, per use, in words.
        public static string GadgetText(Consumables.Def d)
        {
            switch (d.gadget)
            {
                // Strength is a fraction: 0.3 reads as "30%".
                case "cart": return string.Format("a cart you pull weighs {0:0}% less for its load", d.strength * 100f);
                case "lure": return string.Format("fish bite {0:0}% more often (on the right bait)", d.strength * 100f);
                case "scope": return string.Format("nameplates and creature levels show {0:0}% farther", d.strength * 100f);
                default: return "";
            }
        }

        // How far the scope shows things (1 with none).
        public static float ScopeFactor
        {
            // Example: a 0.5 scope gives 1.5.
            get { return 1f + Consumables.GadgetStrength("scope"); }
        }

        // Chance a bite this session counts as the right bait.
        public static float LureBonus
        {
            get { return Consumables.GadgetStrength("lure"); }
        }

        // -- the gadgets, as system work ---------------------------------------

        // A cart you pull weighs less (Vagon.UpdateMass adds each item's weight
        // times this factor: lower factor, less mass). Only the cart attached to
        // the local player is touched, and its factor is put back afterwards.
        private static readonly FieldInfo AttachedObject = AccessTools.Field(typeof(Vagon), "m_attachedObject");

        [HarmonyPatch(typeof(Vagon), "UpdateMass")]
        [HarmonyPrefix]
        private static void Vagon_UpdateMass_Pre(Vagon __instance, out float __state)
        {
            // -1 tells the postfix that nothing was changed, so nothing is restored.
            __state = -1f;
            float cut = Consumables.GadgetStrength("cart");
            Player p = Player.m_localPlayer;
            // If the field lookup failed, or the cart is pulled by someone else, the mass is left
            // alone.
            if (cut <= 0f || p == null || AttachedObject == null
                || AttachedObject.GetValue(__instance) != (object)p.gameObject) return;
            __state = __instance.m_itemWeightMassFactor;
            // The cut is clamped to 0..1, so the factor never goes negative. A 0.25 cart scales it
            // by 0.75.
            __instance.m_itemWeightMassFactor *= 1f - Mathf.Clamp01(cut);
        }

        [HarmonyPatch(typeof(Vagon), "UpdateMass")]
        [HarmonyPostfix]
        private static void Vagon_UpdateMass_Post(Vagon __instance, float __state)
        {
            // Restores the factor so the reduction never builds up across calls.
            if (__state >= 0f) __instance.m_itemWeightMassFactor = __state;
        }

        // The lure: a nibble on your own line, by a fish that takes the bait on
        // the hook, may count as the right bait.
        [HarmonyPatch(typeof(FishingFloat), "RPC_Nibble")]
        [HarmonyPrefix]
        private static void FishingFloat_RPC_Nibble(FishingFloat __instance,
                                                    ZDOID fishID, ref bool correctBait)
        {
            float lure = LureBonus;
            // Only a wrong-bait nibble on the local player's own line can be turned.
            if (correctBait || lure <= 0f || !Fishing.IsMyLine(__instance) || ZNetScene.instance == null) return;
            Fish fish = ZNetScene.instance.FindInstance(fishID)?.GetComponent<Fish>();
            string bait = __instance.GetBait();
            if (fish == null || string.IsNullOrEmpty(bait)
                || !fish.m_baits.Any(b => b.m_bait != null && b.m_bait.name == bait)) return;
            // The lure value is the chance: 0.2 turns about one wrong-bait nibble in five.
            if (UnityEngine.Random.value < lure) correctBait = true;
        }

        // The Bright Lantern, when held: its lights reach farther and shine brighter.
        [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
        [HarmonyPostfix]
        private static void VisEquipment_AttachItem(int itemHash, GameObject __result)
        {
            // Matched by the stable hash of the prefab name, so only the Bright Lantern is
            // affected.
            if (__result == null || itemHash != LanternPrefab.GetStableHashCode()) return;
            // Inactive child lights are included, so lights that switch on later are scaled too.
            foreach (Light light in __result.GetComponentsInChildren<Light>(true))
            {
                light.range *= LanternReach;
                light.intensity *= LanternBright;
            }
        }
    }
}
