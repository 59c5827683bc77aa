using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Bank;
using ValheimMMO.Battlegrounds;
using ValheimMMO.Building;
using ValheimMMO.Core;
using ValheimMMO.Guilds;
using ValheimMMO.Server;

namespace ValheimMMO.InventoryExt
{
    /// <summary>
    /// Several players working one chest at once: the dedicated server keeps the
    /// chest; every move inside it is a server transaction; a crash journal makes it whole again.
    /// Off until the live shared test and the stock relog test both pass with it on.
    /// </summary>
    public static class SharedChest
    {
        public const string ReqRpc = "ValheimMMO_SharedChest";
        public const string ReplyRpc = "ValheimMMO_SharedChestR";

        /// <summary>How far away a chest can be reached, in metres.</summary>
        public const float Reach = 10f;

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<int> MaxViewers;

        private static ZRoutedRpc _registeredOn;

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "SharedChests", "Enabled", false,
                "Several players can have one chest open at once (whoever the ward lets open chests): "
                + "the server keeps the chest, every move in it is a server transaction and a crash "
                + "journal keeps it whole (DESIGN.md 110). Off until run_sharedchest_tests.py and "
                + "run_quickstack_tests.py pass with it on");
            MaxViewers = ServerConfig.Bind(config, "SharedChests", "MaxViewers", 8,
                "How many players may have one chest open at the same time");
        }

        /// <summary>Read every time a chest opens: the operator can switch sharing off live.</summary>
        public static bool On => Enabled == null || Enabled.Value;

        /// <summary>Registers the RPCs once and drains the journal on the server.</summary>
        public static void Tick()
        {
            // Losing the network drops all shared state, but only if handlers were registered.
            // Clearing _registeredOn makes the next session register again.
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                if (_registeredOn != null)
                {
                    SharedChestServer.Reset();
                    SharedChestClient.Reset();
                }

                _registeredOn = null;
                return;
            }

            // A new ZRoutedRpc instance means a new session. Client and server state is wiped
            // before the handlers go onto it, so nothing from the old session carries over.
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                SharedChestServer.Reset();
                SharedChestClient.Reset();
                _registeredOn.Register<ZPackage>(ReqRpc,
                    (sender, pkg) =>
                    {
                        // Requests are acted on only by the server; a client that gets one ignores
                        // it.
                        if (ZNet.instance != null && ZNet.instance.IsServer())
                        {
                            SharedChestServer.Request(sender, pkg);
                        }
                    });
                _registeredOn.Register<ZPackage>(ReplyRpc, SharedChestClient.Reply);
            }

            if (ZNet.instance.IsServer())
            {
                // Drain the crash journal.
                SharedChestJournal.Tick();
                SharedChestServer.Tick();
            }

            // A listen host is server and client in one: it drains its own replies here too.
            if (!ZNet.instance.IsDedicated())
            {
                SharedChestClient.Tick();
            }
        }

        /// <summary>
        /// m_nview is private, so it is read through a Harmony field reference rather than
        /// reflection on each call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Container, ZNetView> ContainerView =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");

        /// <summary>A chest's world identity: the container's own ZNetView, never a caller's pick.</summary>
        public static ZNetView ViewOf(Container c)
        {
            return c == null ? null : ContainerView(c);
        }

        /// <summary>Containers that are really someone's chest: placed in the world, not a ship's
        /// or a wagon's, not a tombstone, not the guild coffer, not a banker's box.</summary>
        public static bool Eligible(Container c)
        {
            // Wagon parts, containers with a root override and auto-destroying ones such as drops
            // never share.
            if (c == null || c.m_wagon != null || c.m_rootObjectOverride != null || c.m_autoDestroyEmpty)
            {
                return false;
            }

            if (c.GetComponentInParent<Ship>() != null || c.GetComponentInParent<Vagon>() != null)
            {
                return false;
            }

            // A container under a Player is that player's own storage, not a chest.
            if (c.GetComponentInParent<global::Player>() != null || c.GetComponent<TombStone>() != null)
            {
                return false;
            }

            if (c.GetComponent<HallCofferMarker>() != null || BankClient.IsBankInventory(c.GetInventory()))
            {
                return false;
            }

            // Only a chest somebody placed takes part; a container just standing around in the
            // world belongs to nobody.
            Piece piece = c.GetComponentInParent<Piece>();
            // An unowned piece, or one the world generated, is rejected even if it is a chest.
            if (piece == null || !piece.IsPlacedByPlayer())
            {
                return false;
            }

            ZNetView nview = ViewOf(c);
            // Without a valid ZNetView there is no world identity to key the chest by.
            if (nview == null || !nview.IsValid())
            {
                return false;
            }

            return !InInstance(c.transform.position);
        }

        /// <summary>True for a position inside an instance: high above the world, in an interior
        /// or on a battleground site, never in a basement.</summary>
        public static bool InInstance(Vector3 pos)
        {
            // A basement never counts as an instance, even when its height or interior flag would
            // say so.
            return !Basements.IsBasement(pos)
                   && (pos.y > InteriorBand || Character.InInterior(pos)
                       || BgDefs.FindXZ(pos, out _, out _, 20f));
        }

        public const float InteriorBand = 1000f;

        /// <summary>One item of a chest slot as the protocol ships it: a whole ZPackage of its
        /// inventory save, nothing worn.</summary>
        public static byte[] Pack(ItemDrop.ItemData item)
        {
            // Cloned so resetting the grid position and the equipped flag never touches the
            // caller's item.
            ItemDrop.ItemData copy = item.Clone();
            copy.m_gridPos = new Vector2i(0, 0);
            copy.m_equipped = false;
            Inventory box = new Inventory("pack", null, 1, 1);
            // Added straight to the item list, so the 1x1 box takes it without any add rules.
            box.GetAllItems().Add(copy);
            ZPackage pkg = new ZPackage();
            box.Save(pkg);
            return pkg.GetArray();
        }

        public static ItemDrop.ItemData Unpack(byte[] data)
        {
            // Empty input and input over 32 KiB (32768 bytes) are refused before parsing. Callers
            // must handle null.
            if (data == null || data.Length == 0 || data.Length > 32 * 1024)
            {
                return null;
            }

            try
            {
                Inventory box = new Inventory("pack", null, 1, 1);
                box.Load(new ZPackage(data));
                List<ItemDrop.ItemData> all = box.GetAllItems();
                // Exactly one item with a known prefab and a stack of at least 1. Anything else,
                // or a load that throws on malformed bytes, gives null.
                if (all.Count != 1 || all[0].m_dropPrefab == null || all[0].m_stack < 1)
                {
                    return null;
                }

                return all[0];
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>An item's identity in a chest: EscrowItems.Key, or its shared name when that
        /// gives none. Condition, variant and who made it are NOT identity: compared separately.</summary>
        public static string Key(ItemDrop.ItemData item)
        {
            return EscrowItems.Key(item) ?? item.m_shared.m_name;
        }

        /// <summary>True when the item carries custom data other than slot keys.</summary>
        public static bool Unique(ItemDrop.ItemData item)
        {
            // Empty custom data gives false.
            foreach (KeyValuePair<string, string> kv in item.m_customData)
            {
                if (!EscrowItems.IsSlotKey(kv.Key))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The condition signature: key, variant, durability, crafter and world level
        /// hashed together.</summary>
        public static int Sig(ItemDrop.ItemData item)
        {
            // "R" with the invariant culture keeps durability text the same on every machine.
            // GetStableHashCode keeps the hash the same across processes. Different items can
            // still share an int.
            return (Key(item) + "|" + item.m_variant + "|"
                    + item.m_durability.ToString("R", CultureInfo.InvariantCulture) + "|"
                    + item.m_crafterID + "|" + item.m_worldLevel).GetStableHashCode();
        }

        /// <summary>The stacking rule: stackable items with the same shared name, world level
        /// and key.</summary>
        public static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            // Only a's max stack size is checked; b must carry the same shared name.
            return a != null && b != null
                   && a.m_shared.m_maxStackSize > 1
                   && a.m_shared.m_name == b.m_shared.m_name
                   && a.m_worldLevel == b.m_worldLevel
                   && Key(a) == Key(b);
        }

        public static string PrefabOf(ItemDrop.ItemData item)
        {
            // Falls back to the shared name when the item has no drop prefab.
            return item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        }
    }
}
