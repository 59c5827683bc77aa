using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Professions;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// When a player kills a creature, its item drops go to a loot window instead of landing in
    /// the world, and they count as gathered.
    /// Only plain item drops. Drops without an ItemDrop component stay in the world. Boss drops
    /// are handed to every player who fought the boss.
    /// </summary>
    [HarmonyPatch]
    internal static class PersonalLootPatches
    {
        private static CharacterDrop _pending;
        private static long _pendingPeer;
        // Distance from the boss within which a group member who did not hit it still shares its drops.
        public const float BossShareRange = 60f;

        private static ConfigEntry<string> _sharedDrops;

        // Prefab names, comma separated, that drop to every fighter and their group like a zone
        // boss does. Hildir hands out a quest per player at the end, so each of them needs their
        // own drop.
        public const string SharedDropsDefault = "Skeleton_Hildir,Fenring_Cultist_Hildir,GoblinBrute_Hildir,GoblinShaman_Hildir";

        public static void RegisterRpcs(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>("ValheimMMO_KillLoot", (sender, pkg) =>
            {
                Vector3 pos = pkg.ReadVector3();
                int count = Mathf.Min(pkg.ReadInt(), 32);
                var me = Player.m_localPlayer;
                if (me == null || Vector3.Distance(me.transform.position, pos) > 150f && !Server.RpcGuard.FromServer(sender) && Server.RpcGuard.Refuse("ValheimMMO_KillLoot", sender, "a kill far from us")) return; // respawn finished, or a fake far away
                for (int i = 0; i < count; i++)
                {
                    string name = pkg.ReadString();
                    int amount = pkg.ReadInt();
                    if (Player.m_localPlayer == null || name == null || name.Length > 64 || amount <= 0) continue;
                    GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
                    ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (item == null) continue; // the table said an item, but not one we know; drop nothing rather than an error

                    amount = Mathf.Min(amount, Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize) * 4);
                    Gathering.OnGathered(Player.m_localPlayer, name, amount);
                    ItemDrop.ItemData data = ItemCodec.NewItem(name, amount, 1);
                    if (data != null) LootWindow.Add(data, pos);
                }
            });
        }

        // The last hit of a dying creature, to find out which player killed it.
        private static readonly
            AccessTools.FieldRef<Character, HitData> LastHit =
                AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath)), HarmonyPrefix]
        private static void Character_OnDeath_Prefix(Character __instance)
        {
            _pending = null;
            _pendingPeer = 0;

            if (!Plugin.PersonalLoot.Value || __instance.IsPlayer()) return;
            HitData hit = LastHit(__instance);
            var attacker = hit?.GetAttacker() as Player;
            if (attacker == null) return;
            _pending = __instance.GetComponent<CharacterDrop>();
            // 0 for our own kill, otherwise the killer's peer.
            _pendingPeer = attacker == Player.m_localPlayer ? 0 : hit.m_attacker.UserID;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath)), HarmonyPostfix]
        private static void Character_OnDeath_Postfix() => _pending = null;

        [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.SaveLootList)), HarmonyPrefix]
        private static bool Ragdoll_SaveLootList(Ragdoll __instance, CharacterDrop characterDrop)
        {
            // Only for the kill captured in Character_OnDeath_Prefix.
            if (characterDrop != null && Progression.ProgressionGuard.DropsNothing((characterDrop).GetComponent<Character>())) return false;
            if (characterDrop == null || characterDrop != _pending) return true;
            Capture(characterDrop, __instance.transform.position + Vector3.up * 0.75f);
            return false;
        }

        // ---- shared boss drops ------------------------------------------------
        // A zone boss drops to everyone who hurt it, plus their group members who are near the
        // fight right now, not just whoever landed the killing blow.
        private static ConfigEntry<float> _materialFactor;

        public static bool SharesDrops(Character c)
        {
            if (c == null) return false;
            if (c.IsBoss()) return true;
            string list = _sharedDrops != null ? _sharedDrops.Value : SharedDropsDefault;
            string name = Utils.GetPrefabName(c.gameObject);
            foreach (string entry in list.Split(','))
            {
                string e = entry.Trim();
                if (e.Length > 0 && string.Equals(e, name, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
        public static void Bind(ConfigFile config)
        {
            _sharedDrops = ServerConfig.Bind(config, "Loot", "SharedDropCreatures", SharedDropsDefault,
                "Creatures that drop to every fighter and their group like a zone boss does (prefab names, "
                + "comma separated): Hildir's quest bosses, whose chest each player must hand in");
            BindMaterial(config);
        }
        private static void BindMaterial(ConfigFile config)
        {
            _materialFactor = ServerConfig.Bind(config, "Loot", "MaterialDropFactor", 0.85f,
                "Creature material drops (resin, meat, leather scraps, feathers...) x this, rounded by "
                + "chance (ticket #91: a little less loot). Trophies, gear, coins, boss drops and what "
                + "an active quest still needs are never cut. 1 = Valheim's amounts");
        }
        /// <summary>Thin the material drops and keep the fraction by chance. Items an active
        /// quest still collects drop in full.</summary>
        private static List<KeyValuePair<GameObject, int>> Thin(List<KeyValuePair<GameObject, int>> drops)
        {
            float f = _materialFactor != null ? Mathf.Clamp(_materialFactor.Value, 0f, 1f) : 1f;
            if (f >= 0.999f) return drops;
            // Another peer's kill: its quests aren't known on this machine, so whatever a quest
            // collects is spared.
            var keep = _pendingPeer != 0 ? Quests.SharedQuestDrops.CollectTargets() : Quests.QuestManager.ActiveCollectTargets(Player.m_localPlayer);
            var outList = new List<KeyValuePair<GameObject, int>>(drops.Count);
            foreach (var kv in drops)
            {
                var it = kv.Key != null ? kv.Key.GetComponent<ItemDrop>() : null;
                // Trophies, gear, coins and any item an active quest is asking for drop in full.
                if (it == null || it.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material
                    || kv.Key.name == "Coins" || keep.Contains(kv.Key.name))
                {
                    outList.Add(kv);
                    continue;
                }
                float expected = kv.Value * f;
                int amount = Mathf.FloorToInt(expected) + (Random.value < expected - Mathf.Floor(expected) ? 1 : 0);
                if (amount > 0) outList.Add(new KeyValuePair<GameObject, int>(kv.Key, amount));
            }
            return outList;
        }


        private static void Capture(CharacterDrop characterDrop, Vector3 pos)
        {
            var drops = characterDrop.GenerateDropList();
            var leftover = new List<KeyValuePair<GameObject, int>>();

            var victim = characterDrop.GetComponent<Character>();
            if (victim != null && SharesDrops(victim))
            {
                // Each player gets their own copy of the item drops in their own window.
                long ownerPeer = _pendingPeer != 0 ? _pendingPeer : ZNet.GetUID();
                var fallen = drops.Where(kv => kv.Key.GetComponent<ItemDrop>() != null).ToList();

                var looters = BossLooters(victim, ownerPeer);
                foreach (long peer in looters) GiveTo(peer, fallen, pos);

                // Drops that are not items stay in the world.
                leftover.AddRange(drops.Where(kv => kv.Key.GetComponent<ItemDrop>() == null));
                if (leftover.Count > 0) CharacterDrop.DropItems(leftover, pos, 0.5f, characterDrop.m_cheated);
                _pending = null;
                return;
            }

            // Material thinning, spared for what a quest still needs. Bosses keep everything.
            drops = Thin(drops);
            // Offer the quest drops to the killer and the players around.
            Quests.SharedQuestDrops.Offer(victim, drops, pos, _pendingPeer != 0 ? _pendingPeer : ZNet.GetUID(), characterDrop.m_cheated);
            if (_pendingPeer != 0)
            {
                // The killer is another peer. Send the items to their loot window.
                var pkg = new ZPackage();
                var fallen = drops.Where(kv => kv.Key.GetComponent<ItemDrop>() != null).ToList();
                pkg.Write(pos);
                pkg.Write(fallen.Count);
                foreach (var kv in fallen) { pkg.Write(kv.Key.name); pkg.Write(kv.Value); }
                ZRoutedRpc.instance?.InvokeRoutedRPC(_pendingPeer, "ValheimMMO_KillLoot", pkg);
                leftover.AddRange(drops.Where(kv => kv.Key.GetComponent<ItemDrop>() == null));
                // Drops that are not items stay in the world.
                if (leftover.Count > 0) CharacterDrop.DropItems(leftover, pos, 0.5f, characterDrop.m_cheated);
                _pending = null;
                return;
            }

            foreach (var kv in drops)
            {
                var item = kv.Key.GetComponent<ItemDrop>();
                if (item == null) { leftover.Add(kv); continue; } // anything that is not an item

                Gathering.OnGathered(Player.m_localPlayer, kv.Key.name, kv.Value);
                // The window takes whole stacks, so break the amount down.
                int left = kv.Value;
                int stack = Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize);
                while (left > 0)
                {
                    int n = Mathf.Min(left, stack);
                    LootWindow.Add(ItemCodec.NewItem(kv.Key.name, n, 1), pos);
                    left -= n;
                }
            }

            if (leftover.Count > 0) CharacterDrop.DropItems(leftover, pos, 0.5f, characterDrop.m_cheated);
            _pending = null;
        }

        // The killer, everyone who damaged this boss, and on the server any ready peer near the
        // boss who is in a group with one of the damagers.
        private static List<long> BossLooters(Character boss, long killer)
        {
            var looters = new HashSet<long> { killer };
            var damagers = Progression.DamageLedger.Damagers(boss);
            looters.UnionWith(damagers);
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                foreach (ZNetPeer p in ZNet.instance.GetPeers())
                {
                    if (!p.IsReady() || looters.Contains(p.m_uid)) continue;
                    if (Vector3.Distance(p.GetRefPos(), boss.transform.position) > BossShareRange) continue;
                    if (damagers.Any(d => Progression.DamageLedger.SameGroup(d, p.m_uid)))
                        looters.Add(p.m_uid);
                }
            }

            // 0 is no peer.
            looters.Remove(0);
            return looters.ToList();
        }

        // One player's copy of the drops, either into our own window or sent to their peer.
        private static void GiveTo(long peer, List<KeyValuePair<GameObject, int>> items, Vector3 pos)
        {
            if (peer == ZNet.GetUID())
            {
                if (Player.m_localPlayer == null) return;
                foreach (var d in items)
                {
                    Gathering.OnGathered(Player.m_localPlayer, d.Key.name, d.Value);
                    var data = ItemCodec.NewItem(d.Key.name, d.Value, 1);
                    if (data != null) LootWindow.Add(data, pos);
                }
                return;
            }

            var pkg = new ZPackage();
            pkg.Write(pos);
            pkg.Write(items.Count);
            foreach (var d in items) { pkg.Write(d.Key.name); pkg.Write(d.Value); }
            ZRoutedRpc.instance?.InvokeRoutedRPC(peer, "ValheimMMO_KillLoot", pkg);
        }

        // Creatures without a ragdoll drop from their center point.
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.OnDeath)), HarmonyPrefix]
        private static bool CharacterDrop_OnDeath(CharacterDrop __instance, Character ___m_character, bool ___m_dropsEnabled)
        {
            if (Progression.ProgressionGuard.DropsNothing(___m_character)) return false;

            if (!___m_dropsEnabled || ___m_character == null || __instance != _pending) return true;
            Capture(__instance, ___m_character.GetCenterPoint());
            return false;
        }
    }
}
