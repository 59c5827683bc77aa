using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Quests;
using ValheimMMO.UI;

namespace ValheimMMO.Cosmetics
{
    // Transmog: an item keeps its stats but takes the look of another collected item of the same kind.
    //
    // Custom data:
    //   KeyAppearance (on an item)   -> prefab of the look, or "-" = hidden (helmet/cape/belt only).
    //   KeyWardrobe (on the player)  -> comma separated appearances collected in local play.
    public static class Transmog
    {
        public const string KeyAppearance = "ValheimMMO.Transmog";
        public const string KeyWardrobe = "ValheimMMO.Wardrobe";
        public const string Hidden = "-";

        // The gear slots that can take a look.
        public static readonly GearSlot[] Slots =
        {
            GearSlot.Head, GearSlot.Back, GearSlot.Chest, GearSlot.Legs, GearSlot.Utility,
            GearSlot.Set1Main, GearSlot.Set1Off, GearSlot.Set2Main, GearSlot.Set2Off,
        };

        // -- What an item is made of, in terms the look must match --

        public static string Kind(ItemDrop.ItemData.SharedData s)
        {
            if (s == null) { return null; }
            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return "head";
                case ItemDrop.ItemData.ItemType.Chest: return "chest";
                case ItemDrop.ItemData.ItemType.Legs: return "legs";
                case ItemDrop.ItemData.ItemType.Shoulder: return "cape";
                case ItemDrop.ItemData.ItemType.Utility: return "utility";
                case ItemDrop.ItemData.ItemType.Shield: return "shield";
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    // Building tools, fishing rods and skill-less items have no look to trade.
                    if ((s.m_buildPieces != null) || s.m_skillType == Skills.SkillType.Fishing || s.m_skillType == Skills.SkillType.None) { return null; }
                    // Same weapon type and same skill; blood magic and quarterstaffs count as elemental magic.
                    var skill = s.m_skillType == Skills.SkillType.BloodMagic || QuarterstaffSkill.Is(s.m_skillType) ? Skills.SkillType.ElementalMagic : s.m_skillType;
                    // For example "weapon:OneHandedWeapon:Swords". Blood magic and quarterstaff
                    // items both end in ElementalMagic, so they can share looks.
                    return "weapon:" + s.m_itemType + ":" + skill;
            }
            return null;
        }

        public static string Kind(ItemDrop.ItemData item)
        {
            // An item without a drop prefab has no kind, so it can neither take nor give a look.
            if (item == null || item.m_dropPrefab == null) { return null; }
            return Kind(item.m_shared);
        }

