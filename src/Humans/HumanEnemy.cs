/*
 * Gives human enemies a repeatable look and loadout from a seed kept in their zdo. Awake reads
 * band and archetype from the object name. Start then fixes the seed, builds a HumanLook with
 * Resolve and arms the enemy, and on the owner it calls Dress. Dress runs the game's
 * SetupVisEquipment, and the postfix on that method applies the look. Update holds an archer's
 * draw pose, and the StartAttack postfix ends it after each shot.
 */
using System;
using System.Globalization;
using System.Reflection;
using ValheimMMO.Npcs;
using ValheimMMO.World;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Humans
{
    /// <summary>
    /// Holds prefab names, where null means an empty slot, along with the body model, skin tint and
    /// hair tint.
    /// </summary>
    public sealed class HumanLook
    {
        public int Model;
        public Vector3 Skin = Vector3.one;
        public string Hair, Beard;
        public Vector3 HairColor = Vector3.one;
        public string Helmet, Chest, Legs, Cape;
        public string Weapon, Shield, Backup;
    }

    [HarmonyPatch]
    public class HumanEnemy : MonoBehaviour
    {
        private static readonly MethodInfo SetupVis = AccessTools.Method(typeof(Humanoid), "SetupVisEquipment");
        /// <summary>
        /// Zero or absent means no seed was stored.
        /// </summary>
        public const string KeySeed = "ValheimMMO.HumanSeed";
        /// <summary>
        /// The stored value is -1 when unset, 0 for model 0 and above 0 for model 1.
        /// </summary>
        public const string KeyFemale = "ValheimMMO.HumanFemale";

        // Possible hair colours: fair, golden, red, brown, black, grey.
        private static readonly Vector3[] HairColours =
        {
            new Vector3(0.92f, 0.78f, 0.52f),
            new Vector3(0.80f, 0.55f, 0.30f),
            new Vector3(0.58f, 0.26f, 0.12f),
            new Vector3(0.40f, 0.26f, 0.15f),
            new Vector3(0.22f, 0.15f, 0.10f),
            new Vector3(0.09f, 0.08f, 0.07f),
            new Vector3(0.55f, 0.53f, 0.50f)
        };
        private static readonly Vector3 DarkSkin = new Vector3(0.45f, 0.33f, 0.25f);

        public HumanRoster.Band Band;
        public Archetype Kind;
        public HumanLook Look;
        public int Seed;
        /// <summary>
        /// Stops Arm from filling the inventory twice.
        /// </summary>
        public bool Armed;
        private Humanoid _h;
        private ZNetView _nv;
        private ZSyncAnimation _zanim;
        private BaseAI _ai;
        private bool _aiming;
        private float _nextAim;

        private void Awake()
        {
            _h = GetComponent<Humanoid>();
            _nv = GetComponent<ZNetView>();
            // If the name does not parse, Band stays null and Start does nothing.
            HumanRoster.TryParse(gameObject.name, out Band, out Kind);
        }

        private void Start()
        {
            if (Band == null || _h == null || _nv == null || !_nv.IsValid()) return;
            var zdo = _nv.GetZDO();
            Seed = zdo.GetInt(KeySeed, 0);
            // Every peer sees the same uid, so every peer derives the same fallback seed; the OR
            // with 1 keeps it from being 0.
            if (Seed == 0) Seed = zdo.m_uid.GetHashCode() | 1;
            var female = zdo.GetInt(KeyFemale, -1);
            Look = Resolve(Band, Kind, Seed, female);
            ValheimMMO.World.BossMechanics.ApplyLook(zdo, Look);
            Arm();
            if (Kind == Archetype.Leader && GetComponent<LeaderMoves>() == null) gameObject.AddComponent<LeaderMoves>();
            if (_nv.IsOwner()) Dress();
        }

        private void Arm()
        {
            if (Armed) return;
            Armed = true;
            var inv = _h.GetInventory();
            // Weapons get the band's shared restated data, so damage and AI ranges come from the
            // band, not the prefab.
            void give(string prefab, string kind)
            {
                if (prefab == null) return;
                var shared = HumanGear.Weapon(Band, prefab, kind);
                var item = shared != null ? HumanGear.Make(prefab, shared) : null;
                if (item != null) inv.AddItem(item);
            }
            switch (Kind)
            {
                case Archetype.Archer:  give(Look.Weapon, "bow");   give(Look.Backup, "knife"); break;
                case Archetype.Caster:  give(Look.Weapon, "staff"); give(Look.Backup, "knife"); break;
                case Archetype.Leader:  give(Look.Weapon, "leader"); break;
                default:                give(Look.Weapon, "melee"); break;
            }
            // The shield is a loose ItemData, added to the inventory and equipped.
            var sh = Look.Shield != null ? HumanGear.Make(Look.Shield) : null;
            // The shield keeps its prefab's own shared data and is equipped only when the
            // inventory takes it.
            if (sh != null && inv.AddItem(sh)) _h.EquipItem(sh, false);
        }

        private void Update()
        {
            // An AI archer's bow never draws on its own, so the aiming pose is held here
            // while a target is within reach.
            if (Kind != Archetype.Archer || _nv == null || !_nv.IsValid() || !_nv.IsOwner()) return;
            if (Time.time < _nextAim) return;
            // The pose is checked at most ten times a second.
            _nextAim = Time.time + 0.1f;
            if (_zanim == null) _zanim = GetComponent<ZSyncAnimation>();
            if (_ai == null) _ai = GetComponent<BaseAI>();
            var shared = _h.LeftItem;
            var draw = shared != null && shared.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
                ? shared.m_shared.m_attack.m_drawAnimationState : null;
            var target = _ai != null ? _ai.GetTargetCreature() : null;
            // The target must be within the attack range plus a 6 m margin; a bow restated to a 28
            // m range starts aiming at 34 m.
            bool want = !string.IsNullOrEmpty(draw) && target != null && !_h.InAttack() && !_h.IsStaggering()
                && Vector3.Distance(target.transform.position, transform.position) <= shared.m_shared.m_aiAttackRange + 6f;
            // With no draw state and no pose held, there is nothing to set or release.
            if (_zanim == null || (string.IsNullOrEmpty(draw) && !_aiming)) return;
            if (want) _zanim.SetFloat("drawpercent", 1f); // a stale one releases the draw at once
            if (want == _aiming) return;
            _aiming = want;
            // If the draw state is gone while aiming, want is false and the generic bow_aim bool
            // is cleared.
            _zanim.SetBool(string.IsNullOrEmpty(draw) ? "bow_aim" : draw, want);
        }

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        [HarmonyPostfix]
        private static void Humanoid_StartAttack(Humanoid __instance, bool __result)
        {
            // Only successful attacks by non-player humanoids end the aim pose.
            if (!__result || __instance is Player) return;
            var p = __instance.GetComponent<HumanEnemy>();
            if (p == null || !p._aiming || p._zanim == null) return;
            var draw = __instance.LeftItem?.m_shared.m_attack?.m_drawAnimationState;
            if (!string.IsNullOrEmpty(draw)) p._zanim.SetBool(draw, false);
            p._aiming = false;
            // The shot releases the draw; aiming resumes after a short pause.
            p._nextAim = Time.time + 0.6f;
        }

        public void Dress()
        {
            var vis = GetComponent<VisEquipment>();
            if (vis == null || Look == null) return;
            // Calling the game's own method makes the SetupVisEquipment postfix below reapply the
            // look.
            SetupVis.Invoke(_h, new object[] { vis, false });
        }

        /// <summary>
        /// An empty name hashes to 0, which leaves that slot empty.
        /// </summary>
        private static int H(string prefab) => string.IsNullOrEmpty(prefab) ? 0 : prefab.GetStableHashCode();

        [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
        [HarmonyPostfix]
        private static void Humanoid_SetupVisEquipment(Humanoid __instance, VisEquipment visEq, bool isRagdoll)
        {
            if (visEq == null || __instance is Player) return;
            var p = __instance.GetComponent<HumanEnemy>();
            if (p == null || p.Look == null) return;
            Apply(p.Look, visEq);
        }

        public static void Apply(HumanLook look, VisEquipment vis)
        {
            vis.SetModel(look.Model);
            vis.SetSkinColor(look.Skin);
            vis.SetHairColor(look.HairColor);
            vis.SetHairItem(H(look.Hair));
            vis.SetBeardItem(H(look.Beard));
            vis.SetHelmetItem(H(look.Helmet));
            vis.SetChestItem(H(look.Chest));
            vis.SetLegItem(H(look.Legs));
            vis.SetShoulderItem(H(look.Cape), 0, 1);
            // Bald / beardless must stick: the owner marks the empty slots in the zdo.
            var nv = vis.GetComponent<ZNetView>();
            // Only the owner writes to the zdo; other peers just set the visuals.
            var zdo = nv != null && nv.IsValid() && nv.IsOwner() ? nv.GetZDO() : null;
            if (zdo == null) return;
            // These flags are only ever set to true here, never cleared.
            if (look.Hair == null) zdo.Set(ZDOVars.s_noHair, true);
            if (look.Beard == null) zdo.Set(ZDOVars.s_noBeard, true);
        }

        /// <summary>
        /// Salting each roll gives independent traits that still repeat for the same seed.
        /// </summary>
        private static uint Hash(int seed, int salt) => Npcs.NpcOutfits.Hash(seed.ToString(CultureInfo.InvariantCulture) + ":" + salt);
        /// <summary>
        /// Picks an index from 0 to count minus 1, or 0 when count is 0; a hash of 1234 with count
        /// 100 gives 34.
        /// </summary>
        private static int Pick(int seed, int salt, int count) => count > 0 ? (int)(Hash(seed, salt) % (uint)count) : 0;
        /// <summary>
        /// Uses the low 16 bits of the hash to give a value from 0 to 1.
        /// </summary>
        private static float Unit(int seed, int salt) => (Hash(seed, salt) & 0xFFFF) / 65535f;

        public static HumanLook Resolve(HumanRoster.Band b, Archetype kind, int seed, int female = -1)
        {
            var look = new HumanLook();
            look.Model = kind == Archetype.Leader
                ? b.LeaderModel
                : female >= 0 ? (female > 0 ? 1 : 0) : (Pick(seed, 1, 100) < 40 ? 1 : 0);
            var hair = NpcOutfits.Styles("Hair");
            var beards = NpcOutfits.Styles("Beard");
            // Model 1 always gets hair when styles exist; others are bald on a roll under 12 out
            // of 100.
            look.Hair = hair.Count > 0 && (look.Model == 1 || Pick(seed, 2, 100) >= 12) ? hair[Pick(seed, 3, hair.Count)] : null;
            // Only model 0 gets a beard; leaders always do, others on a roll under 75.
            look.Beard = look.Model == 0 && beards.Count > 0 && (kind == Archetype.Leader || Pick(seed, 4, 100) < 75)
                ? beards[Pick(seed, 5, beards.Count)] : null;
            look.HairColor = HairColours[Pick(seed, 6, HairColours.Length)];
            var tan = Unit(seed, 7);
            // Squaring skews skin toward light: tan 0.5 moves 0.1875 of the way to DarkSkin, and
            // the most it can move is 0.75.
            look.Skin = Vector3.Lerp(Vector3.one, DarkSkin, tan * tan * 0.75f);
            var o = kind == Archetype.Leader ? b.Heavy : kind == Archetype.Archer ? b.Light : kind == Archetype.Caster ? b.Cloth
                : (Pick(seed, 8, 2) == 0 ? b.Heavy : b.Light);
            look.Chest = HumanGear.First(o.Chest);
            look.Legs = HumanGear.First(o.Legs);
            // A non-leader's pick may land on a null entry, giving no helmet.
            look.Helmet = HumanGear.First(kind == Archetype.Leader ? FirstNonNull(o.Helmets) : o.Helmets[Pick(seed, 9, o.Helmets.Length)]);
            // Leaders fall back to the band's heavy capes when their own set has none.
            look.Cape = HumanGear.First(kind == Archetype.Leader ? (FirstNonNull(o.Capes) ?? FirstNonNull(b.Heavy.Capes)) : o.Capes[Pick(seed, 10, o.Capes.Length)]);
            switch (kind)
            {
                case Archetype.Archer:  look.Weapon = HumanGear.First(b.Bow);   look.Backup = HumanGear.First(b.Knife); break;
                case Archetype.Caster:  look.Weapon = HumanGear.First(b.Staff); look.Backup = HumanGear.First(b.Knife); break;
                // Leaders always take the first melee entry and the band's shield.
                case Archetype.Leader:  look.Weapon = HumanGear.First(b.Melee[0]); look.Shield = HumanGear.First(b.Shield); break;
                default:                look.Weapon = HumanGear.First(b.Melee[Pick(seed, 11, b.Melee.Length)]);
                                        look.Shield = Unit(seed, 12) < b.ShieldChance ? HumanGear.First(b.Shield) : null; break;
            }
            return look;
        }

        private static string FirstNonNull(string[] options)
        {
            // Returns null for an array of nulls or an empty array.
            foreach (var s in options) if (s != null) return s;
            return null;
        }
    }
}
