/*
 * Gives class-set armor, and any vanilla armor listed in VanillaItems, a second worn model skinned
 * to the player body, and switches each dressed prefab between that model and its vanilla look.
 * Dress copies the item's source mesh, remaps its bone weights onto the body bones cached by Body,
 * and hangs the copy under an inactive child. It records the vanilla attach children, icons and
 * hair/beard hiding in a Dressed entry kept in All. Show flips a prefab by renaming children, so
 * that only one side carries the "attach" names while the other gets the off prefix, and by
 * swapping icons and helmet hiding. Apply runs on setting changes or config sync, re-shows every
 * entry when the state differs from _shown, and clears VisEquipment item hashes so worn equipment
 * is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Cosmetics;
using ValheimMMO.Core;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// Own worn models for the class sets' armor. The pieces are skinned to the player body, and their own icons replace the
    /// vanilla ones. This is switched by the OwnArmorModels client setting. The logical items are untouched.
    /// </summary>
    public static class ClassSetModels
    {
        /// <summary>
        /// Set key passed to ItemModels and ArmorMasks, and the folder prefix of the icon path
        /// ("classsets/" + key).
        /// </summary>
        public const string Set = "classsets";
        /// <summary>
        /// Prefix that takes a child out of use as an attach point; Rename adds or strips it, and
        /// DressClone strips it from copied children.
        /// </summary>
        private const string Off = "mmooff_";
        /// <summary>Which head a model has - decides how hair and beard are hidden under it.</summary>
        public enum HeadKind { Hood = 0, OpenHelm = 1, FullFace = 2 }
        /// <summary>The head kind of each helmet; anything not listed counts as a Hood.</summary>
        public static readonly Dictionary<string, HeadKind> Heads = new Dictionary<string, HeadKind>
        {
            { "MMO_HelmetLinen", HeadKind.Hood },
            { "MMO_HelmetRime", HeadKind.Hood },
            { "HelmetTrollLeather", HeadKind.Hood },
            { "HelmetBronze", HeadKind.OpenHelm },
            { "MMO_HelmetRags", HeadKind.Hood },
            { "HelmetLeather", HeadKind.Hood },
            { "MMO_HelmetRing", HeadKind.OpenHelm },
            { "MMO_HelmetBog", HeadKind.Hood },
            { "HelmetRoot", HeadKind.Hood },
            { "HelmetIron", HeadKind.OpenHelm },
            { "MMO_HelmetIronPlate", HeadKind.OpenHelm },
            { "HelmetFenring", HeadKind.Hood },
            { "HelmetDrake", HeadKind.OpenHelm },
            { "MMO_HelmetSilverPlate", HeadKind.OpenHelm },
            { "MMO_HelmetDrownedSeer", HeadKind.Hood },
            { "MMO_HelmetMireStalker", HeadKind.Hood },
            { "MMO_HelmetFrostfangMail", HeadKind.OpenHelm },
            { "MMO_HelmetFrostfangPlate", HeadKind.OpenHelm }
        };
        /// <summary>The hair hide type for a head kind.</summary>
        public static ItemDrop.ItemData.HelmetHairType HairOf(HeadKind k)
        {
            // PieceVisuals.Heads pairs each head kind with its hair type as Key and its beard type
            // as Value.
            return PieceVisuals.Heads[k].Key;
        }
        /// <summary>The beard hide type for a head kind.</summary>
        public static ItemDrop.ItemData.HelmetHairType BeardOf(HeadKind k)
        {
            return PieceVisuals.Heads[k].Value;
        }
        /// <summary>Every class set item that has its own model.</summary>
        public static readonly HashSet<string> Modelled = new HashSet<string>
        {
            "MMO_HelmetLinen", "MMO_ChestLinen", "MMO_LegsLinen",
            "MMO_HelmetRime", "MMO_ChestRime", "MMO_LegsRime",
            "MMO_HelmetRags", "MMO_HelmetRing",
            "MMO_ChestRing", "MMO_LegsRing",
            "MMO_HelmetBog", "MMO_ChestBog", "MMO_LegsBog",
            "MMO_HelmetIronPlate", "MMO_ChestIronPlate", "MMO_LegsIronPlate",
            "MMO_HelmetSilverPlate", "MMO_ChestSilverPlate", "MMO_LegsSilverPlate",
            "MMO_HelmetDrownedSeer", "MMO_ChestDrownedSeer", "MMO_LegsDrownedSeer",
            "MMO_HelmetMireStalker", "MMO_ChestMireStalker", "MMO_LegsMireStalker",
            "MMO_HelmetFrostfangMail", "MMO_ChestFrostfangMail", "MMO_LegsFrostfangMail",
            "MMO_HelmetFrostfangPlate", "MMO_ChestFrostfangPlate", "MMO_LegsFrostfangPlate"
        };
        /// <summary>The vanilla armor prefabs that are dressed with a class look as well.</summary>
        public static readonly HashSet<string> VanillaItems = new HashSet<string>();
        /// <summary>
        /// One entry per dressed prefab; Dress searches it so that the same prefab is never dressed
        /// twice.
        /// </summary>
        private static readonly List<Dressed> All = new List<Dressed>();
        /// <summary>
        /// The state last applied to every entry in All; Apply does nothing while the setting still
        /// equals it.
        /// </summary>
        private static bool _shown;
        /// <summary>
        /// Set on the first DressVanilla call, even if no item was dressed, so later calls return
        /// 0.
        /// </summary>
        private static bool _vanillaDressed;

        public static bool IsModelled(string key)
        {
            // A null key is never modelled; a key in either set counts, though DressClone accepts
            // only keys in Modelled.
            return key != null && (Modelled.Contains(key) || VanillaItems.Contains(key));
        }

        /// <summary>Whether the client wants its own models.</summary>
        public static bool Enabled
        {
            // A missing config entry reads as off, so the vanilla look is shown.
            get { return Plugin.OwnArmorModels != null && Plugin.OwnArmorModels.Value; }
        }

        /// <summary>Called from Plugin.Awake.</summary>
        public static void Register()
        {
            // Without the setting no handlers are attached, and Apply then only runs when called
            // directly.
            if (Plugin.OwnArmorModels == null)
            {
                return;
            }
            // Both a local change of the setting and a config sync from the server re-apply the
            // current value.
            Plugin.OwnArmorModels.SettingChanged += delegate { Apply(); };
            SynchronizationManager.OnConfigurationSynchronized += delegate { Apply(); };
        }

        /// <summary>
        /// Body fills these three once from the player prefab; Dress reuses them for every prefab.
        /// </summary>
        private static Transform[] _bones;
        private static Matrix4x4[] _bind;
        private static Bounds _bounds;
        /// <summary>
        /// Private VisEquipment members reached by reflection; Apply clears the hashes and calls
        /// UpdateVisuals.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, int> ChestHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> LegHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash");
        private static readonly MethodInfo UpdateVisuals = AccessTools.Method(typeof(VisEquipment), "UpdateVisuals");
        private static readonly AccessTools.FieldRef<VisEquipment, int> HelmetHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentHelmetItemHash");

        /// <summary>The player body's bone transforms and bind poses, cached. False when no body is available.</summary>
        private static bool Body()
        {
            // After the first successful lookup the cache is reused; a failed lookup leaves _bones
            // null, so the next call tries again.
            if (_bones != null)
            {
                return _bind.Length == _bones.Length;
            }
            // The Jotunn prefab is tried first, then the main menu's player prefab.
            GameObject player = PrefabManager.Instance.GetPrefab("Player");
            if (player == null && FejdStartup.instance != null)
            {
                player = FejdStartup.instance.m_playerPrefab;
            }
            VisEquipment ve = player != null ? player.GetComponent<VisEquipment>() : null;
            SkinnedMeshRenderer body = ve != null ? ve.m_bodyModel : null;
            // Bind poses come from the first body model's mesh if it has one, otherwise from the
            // body renderer's own mesh.
            Mesh mesh = ve != null && ve.m_models != null && ve.m_models.Length > 0 && ve.m_models[0].m_mesh != null
                ? ve.m_models[0].m_mesh
                : (body != null ? body.sharedMesh : null);
            if (body == null || mesh == null || body.bones == null)
            {
                return false;
            }
            _bones = body.bones;
            _bind = mesh.bindposes;
            _bounds = body.localBounds;
            // A second body model with another bind pose count only logs a warning; its bind poses
            // are not used.
            if (ve.m_models.Length > 1 && ve.m_models[1].m_mesh != null && ve.m_models[1].m_mesh.bindposes.Length != _bind.Length)
            {
                Plugin.Log.LogWarning("Class set models: the female body has another bone count; the own armor models may not fit it");
            }
            return _bind.Length == _bones.Length;
        }

        /// <summary>Dress one prefab: add the own skinned model, remember the vanilla children and icons to swap. False when it
        /// has no model, no body is present, or anything goes wrong - the vanilla look stays.</summary>
        public static bool Dress(GameObject prefab, string key)
        {
            // Headless runs never dress anything, and keys outside both sets are refused.
            if (Headless.Is || prefab == null || !IsModelled(key))
            {
                return false;
            }
            // An already dressed prefab reports success without any change.
            if (All.Exists(x => x.Prefab == prefab))
            {
                return true;
            }
            try
            {
                Mesh source = ItemModels.MeshOf(Set, key);
                ItemModels.Skin skin = ItemModels.SkinOf(Set, key);
                if (source == null || skin == null)
                {
                    return false;
                }
                if (!Body())
                {
                    Plugin.Log.LogWarning("Class set models: no player body to bind to");
                    return false;
                }
                // Maps each bone of the item's skin to the body bone of the same name; for example
                // skin bones ["Hips", "Spine"] found at body indices 3 and 5 give map [3, 5]. Any
                // missing name aborts the dressing.
                int[] map = new int[skin.Bones.Length];
                for (int i = 0; i < map.Length; i++)
                {
                    map[i] = Array.FindIndex(_bones, b => b != null && b.name == skin.Bones[i]);
                    if (map[i] < 0)
                    {
                        Plugin.Log.LogWarning("Class set models: " + key + " wants bone " + skin.Bones[i] + ", which the body doesn't have");
                        return false;
                    }
                }
                // The material of the vanilla skinned renderer under attach_skin or attach is used
                // as the template; without one, PieceModels.ShaderSource supplies it.
                Transform slot = prefab.transform.Find("attach_skin") ?? prefab.transform.Find("attach");
                SkinnedMeshRenderer anchor = slot != null ? slot.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
                Material original = anchor != null && anchor.sharedMaterial != null ? anchor.sharedMaterial : PieceModels.ShaderSource();
                Material glass = ItemModels.MaterialOf(Set, key, original);
                if (glass == null)
                {
                    return false;
                }
                // Glow strength follows the armor set's tier and rarity; a key that belongs to no
                // set uses tier 0 and rarity 0.
                ArmorMasks.Glow(glass, ArmorMasks.MaskOf(Set, ItemModels.TextureOf(Set, key)), ArmorMasks.Strength(ArmorSets.Get(key) != null ? ArmorSets.Get(key).Tier : 0, ArmorSets.Get(key) != null ? ArmorSets.Get(key).Rarity : 0));

                // The worn mesh is an instantiated copy, and bone weights and bind poses are set
                // on that copy, not on the mesh ItemModels returns.
                Mesh worn = UnityEngine.Object.Instantiate(source);
                worn.name = key + "_worn";
                int count = worn.vertexCount;
                BoneWeight[] weights = new BoneWeight[count];
                for (int v = 0; v < count; v++)
                {
                    // The skin arrays hold four influences per vertex, so vertex 2 reads entries 8
                    // to 11; a skin index of 1 there becomes body bone map[1], 5 in the example
                    // above.
                    int s = v * 4;
                    weights[v] = new BoneWeight
                    {
                        boneIndex0 = map[skin.Index[s]], boneIndex1 = map[skin.Index[s + 1]],
                        boneIndex2 = map[skin.Index[s + 2]], boneIndex3 = map[skin.Index[s + 3]],
                        weight0 = skin.Weight[s], weight1 = skin.Weight[s + 1], weight2 = skin.Weight[s + 2], weight3 = skin.Weight[s + 3]
                    };
                }
                worn.boneWeights = weights;
                // The body's bind poses are used, so the copy deforms in the body's bone space;
                // Body has checked that their count matches the bone count.
                worn.bindposes = _bind;

                Dressed d = new Dressed { Prefab = prefab };
                // Every existing "attach" or "attach_..." child is recorded so Show can rename it
                // on and off.
                for (int i = 0; i < prefab.transform.childCount; i++)
                {
                    GameObject child = prefab.transform.GetChild(i).gameObject;
                    if (child.name == "attach" || child.name.StartsWith("attach_"))
                    {
                        d.Vanilla.Add(child);
                    }
                }
                int layer = slot != null ? slot.gameObject.layer : prefab.layer;
                // The new child starts with the off prefix; Show strips it, leaving "attach_skin",
                // when own models are on.
                GameObject attach = new GameObject("mmooff_attach_skin") { layer = layer };
                attach.transform.SetParent(prefab.transform, false);
                GameObject holder = new GameObject("MMO_" + key) { layer = layer };
                holder.transform.SetParent(attach.transform, false);
                SkinnedMeshRenderer smr = holder.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = worn;
                smr.sharedMaterials = PieceModels.MaterialsOf(worn, glass);
                // The bones array is only sized to the bind pose count here; no transforms are put
                // into it.
                smr.bones = new Transform[_bind.Length];
                smr.localBounds = _bounds;
                smr.quality = SkinQuality.Bone4;
                smr.updateWhenOffscreen = false;
                // The own model is kept inactive on the prefab itself.
                attach.SetActive(false);
                d.Ours = attach;

                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                // A prefab without an ItemDrop gets no icon or hair changes; only its children are
                // switched.
                d.Shared = drop != null ? drop.m_itemData.m_shared : null;
                if (d.Shared != null)
                {
                    d.VanillaIcons = d.Shared.m_icons;
                    // The own icon is looked up under the set folder; without one, OwnIcons stays
                    // null and the vanilla icons remain.
                    Sprite own = ValheimMMO.Classes.Icons.Get(Set + "/" + key);
                    d.OwnIcons = own != null ? new Sprite[] { own } : null;
                    // Items whose key starts with "MMO_" keep their own icon even while own models
                    // are off (see Show).
                    d.Mmo = key.StartsWith("MMO_");
                    d.Helmet = d.Shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet;
                    HeadKind head;
                    // A helmet missing from Heads counts as a Hood.
                    d.Head = Heads.TryGetValue(key, out head) ? head : HeadKind.Hood;
                    d.VanillaHair = d.Shared.m_helmetHideHair;
                    d.VanillaBeard = d.Shared.m_helmetHideBeard;
                }
                All.Add(d);
                // The new entry takes the current setting at once, and _shown is updated so that a
                // later Apply compares against it.
                Show(d, Enabled);
                _shown = Enabled;
                return true;
            }
            catch (Exception e)
            {
                // Nothing is added to All on failure, and the prefab is reported as not dressed.
                Plugin.Log.LogWarning("Class set models: " + key + " keeps its vanilla look: " + e.Message);
                return false;
            }
        }

        /// <summary>Dress an instance cloned from a dressed prefab: its copied own model is removed, the renamed vanilla children
        /// get their names back, and it is dressed anew.</summary>
        public static bool DressClone(GameObject clone, string key)
        {
            if (Headless.Is || clone == null || !Modelled.Contains(key))
            {
                return false;
            }
            // Runs backwards because DestroyImmediate removes children and shifts the later
            // indices.
            for (int i = clone.transform.childCount - 1; i >= 0; i--)
            {
                GameObject child = clone.transform.GetChild(i).gameObject;
                // A child holding the "MMO_" + key renderer is the own model copied from the
                // source prefab, so it is removed.
                if (child.transform.Find("MMO_" + key) != null)
                {
                    UnityEngine.Object.DestroyImmediate(child);
                    continue;
                }
                // Vanilla children copied while switched off get their attach names back.
                if (child.name.StartsWith(Off))
                {
                    child.name = child.name.Substring(Off.Length);
                }
            }
            // The clone's item data carries the look already applied to the source prefab, so the
            // source's recorded vanilla icons and hair/beard hiding are put back before dressing.
            Dressed src = All.Find(x => x.Prefab != null && x.Prefab != clone && x.Prefab.name == key && x.Shared != null);
            ItemDrop cloneDrop = clone.GetComponent<ItemDrop>();
            // The source entry is the one whose prefab is named like the key; the values are only
            // restored when the clone is not dressed yet.
            if (src != null && cloneDrop != null && cloneDrop.m_itemData.m_shared != null && !All.Exists(x => x.Prefab == clone))
            {
                cloneDrop.m_itemData.m_shared.m_icons = src.VanillaIcons;
                if (src.Helmet)
                {
                    cloneDrop.m_itemData.m_shared.m_helmetHideHair = src.VanillaHair;
                    cloneDrop.m_itemData.m_shared.m_helmetHideBeard = src.VanillaBeard;
                }
            }
            // Dress then records these restored values as the clone's vanilla ones.
            return Dress(clone, key);
        }

        /// <summary>Dress the listed vanilla items, once.</summary>
        public static int DressVanilla()
        {
            if (_vanillaDressed || Headless.Is)
            {
                return 0;
            }
            _vanillaDressed = true;
            int n = 0;
            foreach (string key in VanillaItems)
            {
                // Missing prefabs are logged and skipped; the count covers only items that Dress
                // accepted.
                GameObject prefab = PrefabManager.Instance.GetPrefab(key);
                if (prefab == null)
                {
                    Plugin.Log.LogWarning("Class set models: vanilla item " + key + " not found");
                    continue;
                }
                if (Dress(prefab, key))
                {
                    n++;
                }
            }
            Plugin.Log.LogInfo("Class set models: " + n + " of " + VanillaItems.Count + " vanilla items dressed (shown with [Classes] OwnArmorModels)");
            return n;
        }

        /// <summary>Switch a child on or off as an attach point by its name.</summary>
        private static void Rename(GameObject go, bool attach)
        {
            if (go == null)
            {
                return;
            }
            // Strips any existing prefix before adding one, so switching off twice still gives
            // "mmooff_attach" rather than a doubled prefix.
            string name = go.name.StartsWith(Off) ? go.name.Substring(Off.Length) : go.name;
            go.name = attach ? name : Off + name;
        }

        private static void Show(Dressed d, bool own)
        {
            foreach (GameObject vanilla in d.Vanilla)
            {
                Rename(vanilla, !own);
            }
            Rename(d.Ours, own);
            if (d.Shared == null)
            {
                return;
            }
            // Own icons appear when own models are on or for MMO items, and only if an own sprite
            // was found; otherwise the vanilla icons return.
            d.Shared.m_icons = (own || d.Mmo) && d.OwnIcons != null ? d.OwnIcons : d.VanillaIcons;
            if (d.Helmet)
            {
                // Only helmets change hair and beard hiding; own models take it from the head
                // kind.
                d.Shared.m_helmetHideHair = own ? HairOf(d.Head) : d.VanillaHair;
                d.Shared.m_helmetHideBeard = own ? BeardOf(d.Head) : d.VanillaBeard;
            }
        }

        /// <summary>Apply the setting to every dressed prefab and make all equipment visuals rebuild.</summary>
        public static void Apply()
        {
            bool on = Enabled;
            // An unchanged setting, or nothing dressed yet, only records the value; Dress applies
            // it to prefabs added later.
            if (on == _shown || All.Count == 0)
            {
                _shown = on;
                return;
            }
            _shown = on;
            foreach (Dressed d in All)
            {
                Show(d, on);
            }
            try
            {
                // Inactive objects are included, so equipment that is not shown yet is also reset.
                foreach (VisEquipment ve in UnityEngine.Object.FindObjectsOfType<VisEquipment>(true))
                {
                    ChestHash(ve) = 0;
                    LegHash(ve) = 0;
                    HelmetHash(ve) = 0;
                    // A disabled component gets no Unity update calls, so UpdateVisuals is invoked
                    // directly when its object is active.
                    if (!ve.enabled && ve.gameObject.activeInHierarchy && UpdateVisuals != null)
                    {
                        UpdateVisuals.Invoke(ve, null);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Class set models: re-dressing failed: " + e.Message);
            }
            Plugin.Log.LogInfo("Class set models: own armor models " + (on ? "on" : "off") + " (" + All.Count + " items)");
        }

        /// <summary>
        /// The state kept for one dressed prefab so Show can switch it either way.
        /// </summary>
        private class Dressed
        {
            public GameObject Prefab;
            public GameObject Ours;
            public ItemDrop.ItemData.SharedData Shared;
            public Sprite[] VanillaIcons;
            public Sprite[] OwnIcons;
            public ItemDrop.ItemData.HelmetHairType VanillaHair;
            public ItemDrop.ItemData.HelmetHairType VanillaBeard;
            public bool Helmet;
            public bool Mmo;
            public HeadKind Head;
            /// <summary>
            /// The prefab's original attach children, renamed on or off opposite to Ours.
            /// </summary>
            public List<GameObject> Vanilla = new List<GameObject>();
        }
    }
}
