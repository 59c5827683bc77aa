/*
 * Adds a family of wearable quiver items and a three-pocket arrow selector on top of the game's
 * ammo handling. Register hooks AddItems to run once vanilla prefabs exist, and AddItems builds
 * each quiver item, its ground model, loot tier and recipe. Pocket state lives as strings in the
 * worn quiver's custom data under KeyLoad and KeyActive. Load, Unload, Select and SelectPrefab
 * edit that state; Tick reads the bound keys every frame, and every quarter second it moves on to
 * a stocked pocket, nocks the arrows and publishes a summary to the player's ZDO. A Harmony
 * postfix on GetAmmoItem sends the local player's arrow ammo to the active pocket's stack, cached
 * per frame, and a tooltip postfix lists what each pocket holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Professions;
using ValheimMMO.Stats;

namespace ValheimMMO.Loot
{
    /// <summary>Rangers' Quiver slot: a back slot with three arrow pockets. Drop arrows from your
    /// inventory on a pocket slot and they are loaded there (still in your bags, just marked).
    /// Keys or the action bar switch the nocked arrows and stay bound to that pocket. Firing uses
    /// the nocked pocket automatically; when its stack runs out the next loaded pocket is nocked.</summary>
    [HarmonyPatch]
    public static class Quivers
    {
        /// <summary>
        /// Used as the value of the JewelrySlot custom-data entry that marks a quiver as worn, and
        /// as the name of the ground model object.
        /// </summary>
        public const string Slot = "Quiver";
        /// <summary>
        /// The set name passed to ItemModels for every icon, mesh and material lookup in this
        /// class.
        /// </summary>
        public const string Set = "quivers";
        public const float StatWeight = 0.35f;
        public static readonly StatType[] Stats = { StatType.Crit, StatType.Haste, StatType.Hit, StatType.MoveSpeed };
        public const StatType MainStat = StatType.Agility;

        /// <summary>One craftable quiver: prefab, text, loot tier and its Leatherworking recipe.</summary>
        public class QuiverDef { public string Prefab, Name, Description; public int Tier; public string Station; public int StationLevel; public string Profession; public int MinSkill; public RequirementConfig[] Requirements; }
        /// <summary>
        /// Builds one recipe requirement; Recover = true has Jotunn return the material when the
        /// item is deconstructed.
        /// </summary>
        private static RequirementConfig R(string item, int amount) => new RequirementConfig { Item = item, Amount = amount, Recover = true };
        /// <summary>
        /// Five quivers over tiers 0 to 3; two share tier 1, so OfTier(1) yields both. StationLevel
        /// and MinSkill gate each recipe, and Tier goes to the loot roller.
        /// </summary>
        public static readonly QuiverDef[] Defs =
        {
            new QuiverDef { Prefab = "MMO_QuiverLeather", Name = "Leather Quiver", Tier = 0, Station = CraftingStations.Workbench, StationLevel = 1, Profession = "Leatherworking", MinSkill = 1,
                Description = "A tube of stitched deer leather with a rolled rim, worn across the back.",
                Requirements = new[] { R("LeatherScraps", 8), R("DeerHide", 2) } },
            new QuiverDef { Prefab = "MMO_QuiverTroll", Name = "Troll-hide Quiver", Tier = 1, Station = CraftingStations.Workbench, StationLevel = 2, Profession = "Leatherworking", MinSkill = 15,
                Description = "Blue troll hide, zigzag-stitched, with a ragged collar that keeps the fletchings dry.",
                Requirements = new[] { R("TrollHide", 3), R("LeatherScraps", 4) } },
            new QuiverDef { Prefab = "MMO_QuiverBronze", Name = "Bronze-fitted Quiver", Tier = 1, Station = CraftingStations.Workbench, StationLevel = 3, Profession = "Leatherworking", MinSkill = 25,
                Description = "Hard leather held by a cast bronze mouth band and hoops.",
                Requirements = new[] { R("Bronze", 2), R("DeerHide", 3), R("LeatherScraps", 4) } },
            new QuiverDef { Prefab = "MMO_QuiverRoot", Name = "Rootbound Quiver", Tier = 2, Station = CraftingStations.Workbench, StationLevel = 3, Profession = "Leatherworking", MinSkill = 30,
                Description = "A tube of ancient bark from the swamp, bound with dark leather and root cord, a collar of living moss at the mouth.",
                Requirements = new[] { R("Root", 3), R("ElderBark", 2), R("LeatherScraps", 4) } },
            new QuiverDef { Prefab = "MMO_QuiverWolf", Name = "Wolf-fur Quiver", Tier = 3, Station = CraftingStations.Workbench, StationLevel = 4, Profession = "Leatherworking", MinSkill = 40,
                Description = "Thick wolf pelt wrapped round the tube, with silver bands at the mouth, the waist and the foot.",
                Requirements = new[] { R("WolfPelt", 4), R("Silver", 2), R("LeatherScraps", 3) } },
        };
        /// <summary>
        /// Built once from Defs when the type initialises; ToDictionary throws on a repeated key,
        /// so each Prefab in Defs must stay unique.
        /// </summary>
        private static readonly Dictionary<string, QuiverDef> ByPrefab = Defs.ToDictionary(d => d.Prefab, d => d);

        // ----- Config ----------------------------------------------------------------------
        private static ConfigEntry<bool> _enabled;       // Quiver slot/drops/recipes gate, server-authoritative; on by default
        /// <summary>
        /// One key entry per pocket, filled by Bind; every slot stays null until then, which
        /// KeyText and Tick both check.
        /// </summary>
        private static readonly ConfigEntry<string>[] Keys = new ConfigEntry<string>[Pockets];
        /// <summary>
        /// Reads false until Bind has run, so every feature gated on it stays off before
        /// configuration.
        /// </summary>
        public static bool Enabled => _enabled != null && _enabled.Value;
        /// <summary>Binds the server-side switch and the three pocket keys.</summary>
        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, Slot, "Enabled", true, "Rangers' Quiver slot: a quiver with three arrow pockets and a small stat bonus (drops, Leatherworking recipes, the slot). On by default; off removes the slot, drops and recipes");
            // Creates QuiverPocket1 to QuiverPocket3 in the Keys section; the empty default means
            // the pocket has no key.
            for (int i = 0; i < Pockets; i++)
                Keys[i] = config.Bind("Keys", "QuiverPocket" + (i + 1), "",
                    $"Quiver: shoot the arrows of pocket {i + 1} (e.g. Alt+1); empty = none. Arrows dragged onto the action bar do the same");
        }
        /// <summary>Key text for the tooltip/HUD ("" = unbound).</summary>
        public static string KeyText(int pocket) => pocket >= 0 && pocket < Pockets && Keys[pocket] != null
            ? ValheimMMO.WowHud.ActionBar.KeyText(Keys[pocket].Value) : "";

        /// <summary>
        /// Only subscribes; AddItems removes itself from the event, so the items are added once
        /// even if the event fires again.
        /// </summary>
        public static void Register() => PrefabManager.OnVanillaPrefabsAvailable += AddItems;

        public static bool IsQuiverPrefab(string prefab) => prefab != null && ByPrefab.ContainsKey(prefab);
        /// <summary>
        /// A quiver is recognised only by its drop prefab's name, so an item without a drop prefab
        /// never counts as one.
        /// </summary>
        public static bool IsQuiver(ItemDrop.ItemData item) => item != null && IsQuiverPrefab(item.m_dropPrefab ? item.m_dropPrefab.name : null);
        public static QuiverDef Get(string prefab) { QuiverDef d; return prefab != null && ByPrefab.TryGetValue(prefab, out d) ? d : null; }
        /// <summary>Prefabs at a tier, for distribution.</summary>
        public static IEnumerable<string> OfTier(int tier) => Defs.Where(d => d.Tier == tier).Select(d => d.Prefab);

        /// <summary>Rangers' Quiver.</summary>
        public static bool CanUse(ValheimMMO.Classes.ClassDef cls) => cls != null && cls.Resource == ValheimMMO.Classes.ResourceType.Energy;

        /// <summary>
        /// Each quiver starts as a CustomItem cloned from the vanilla Ruby prefab, and its shared
        /// data is then overwritten. Each def has its own try block, so one failure is logged and
        /// the remaining defs are still added.
        /// </summary>
        private static void AddItems()
        {
            // Unsubscribing first keeps a later firing of the event from adding the same prefabs
            // twice.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            foreach (var def in Defs)
                try
                {
                    var custom = new CustomItem(def.Prefab, "Ruby");
                    var shared = custom.ItemDrop.m_itemData.m_shared;
                    shared.m_name = def.Name;
                    shared.m_description = def.Description + " Rangers wear it in the Quiver slot of the character menu (K).";
                    shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                    // A stack size of 1 keeps each quiver a separate item, so each one carries its
                    // own pocket data.
                    shared.m_maxStackSize = 1;
                    shared.m_maxQuality = 1;
                    shared.m_useDurability = false;
                    shared.m_weight = 1f;
                    shared.m_value = 0;
                    shared.m_teleportable = true;
                    // Icons and meshes only affect what is drawn, so a headless server skips them.
                    if (!Headless.Is)
                    {
                        var icon = ItemModels.Icon(Set, def.Prefab);
                        // Without a generated icon the item keeps the icon it borrowed from its
                        // source prefab.
                        if (icon != null) shared.m_icons = new[] { icon };
                        DressGround(custom.ItemPrefab, def.Prefab);
                    }
                    ItemManager.Instance.AddItem(custom);
                    LootRoller.SetPrefabTier(def.Prefab, def.Tier);
                    // The recipe takes the def's station, station level, profession and skill
                    // floor, and the requirements built by R.
                    Crafting.AddGearRecipe(def.Prefab, def.Station, def.StationLevel, def.Profession, def.MinSkill, def.Requirements);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Quivers: " + def.Prefab + " failed: " + e.Message); }
        }

        /// <summary>The quiver's vanilla material, like every dressed piece of gear.</summary>
        public static UnityEngine.Material MaterialOf(string prefab)
        { string s = ItemModels.SpecOf(Set, prefab); return s != null ? PieceModels.VanillaMaterial(s) : null; }

        /// <summary>Hides the borrowed Ruby item prefab's renderers and lights and parents the
        /// generated mesh with its vanilla material under it, inside a holder that undoes its
        /// scale, so the quiver shows resting on the ground.</summary>
        private static void DressGround(GameObject itemPrefab, string prefab)
        {
            var mesh = ItemModels.MeshOf(Set, prefab);
            var material = MaterialOf(prefab);
            // The check runs before anything is hidden, so a missing mesh or material leaves the
            // borrowed model fully visible.
            if (mesh == null || material == null) return;
            // Passing true also reaches inactive children, so no part of the borrowed model can
            // reappear when one is switched on.
            foreach (var renderer in itemPrefab.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            foreach (var light in itemPrefab.GetComponentsInChildren<Light>(true)) light.enabled = false;
            var holder = new GameObject("MMO_Model");
            holder.transform.SetParent(itemPrefab.transform, false);
            Vector3 s = itemPrefab.transform.lossyScale;
            // The holder's scale is the inverse of the prefab's world scale, so the model below it
            // draws at the mesh's own size; a prefab at world scale 0.5 gives a holder scale of 2.
            // The 0.001 floor avoids dividing by zero on a collapsed axis.
            holder.transform.localScale = new Vector3(1f / Mathf.Max(0.001f, s.x), 1f / Mathf.Max(0.001f, s.y), 1f / Mathf.Max(0.001f, s.z));
            var model = new GameObject(Slot);
            model.transform.SetParent(holder.transform, false);
            // Quaternion products apply right to left, so the mesh turns 90 degrees about X first
            // and then 90 degrees about Z.
            model.transform.localRotation = Quaternion.Euler(0f, 0f, 90f) * Quaternion.Euler(90f, 0f, 0f);
            var bounds = mesh.bounds;
            // Subtracting the rotated bounds centre puts the mesh's centre on the holder's origin;
            // the model is then raised by the bounds' Z half-extent plus 0.01.
            model.transform.localPosition = -(model.transform.localRotation * bounds.center) + Vector3.up * (bounds.extents.z + 0.01f);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        // =================================================================================
        // Pockets
        // =================================================================================

        /// <summary>The quiver in the Quiver slot, or null.</summary>
        public static ItemDrop.ItemData Worn(Player p)
        {
            if (p == null) return null;
            var inv = p.GetInventory();
            if (inv == null) return null;
            // A worn quiver is an inventory item whose JewelrySlot entry equals Slot and whose
            // prefab is a quiver; if several match, FirstOrDefault returns the first in inventory
            // order.
            return inv.GetAllItems().FirstOrDefault(i => i.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out var s) && s == Slot && IsQuiver(i));
        }

        /// <summary>The game's arrow ammo type.</summary>
        public const string ArrowAmmo = "$ammo_arrows";
        /// <summary>
        /// Both the equippable and the non-equippable ammo item types count, as long as the ammo
        /// type is arrows.
        /// </summary>
        public static bool IsArrow(ItemDrop.ItemData item)
            => item != null && item.m_shared.m_ammoType == ArrowAmmo
            && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable);
        /// <summary>Prefab-name side of IsArrow.</summary>
        public static bool IsArrowPrefab(string prefab)
        {
            // Returns false while ObjectDB doesn't exist yet, since the prefab can't be looked up.
            if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null) return false;
            var it = ObjectDB.instance.GetItemPrefab(prefab);
            return it != null && IsArrow(it.GetComponent<ItemDrop>()?.m_itemData);
        }
        /// <summary>
        /// The pocket count sets the length of the load list, the valid range for the active index,
        /// the number of key entries and the limit in LoadProblem.
        /// </summary>
        public const int Pockets = 3;
        /// <summary>The three pockets' arrow prefab names joined by | ("" empty), in the quiver's custom data.</summary>
        public const string KeyLoad = "ValheimMMO.QuiverLoad";
        /// <summary>The pocket being shot (0-2), in the quiver's custom data.</summary>
        public const string KeyActive = "ValheimMMO.QuiverActive";
        /// <summary>
        /// Always returns exactly Pockets entries: missing parts become "" and extra parts are
        /// dropped. A stored "ArrowWood|" gives ["ArrowWood", "", ""], and no entry gives three
        /// empty strings, because "".Split gives one empty part.
        /// </summary>
        public static string[] Loads(ItemDrop.ItemData quiver)
        {
            var loads = new string[Pockets];
            string s = quiver != null && quiver.m_customData.TryGetValue(KeyLoad, out var v) ? v : "";
            var parts = s.Split('|');
            for (int i = 0; i < Pockets; i++) loads[i] = i < parts.Length ? parts[i] : "";
            return loads;
        }
        private static void SetLoads(ItemDrop.ItemData quiver, string[] loads)
        {
            // When every pocket is empty the key is removed instead of storing "||", so an
            // unloaded quiver carries no pocket data.
            if (loads.All(x => x.Length == 0)) quiver.m_customData.Remove(KeyLoad);
            else quiver.m_customData[KeyLoad] = string.Join("|", loads);
        }
        /// <summary>
        /// Falls back to pocket 0 when the entry is missing, isn't a number, or lies outside 0 to
        /// 2.
        /// </summary>
        public static int Active(ItemDrop.ItemData quiver)
            => quiver != null && quiver.m_customData.TryGetValue(KeyActive, out var s) && int.TryParse(s, out int i) && i >= 0 && i < Pockets ? i : 0;
        /// <summary>
        /// Resetting _cacheFrame makes the next GetAmmoItem query in this frame resolve the new
        /// pocket instead of reusing the cached stack.
        /// </summary>
        private static void SetActive(ItemDrop.ItemData quiver, int pocket) { quiver.m_customData[KeyActive] = pocket.ToString(); _cacheFrame = -1; }

        /// <summary>Sanity check: quiver data must stay well formed.</summary>
        public static string LoadProblem(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            // Rejects a load string longer than 200 characters or with more than three |-separated
            // parts; "a|b|c" has three parts and passes.
            if (item.m_customData.TryGetValue(KeyLoad, out var s) && (s.Length > 200 || s.Split('|').Length > Pockets)) return "a quiver with more than three pockets";
            // Either pocket key is reported when it sits on an item whose prefab isn't a quiver.
            if (item.m_customData.ContainsKey(KeyActive) && !IsQuiver(item)) return "quiver data on an item that is not a quiver";
            if (item.m_customData.ContainsKey(KeyLoad) && !IsQuiver(item)) return "quiver data on an item that is not a quiver";
            return null;
        }

        /// <summary>Wielder's total count of an arrow prefab across the bags.</summary>
        public static int Count(Player p, string prefab)
        {
            if (p == null || string.IsNullOrEmpty(prefab)) return 0;
            int n = 0;
            // Adds up m_stack over every inventory item with a matching drop prefab name, so split
            // stacks combine; stacks of 30 and 12 give 42.
            foreach (var i in p.GetInventory().GetAllItems())
                if (i.m_dropPrefab != null && i.m_dropPrefab.name == prefab) n += i.m_stack;
            return n;
        }

        /// <summary>The bag stack nocking a pocket puts up: the current ammo item while it is a
        /// stack of that prefab, else the smallest stack of it.</summary>
        public static ItemDrop.ItemData StackOf(Player p, string prefab)
        {
            if (p == null || string.IsNullOrEmpty(prefab)) return null;
            // m_ammoItem is read directly so that the GetAmmoItem postfix doesn't run.
            var cur = p.GetAmmoItemRaw();
            // The current ammo is kept if it is this prefab and still in the inventory, which
            // avoids switching stacks on every tick.
            if (cur != null && cur.m_dropPrefab != null && cur.m_dropPrefab.name == prefab && p.GetInventory().ContainsItem(cur)) return cur;
            ItemDrop.ItemData best = null;
            // Otherwise the smallest non-empty stack wins, and the strict < keeps the first one
            // found on a tie: stacks of 50, 7 and 7 pick the first 7.
            foreach (var i in p.GetInventory().GetAllItems())
                if (i.m_dropPrefab != null && i.m_dropPrefab.name == prefab && i.m_stack > 0)
                    if (best == null || i.m_stack < best.m_stack) best = i;
            return best;
        }

        /// <summary>Prefab of the pocket being shot, or null (no quiver / pocket empty).</summary>
        public static string ActivePrefab(Player p)
        {
            if (!Enabled) return null;
            var q = Worn(p);
            if (q == null) return null;
            string prefab = Loads(q)[Active(q)];
            // An empty active pocket maps to null, and callers take that as the signal to leave
            // the game's own ammo choice.
            return prefab.Length > 0 ? prefab : null;
        }

        /// <summary>Loads an arrow stack into a pocket and nocks its kind. Returns null on
        /// success, a reason otherwise.</summary>
        public static string Load(Player p, int pocket, ItemDrop.ItemData arrows)
        {
            var q = Worn(p);
            if (!Enabled) return "Quivers are not enabled on this realm";
            if (q == null) return "Wear a quiver in the Quiver slot (K) first";
            if (pocket < 0 || pocket >= Pockets) return "No such pocket";
            if (!IsArrow(arrows) || arrows.m_dropPrefab == null) return "Only arrows go in a quiver";
            string prefab = arrows.m_dropPrefab.name;
            var loads = Loads(q);
            // If this kind of arrow already sits in another pocket, the two pockets swap, so a
            // kind is never in two pockets: loading A into pocket 1 of [A, B, ""] gives [B, A,
            // ""].
            int other = Array.IndexOf(loads, prefab);
            if (other >= 0 && other != pocket) loads[other] = loads[pocket];
            // Checked before the pocket is written, so it is true only when the quiver held
            // nothing at all.
            bool fresh = loads.All(x => x.Length == 0);
            loads[pocket] = prefab;
            SetLoads(q, loads);
            // Clears the per-frame ammo cache even when the active pocket doesn't change, because
            // the active pocket's contents may just have been replaced.
            _cacheFrame = -1;
            // The target pocket becomes active on the first load, when it was already the active
            // pocket, or when the arrow kind was moved out of the active pocket, so the bow keeps
            // shooting the same kind.
            if (fresh || Active(q) == pocket || other == Active(q)) SetActive(q, pocket);
            _shownFor = null;
            return null;
        }

        /// <summary>Empties a pocket (drag it to the inventory side).</summary>
        public static void Unload(Player p, int pocket)
        {
            var q = Worn(p);
            if (q == null || pocket < 0 || pocket >= Pockets) return;
            var loads = Loads(q);
            // Only the pocket's name is cleared, because the arrows never left the bags; the
            // active index stays, so if that pocket was active ActivePrefab returns null and the
            // game picks the ammo.
            loads[pocket] = "";
            SetLoads(q, loads);
            _shownFor = null;
        }

        /// <summary>Shoots a pocket's arrows (key, action bar). True on success.</summary>
        public static bool Select(Player p, int pocket, bool say = true)
        {
            if (p == null || !Enabled) return false;
            var q = Worn(p);
            if (q == null) { if (say) p.Message(MessageHud.MessageType.TopLeft, "Wear a quiver in the Quiver slot (K) to switch arrows"); return false; }
            if (pocket < 0 || pocket >= Pockets) return false;
            string prefab = Loads(q)[pocket];
            if (prefab.Length == 0) { if (say) p.Message(MessageHud.MessageType.TopLeft, $"Quiver pocket {pocket + 1} is empty: drop arrows on it (K)"); return false; }
            // The pocket becomes active even when no arrows of its kind remain, but Tick can then
            // move on to the next stocked pocket within a quarter second.
            SetActive(q, pocket);
            var stack = StackOf(p, prefab);
            if (stack != null) Nock(p, stack);
            if (say) p.Message(MessageHud.MessageType.TopLeft, stack != null ? $"Quiver: {NameOf(prefab)} ({Count(p, prefab)})" : "Quiver: no " + NameOf(prefab) + " left in your bags");
            // Counts every successful selection, including one that found no arrows left in the
            // bags.
            Switches++;
            _shownFor = null;
            return true;
        }

        /// <summary>An action-bar binding of an arrow prefab: shoots its pocket if it is loaded,
        /// else loads it from the bags into a free pocket.</summary>
        public static bool SelectPrefab(Player p, string prefab)
        {
            var q = Worn(p);
            if (!Enabled || q == null) { if (p != null) p.Message(MessageHud.MessageType.TopLeft, "Wear a quiver in the Quiver slot (K) to switch arrows"); return false; }
            var loads = Loads(q);
            int pocket = Array.IndexOf(loads, prefab);
            if (pocket < 0)
            {
                // If the kind isn't loaded, the first empty pocket is used together with the stack
                // StackOf would nock; the call fails unless both exist.
                pocket = Array.IndexOf(loads, "");
                var a = StackOf(p, prefab);
                if (pocket < 0 || a == null) { p.Message(MessageHud.MessageType.TopLeft, NameOf(prefab) + " isn't in your quiver"); return false; }
                // Load's refusal text is dropped; if it refuses, for example because the prefab
                // isn't an arrow, the pocket stays empty and Select reports that.
                Load(p, pocket, a);
            }
            return Select(p, pocket);
        }

        public static string NameOf(string prefab)
        {
            var it = !string.IsNullOrEmpty(prefab) && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            string n = it != null ? it.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name : null;
            // Falls back to the raw prefab name when the item or the localisation isn't available,
            // and to "" when the prefab is null.
            return n == null || Localization.instance == null ? (prefab ?? "") : Localization.instance.Localize(n);
        }
        public static Sprite IconOf(string prefab)
        {
            var it = !string.IsNullOrEmpty(prefab) && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            // Returns null when the prefab is unknown or ObjectDB isn't ready.
            return it != null ? it.GetComponent<ItemDrop>()?.m_itemData.GetIcon() : null;
        }

        /// <summary>Equips the stack as ammo unless it already is.</summary>
        private static void Nock(Player p, ItemDrop.ItemData stack)
        {
            // Compares against m_ammoItem read through AmmoField, not GetAmmoItem, so the postfix
            // can't answer for the check; a stack that is already current and equipped isn't
            // equipped again.
            if (AmmoField(p) == stack && stack.m_equipped) return;
            p.EquipItem(stack, false);
        }

        /// <summary>Pocket switches this session.</summary>
        public static int Switches { get; private set; }
        /// <summary>
        /// Set only by the automatic move in Tick, as "old arrows -&gt; new arrows".
        /// </summary>
        public static string LastSwitch { get; private set; }

        /// <summary>
        /// Game time before which Tick skips its quarter-second work.
        /// </summary>
        private static float _next;

        /// <summary>Pocket keys every frame; every 0.25 s keep the active pocket nocked and roll
        /// over to the next loaded pocket when it runs out.</summary>
        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.GetInventory() == null) return;
            // Pocket keys are read only while the player is alive and isn't typing, capturing a
            // key in settings, using the console or writing in chat, so text entry never switches
            // pockets.
            if (Enabled && !p.IsDead() && !ValheimMMO.UI.UiKit.Typing && !ValheimMMO.UI.SettingsPanel.Capturing
                && !global::Console.IsVisible() && !(Chat.instance != null && Chat.instance.HasFocus()))
                for (int i = 0; i < Pockets; i++)
                    if (Keys[i] != null && ValheimMMO.WowHud.ActionBar.KeyBind.Parse(Keys[i].Value).Down())
                        Select(p, i);
            if (Time.time < _next) return;
            // Everything below runs at most once every 0.25 s of game time.
            _next = Time.time + 0.25f;
            var q = Worn(p);
            // A worn quiver is taken off by removing its slot marker when the feature is off or
            // the player's class doesn't use the Energy resource; stats are then recalculated, and
            // the message is shown only while the feature is on.
            if (q != null && (!Enabled || !CanUse(ValheimMMO.Classes.ClassRegistry.Of(p))))
            { q.m_customData.Remove("ValheimMMO.JewelrySlot"); if (Enabled) p.Message(MessageHud.MessageType.Center, (ValheimMMO.Classes.ClassRegistry.Of(p)?.Name ?? "You") + "s can't use quivers"); StatCalculator.Invalidate(); q = null; }
            // Runs even without a quiver, so an empty string replaces whatever was published
            // before.
            Publish(p, q);
            if (q == null) return;
            var loads = Loads(q);
            int active = Active(q);
            // Only when the active pocket is loaded but none of its arrows remain are the other
            // pockets tried, in turn: with pocket 2 active, pocket 0 is tried and then pocket 1.
            // If none has arrows, the active pocket stays.
            if (loads[active].Length > 0 && Count(p, loads[active]) == 0)
                for (int step = 1; step < Pockets; step++)
                {
                    int n = (active + step) % Pockets;
                    if (loads[n].Length == 0 || Count(p, loads[n]) == 0) continue;
                    LastSwitch = NameOf(loads[active]) + " -> " + NameOf(loads[n]);
                    p.Message(MessageHud.MessageType.TopLeft, "Out of " + NameOf(loads[active]) + ": now " + NameOf(loads[n]));
                    SetActive(q, n);
                    active = n;
                    break;
                }
            var stack = loads[active].Length > 0 ? StackOf(p, loads[active]) : null;
            var cur = p.GetAmmoItemRaw();
            // Nocks only outside an attack, and only when the current ammo is empty or arrows, so
            // ammo of any other type stays equipped.
            if (stack != null && !p.InAttack() && (cur == null || cur.m_shared.m_ammoType == ArrowAmmo)) Nock(p, stack);
        }

        // =================================================================================
        // Multiplayer
        // =================================================================================

        /// <summary>ZDO key carrying the worn quiver's prefab and its pockets' arrow prefabs,
        /// joined by | ("" = no published quiver), for other clients to draw.</summary>
        public const string KeyPublished = "MMO_Quiver";
        /// <summary>
        /// The game's stable hash gives every client the same key for this entry.
        /// </summary>
        private static readonly int ZdoKey = KeyPublished.GetStableHashCode();

        /// <summary>What to publish: the quiver prefab then the three pockets'. Arrows with none
        /// left in the bags draw as empty pockets.</summary>
        public static string Published(Player p, ItemDrop.ItemData q)
        {
            if (q == null || q.m_dropPrefab == null) return "";
            string[] loads = Loads(q);
            // Loads returns a fresh array, so blanking it leaves the quiver untouched. A leather
            // quiver with pockets [ArrowWood, "", ArrowFire] and no fire arrows left publishes
            // "MMO_QuiverLeather|ArrowWood||".
            for (int i = 0; i < loads.Length; i++) if (loads[i].Length > 0 && Count(p, loads[i]) == 0) loads[i] = "";
            return q.m_dropPrefab.name + "|" + string.Join("|", loads);
        }
        /// <summary>
        /// _published and _publishedTo hold the last value written and the ZDO it went to, which
        /// lets Publish skip repeat writes.
        /// </summary>
        private static string _published;
        private static ZDO _publishedTo;
        /// <summary>
        /// Reads Character's m_nview field directly through a Harmony field reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> NView = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        private static void Publish(Player p, ItemDrop.ItemData q)
        {
            string want = Published(p, q);
            var nview = NView(p);
            if (nview == null || !nview.IsValid()) return;
            var zdo = nview.GetZDO();
            // The write is skipped only when the value, the target ZDO and the value stored in
            // that ZDO all match; a different ZDO or a changed stored value is written again.
            if (want == _published && ReferenceEquals(zdo, _publishedTo) && zdo.GetString(ZdoKey, "") == want) return;
            zdo.Set(ZdoKey, want);
            _published = want;
            _publishedTo = zdo;
        }

        /// <summary>What a player's ZDO publishes, for rendering a remote presence.</summary>
        public static string PublishedOf(ZDO zdo) => zdo == null ? "" : zdo.GetString(ZdoKey, "");

        // =================================================================================
        // Firing: the nocked pocket's arrows are the ones the bow takes.
        // =================================================================================

        /// <summary>While a pocket is active, the local player's arrow ammo comes from that
        /// pocket's stack (cached per frame); an empty pocket leaves the game's choice.</summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAmmoItem))]
        [HarmonyPostfix]
        private static void Humanoid_GetAmmoItem(Humanoid __instance, ref ItemDrop.ItemData __result)
        {
            // _inPatch keeps GetAmmoItem from being patched again while the pocket is resolved
            // inside this postfix, and only the local player is affected.
            if (_inPatch || !Enabled || !(__instance is Player p) || p != Player.m_localPlayer) return;
            // Any non-arrow result is left alone; a null result can still be replaced with the
            // pocket's arrows.
            if (__result != null && __result.m_shared.m_ammoType != ArrowAmmo) return;
            // Within one frame the cached stack is reused while it is still in the inventory and
            // not empty; SetActive and Load set _cacheFrame to -1 to force a fresh lookup.
            if (_cacheFrame == Time.frameCount && _cacheStack != null && p.GetInventory().ContainsItem(_cacheStack) && _cacheStack.m_stack > 0) { __result = _cacheStack; return; }
            _inPatch = true;
            try
            {
                string am = ActivePrefab(p);
                if (am == null) return;
                // When the game already chose a stack of the active prefab that is in the
                // inventory, that stack is kept and cached.
                if (__result != null && __result.m_dropPrefab != null && __result.m_dropPrefab.name == am && p.GetInventory().ContainsItem(__result)) { _cacheStack = __result; _cacheFrame = Time.frameCount; return; }
                var pref = StackOf(p, am);
                // A null stack is cached too, but the cache check needs a non-null stack, so the
                // next call looks it up again; the game's own result stands meanwhile.
                _cacheStack = pref;
                _cacheFrame = Time.frameCount;
                if (pref != null) __result = pref;
            }
            finally { _inPatch = false; }
        }
        /// <summary>Unpatched read of m_ammoItem.</summary>
        public static ItemDrop.ItemData GetAmmoItemRaw(this Humanoid h) => h != null ? AmmoField(h) : null;
        /// <summary>
        /// A direct field reference to m_ammoItem, shared by Nock and GetAmmoItemRaw.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> AmmoField = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_ammoItem");
        private static string _shownFor;
        /// <summary>
        /// Starts at -1, which no frame count equals, so the first query in any frame does the full
        /// lookup.
        /// </summary>
        private static int _cacheFrame = -1;
        private static ItemDrop.ItemData _cacheStack;
        private static bool _inPatch;

        /// <summary>Hover text: what a quiver holds, and what an arrow stack is loaded as.</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        [HarmonyPostfix]
        private static void ItemData_GetTooltip(ItemDrop.ItemData item, ref string __result)
        {
            if (item == null) return;
            var localPlayer = Player.m_localPlayer;
            if (IsQuiver(item))
            {
                var sb = new StringBuilder();
                sb.Append("<color=#c8c8c8>Quiver</color>: three pockets of arrows\n");
                var ls = Loads(item);
                int active = Active(item);
                for (int i = 0; i < Pockets; i++)
                {
                    // The key hint appears only when a key is bound, as in "Pocket 1 (Alt+1)".
                    string key = KeyText(i); string name0 = $"Pocket {i + 1}" + (key.Length > 0 ? " (" + key + ")" : "");
                    if (ls[i].Length == 0) { sb.Append("<color=#9d9d9d>" + name0 + ": empty</color>\n"); continue; }
                    // Counts come from the local player's bags, so a quiver shown with no local
                    // player reads x0.
                    int have = localPlayer != null ? Count(localPlayer, ls[i]) : 0;
                    bool cur = i == active;
                    sb.Append(cur ? "<color=#ffd75a>" : "<color=#e0e0e0>").Append($"{name0}: {NameOf(ls[i])} x{have}").Append(cur ? "  (shooting)" : "").Append("</color>\n");
                }
                sb.Append("<color=#9d9d9d>Rangers wear it in the Quiver slot (K). Drop arrows from your bags on a pocket under the slot; the arrows stay in your bags. Switch pockets with the Quiver keys (Settings) or put the arrows on your action bar.</color>\n");
                // The pocket summary goes before the game's own tooltip text.
                __result = sb + __result;
            }
            else if (IsArrow(item) && localPlayer != null && item.m_dropPrefab != null)
            {
                var q = Enabled ? Worn(localPlayer) : null;
                // An arrow stack whose prefab sits in a pocket of the worn quiver gets a line
                // naming that pocket, with "(shooting)" when that pocket is active.
                int seg = q != null ? Array.IndexOf(Loads(q), item.m_dropPrefab.name) : -1;
                if (seg >= 0) __result += $"\n<color=#ffd75a>In your quiver, pocket {seg + 1}{(seg == Active(q) ? " (shooting)" : "")}</color>";
            }
        }
    }
}