        public static ItemDrop.ItemData PrefabItem(string prefab)
        {
            if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null) { return null; }
            var go = ObjectDB.instance.GetItemPrefab(prefab);
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData : null;
        }

        public static string KindOf(string prefab)
        {
            return Kind(PrefabItem(prefab)?.m_shared);
        }

        // Hidden makes the look disappear.
        public static bool Hideable(string kind)
        {
            return kind == "head" || kind == "cape" || kind == "utility";
        }

        // Every kind with a look to collect, belts excepted.
        public static bool Teaches(ItemDrop.ItemData item)
        {
            var kind = Kind(item);
            // Belts never enter the wardrobe, which matches them only being hideable.
            return kind != null && kind != "utility";
        }

        // -- Rules. Pure. Returns null when allowed, otherwise the reason to show. --

        // The look must match the item's slot and, for weapons, its type and skill.
        public static string Rule(string classId, string itemPrefab, string appearance, Func<string, bool> collected)
        {
            var kind = Kind(PrefabItem(itemPrefab)?.m_shared);
            if (kind == null) { return "That item can't be transmogrified."; }

            // Once the item has a kind, clearing the look or picking its own look is always
            // allowed.
            if (string.IsNullOrEmpty(appearance) || appearance == itemPrefab) { return null; }

            if (appearance == Hidden)
            {
                return Hideable(kind) ? null : "Only helmets, capes and belts can be hidden.";
            }

            // Belts reach this point only when asking for a real look, which is never allowed.
            if (kind == "utility") { return "Belts can only be hidden."; }

            var looks = PrefabItem(appearance);
            var looksKind = Kind(looks?.m_shared);
            if (looksKind == null) { return "That is not an appearance."; }
            if (looksKind != kind)
            {
                return kind.StartsWith("weapon:") ? "Weapons can only look like the same type of weapon." : "Only an item for the same slot.";
            }

            // This runs after the kind checks, so a wrong slot or weapon type is reported before a
            // missing collection.
            if (collected == null || !collected(appearance)) { return "You haven't collected that appearance."; }

            // What it looks like has to be wearable now.
            var cls = ClassRegistry.Get(classId);
            // With no class found, proficiency is not checked.
            if (cls != null && Proficiency.Check(cls, looks) == Proficiency.Use.No)
            {
                return "Your class can't use that kind of item.";
            }
            return null;
        }

        // Free when going back to the item's own look.
        public static int Cost(ItemDrop.ItemData item, string appearance)
        {
            if (item == null || string.IsNullOrEmpty(appearance)) { return 0; }
            // Going back to the item's own prefab is free, the same as clearing it.
            if (item.m_dropPrefab != null && appearance == item.m_dropPrefab.name) { return 0; }
            // For item level 5 this is 30 + 5 * 9 = 75 gold. Level 0 costs 30.
            return 30 + LootRoller.ItemLevel(item) * 9;
        }

        // -- The item's own state --

        public static string AppearanceOf(ItemDrop.ItemData item)
        {
            // A stored null reads as no look.
            return item != null && item.m_customData.TryGetValue(KeyAppearance, out var v) ? (v ?? "") : "";
        }

        public static bool IsTransmogrified(ItemDrop.ItemData item)
        {
            return AppearanceOf(item).Length > 0;
        }

        public static string DisplayName(string prefab)
        {
            if (prefab == Hidden) { return "Hidden"; }
            var item = PrefabItem(prefab);
            return item != null && Localization.instance != null
                ? Localization.instance.Localize(item.m_shared.m_name)
                : prefab;
        }

        public static Sprite Icon(string prefab)
        {
            var item = PrefabItem(prefab);
            return item != null && item.m_shared.m_icons != null && item.m_shared.m_icons.Length > 0 ? item.m_shared.m_icons[0] : null;
        }

        public static List<string> AllOfKind(string kind)
        {
            var list = new List<string>();
            if (ObjectDB.instance == null || kind == null) { return list; }
            foreach (var go in ObjectDB.instance.m_items)
            {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                // Prefabs are listed in ObjectDB order. Any with the matching kind are included,
                // collected or not.
                if (drop != null && Kind(drop.m_itemData.m_shared) == kind) { list.Add(go.name); }
            }
            return list;
        }

        // -- Persistence (server) --

        // Every equipped item the character has together with what it looks like right now
        public static void Inspect(ItemDrop.ItemData item, Server.SaveSummary s)
        {
            if (item == null || item.m_dropPrefab == null) { return; }
            var prefab = item.m_dropPrefab.name;
            // Only equipped items count as collectable, but every inspected item reports its look
            // as "prefab>look".
            if (item.m_equipped && Teaches(item)) { s.Collectable.Add(prefab); }
            var look = AppearanceOf(item);
            if (look.Length > 0) { s.Appearances.Add(prefab + ">" + look); }
        }

        // -- The wardrobe --

        public static bool ServerMode => Server.CharacterClient.Active;

        // Bumped whenever the wardrobe or an item's look changes, so windows know to rebuild.
        public static int Version { get; private set; }

        private static readonly HashSet<string> ServerWardrobe = new HashSet<string>();
        private static readonly HashSet<string> LocalWardrobe = new HashSet<string>();
        private static bool _serverReceived;
        private static string _localCacheFor;

        // Collected but the save that confirmed them for the server hasn't come back yet. Shown as collected meanwhile.
        public static readonly HashSet<string> Unconfirmed = new HashSet<string>();

        // True once whichever wardrobe this session uses is loaded. The window waits for this before its first build.
        public static bool WardrobeReady => !ServerMode || _serverReceived;

        // On a server this is what the server last sent, never what this client saved.
        public static IEnumerable<string> Collected(Player p)
        {
            if (ServerMode) { return ServerWardrobe; }
            LoadLocal(p);
            return LocalWardrobe;
        }

        // Whether an item may be chosen as something to look like.
        public static bool IsCollected(Player p, string prefab)
        {
            // In server mode only what the server sent counts. Unconfirmed entries are not
            // accepted as looks here.
            return ServerMode ? ServerWardrobe.Contains(prefab) : LoadLocal(p) && LocalWardrobe.Contains(prefab);
        }

        private static bool LoadLocal(Player p)
        {
            // Without a player there is no wardrobe, so IsCollected reports false in local play.
            if (p == null) { return false; }
            p.m_customData.TryGetValue(KeyWardrobe, out var raw);
            raw = raw ?? "";
            // The cache is keyed by the raw string, so it is parsed again only when the stored
            // value changes. _localCacheFor starts null, so even an empty wardrobe is parsed once.
            if (_localCacheFor == raw) { return true; }
            LocalWardrobe.Clear();
            foreach (var id in raw.Split(','))
            {
                if (id.Length > 0) { LocalWardrobe.Add(id); }
            }
            _localCacheFor = raw;
            return true;
        }

        // Remember these prefabs for the player. Returns how many were actually new to them, so a repeat makes no fuss.
        public static int Learn(Player p, IEnumerable<string> prefabs, bool announce = true)
        {
            if (p == null) { return 0; }
            var added = new List<string>();
            foreach (var prefab in prefabs)
            {
                if (ServerMode)
                {
                    // Held as unconfirmed until the server's wardrobe lists it.
                    if (!ServerWardrobe.Contains(prefab) && Unconfirmed.Add(prefab)) { added.Add(prefab); }
                }
                else
                {
                    LoadLocal(p);
                    if (LocalWardrobe.Add(prefab)) { added.Add(prefab); }
                }
            }

            if (added.Count == 0) { return 0; }

            if (!ServerMode)
            {
                // Only local play keeps the wardrobe on the player.
                var value = string.Join(",", LocalWardrobe.OrderBy(x => x).ToArray());
                p.m_customData[KeyWardrobe] = value;
                _localCacheFor = value;
                if (announce) { Announce(p, added); }
            }
            Version++;
            return added.Count;
        }

        // An item whose look isn't collected yet is about to leave the player.
        // Returns true when it still has a look to teach.
        public static bool BeforeLeave(Player p, ItemDrop.ItemData item)
        {
            if (p == null || item == null || item.m_dropPrefab == null || !Teaches(item)
                || IsCollected(p, item.m_dropPrefab.name))
            { return false; }
            if (!ServerMode) { return true; }
            // This is paired with EscrowClient.After, called in Left once the item is reported.
            Server.EscrowClient.Before();
            return true;
        }

        // An item just left the player. Locally its look is learned; on a server it is reported as an escrow item.
        public static void Left(Player p, ItemDrop.ItemData item, int amount, string how)
        {
            if (p == null || item == null || item.m_dropPrefab == null || !Teaches(item)) { return; }
            var prefab = item.m_dropPrefab.name;
            if (!ServerMode)
            {
                Learn(p, new[] { prefab });
                return;
            }
            if (ZRoutedRpc.instance == null) { return; }
            var id = Server.EscrowItems.Key(item);
            // An item without an escrow key is not reported.
            if (id == null) { return; }
            var pkg = new ZPackage();
            pkg.Write("left");
            pkg.Write(how);
            pkg.Write(prefab);
            pkg.Write(id);
            // At least 1 is reported, even for a zero or negative amount.
            pkg.Write(Mathf.Max(1, amount));
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_Transmog", pkg);
            Server.EscrowClient.After();
        }

        private static void Announce(Player p, List<string> added)
        {
            // Only the local player is shown the message.
            if (p == null || p != Player.m_localPlayer || added.Count == 0) { return; }
            var msg = added.Count == 1
                ? "Appearance collected: " + DisplayName(added[0])
                : $"{added.Count} appearances collected";
            p.Message(MessageHud.MessageType.TopLeft, msg);
        }

        internal static void OnServerWardrobe(List<string> prefabs)
        {
            // The new entries must be found before ServerWardrobe is cleared, or none would be
            // fresh.
            var fresh = prefabs.Where(x => !ServerWardrobe.Contains(x)).ToList();
            // Read before _serverReceived is set, so only the first wardrobe after a reset counts
            // as the login one.
            var first = !_serverReceived;
            ServerWardrobe.Clear();
            foreach (var p in prefabs) { ServerWardrobe.Add(p); }
            // Anything the server now lists is confirmed. What stays in Unconfirmed still waits
            // for a save to reach the server.
            Unconfirmed.ExceptWith(ServerWardrobe);
            _serverReceived = true;
            Version++;
            // On login this only confirms what you already know — an announcement there would be noise.
            if (!first) { Announce(Player.m_localPlayer, fresh); }
        }

        // Reset back to the default when the player didn't give us a look
        public static void Request(Player p, ItemDrop.ItemData item, string appearance, Action<string> done = null, bool free = false)
        {
            appearance = appearance ?? "";
            // Choosing the item's own prefab becomes the empty look, so Apply removes the key and
            // Cost returns 0.
            if (item != null && item.m_dropPrefab != null && appearance == item.m_dropPrefab.name) { appearance = ""; }

            var problem = p == null || item == null || item.m_dropPrefab == null
                ? "Nothing equipped there."
                : !WardrobeReady
                    ? "Your collection is still loading."
                    : Rule(ProgressionData.Get(p).ClassId, item.m_dropPrefab.name, appearance, a => IsCollected(p, a));

            // Callers may waive the cost.
            var cost = free ? 0 : Cost(item, appearance);
            if (problem == null && Gold.Get(p) < cost) { problem = "You need " + Economy.Format(cost) + "."; }
            // Because of that, resetting an item that was never transmogrified compares "" with ""
            // and is refused as already looking like that.
            if (problem == null && AppearanceOf(item) == appearance) { problem = "It already looks like that."; }
            if (problem != null)
            {
                Finish(done, problem);
                return;
            }

            if (!ServerMode)
            {
                Finish(done, Apply(p, item, appearance, cost));
                return;
            }

            // Ids start at 1 and only grow during the session, so a late reply cannot match a
            // newer request.
            var id = _nextRequest++;
            Waiting[id] = new PendingChange
            {
                Item = item,
                Appearance = appearance,
                Cost = cost,
                Sent = Time.time,
                Done = done,
            };
            SendRaw(id, item.m_dropPrefab.name, appearance);
        }

        // Sends a change to the server; the answer comes back under the same id.
        public static void SendRaw(int id, string itemPrefab, string appearance)
        {
            if (ZRoutedRpc.instance == null) { return; }
            var pkg = new ZPackage();
            pkg.Write("set");
            pkg.Write(id);
            pkg.Write(itemPrefab ?? "");
            pkg.Write(appearance ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_Transmog", pkg);
        }

        // The result is also kept in LastResult for windows that passed no callback.
        private static void Finish(Action<string> done, string result)
        {
            // Success is stored as "", so LastResult is never null.
            LastResult = result ?? "";
            done?.Invoke(result);
        }

        private static string Apply(Player p, ItemDrop.ItemData item, string appearance, int cost)
        {
            // It may have been dropped or repaired while the server was deciding.
            if (!p.GetInventory().ContainsItem(item)) { return "That item is no longer in your bags."; }
            // Gold is checked again here because it can change between the check in Request and
            // the server's answer.
            if (cost > 0 && !Gold.TrySpend(p, cost)) { return "You need " + Economy.Format(cost) + "."; }

            if (appearance.Length == 0)
            {
                item.m_customData.Remove(KeyAppearance);
            }
            else
            {
                item.m_customData[KeyAppearance] = appearance;
                // Binding happens only when a look is set, not when it is cleared.
                Binding.Bind(item, p);
            }
            // The visuals are refreshed after the data changes so they show the new look.
            TransmogVisuals.Refresh(p);
            Version++;
            return null;
        }

        private static int _nextRequest = 1;
        public static string LastResult { get; internal set; } = "";

        // A change waiting for the server's answer.
        private class PendingChange
        {
            public ItemDrop.ItemData Item;
            public string Appearance;
            public int Cost;
            public float Sent;
            public Action<string> Done;
        }

        private static readonly Dictionary<int, PendingChange> Waiting = new Dictionary<int, PendingChange>();

        internal static void OnSetReply(int id, bool ok, string message)
        {
            // A reply whose id is no longer waiting, because it timed out or was cleared on
            // disconnect, only updates LastResult. Nothing is applied to the item and no gold is
            // spent.
            if (!Waiting.TryGetValue(id, out var change)) { LastResult = ok ? "" : message; return; }
            Waiting.Remove(id);
            var p = Player.m_localPlayer;
            // Gold is only taken in Apply, after the server says yes. The item and cost are the
            // ones captured when the request was sent.
            Finish(change.Done, !ok ? message : p == null ? "Not in the world." : Apply(p, change.Item, change.Appearance, change.Cost));
        }

        private static ZRoutedRpc _registeredOn;
        private static float _nextScan;
        private static float _nextList;

        private static void RegisterRpc()
        {
            if (ZRoutedRpc.instance == null) { return; }
            // Registering once per ZRoutedRpc instance keeps a handler from being added twice
            // while still covering a reconnect.
            if (_registeredOn == ZRoutedRpc.instance) { return; }
            _registeredOn = ZRoutedRpc.instance;
            _registeredOn.Register<ZPackage>("ValheimMMO_TransmogReply", RPC_Reply);
        }

        public static void Tick()
        {
            TransmogServer.Tick();
            // When this holds, only the server tick runs. Nothing below applies to a client.
            if (Automation.TestBridge.IsServer) { return; }
            // With no network there is no session. All server-derived state is dropped so the next
            // server starts from nothing, and the RPC is registered again on its new instance.
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                _registeredOn = null;
                _serverReceived = false;
                ServerWardrobe.Clear();
                Unconfirmed.Clear();
                Waiting.Clear();
                TransmogVisuals.ClearPreview(null);
                return;
            }
            RegisterRpc();
            var p = Player.m_localPlayer;
            if (p == null) { return; }

            if (ServerMode && !_serverReceived && Server.CharacterClient.Chosen && Time.time >= _nextList)
            {
                // While no wardrobe has arrived, the request is sent again every 5 seconds.
                _nextList = Time.time + 5f;   // asked again until the server answers
                RequestWardrobe();
            }

            // Ids are collected first because Waiting cannot be changed while it is being
            // enumerated. A change older than 15 seconds is given up.
            foreach (var id in Waiting.Where(kv => Time.time - kv.Value.Sent > 15f).Select(kv => kv.Key).ToList())
            {
                var change = Waiting[id];
                Waiting.Remove(id);
                Finish(change.Done, "The server didn't answer.");
            }

            if (Time.time < _nextScan) { return; }
            // The inventory is scanned at most once a second.
            _nextScan = Time.time + 1f;
            Scan(p);
        }

        public static void RequestWardrobe()
        {
            if (ZRoutedRpc.instance == null) { return; }
            var pkg = new ZPackage();
            pkg.Write("list");
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_Transmog", pkg);
        }

        // Saved on a timer so a crash loses at most half a minute of unlocks.
        private static float _nextConfirmSave;
        public static void ConfirmSoon()
        {
            // The save happens only on a server, only with something unconfirmed, and at most once
            // every 30 seconds.
            if (!ServerMode || Unconfirmed.Count == 0 || Time.time < _nextConfirmSave) { return; }
            _nextConfirmSave = Time.time + 30f;
            Server.CharacterClient.SaveNow();
        }

        // Equipped items the wardrobe doesn't have yet, and items carrying a look the wardrobe lost.
        private static void Scan(Player p)
        {
            var inv = p.GetInventory();
            if (inv == null) { return; }

            List<string> fresh = null;
            foreach (var item in inv.GetAllItems())
            {
                if (item.m_dropPrefab == null || !item.m_equipped || !Teaches(item)) { continue; }
                var prefab = item.m_dropPrefab.name;
                if (IsCollected(p, prefab) || Unconfirmed.Contains(prefab)) { continue; }
                // The same prefab equipped twice is learned only once per scan.
                if (fresh != null && fresh.Contains(prefab)) { continue; }
                (fresh ?? (fresh = new List<string>())).Add(prefab);
            }
            if (fresh != null) { Learn(p, fresh); }

            if (!WardrobeReady) { return; }   // a stale local list must not be taken for what the server allows

            var changed = false;
            foreach (var item in inv.GetAllItems())
            {
                var look = AppearanceOf(item);
                // Hidden is never in a wardrobe, so it is skipped here. Every item in the bags,
                // not just equipped ones, loses a look that is no longer collected.
                if (look.Length == 0 || look == Hidden || IsCollected(p, look)) { continue; }
                item.m_customData.Remove(KeyAppearance);
                changed = true;
            }
            if (changed) { TransmogVisuals.Refresh(p); }
        }

        private static void RPC_Reply(long sender, ZPackage pkg)
        {
            var op = pkg.ReadString();
            if (op == "wardrobe")
            {
                var n = pkg.ReadInt();
                var list = new List<string>(n);
                for (var i = 0; i < n; i++) { list.Add(pkg.ReadString()); }
                OnServerWardrobe(list);
            }
            else if (op == "set")
            {
                var id = pkg.ReadInt();
                var ok = pkg.ReadBool();
                var message = pkg.ReadString();
                OnSetReply(id, ok, message);
            }
        }

        // -- The transmogrifiers, one per camp --

        public static void Register()
        {
            var db = QuestManager.Db;
            if (db == null) { return; }
            // The capital's transmogrifier stands at its own offset and facing. The other camps
            // share one.
            Add(db, "transmog_capital", "Sigrid", "capital", 12, 20, 200);
            Add(db, "transmog_swamp", "Ylva", "swamp", -12, 10, 135);
            Add(db, "transmog_plains", "Hervor", "plains", -12, 10, 135);
            Add(db, "transmog_mistlands", "Saga", "mistlands", -12, 10, 135);
        }

        private static void Add(QuestDatabase db, string id, string name, string camp, float x, float z, float facing)
        {
            // Register can run again without adding a transmogrifier twice.
            if (db.npcs.Any(n => n.id == id)) { return; }
            db.npcs.Add(new NpcDef
            {
                id = id, name = name, title = "Transmogrifier", role = "transmog",
                camp = camp,
                greeting = "Keep your armor, change its look. Anything you have worn, sold, salvaged or destroyed, I can copy.",
                prefabs = new List<string> { "Hildir", "Haldor" },
                offsetX = x, offsetZ = z, facing = facing,
            });
        }
    }
}
