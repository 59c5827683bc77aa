/*
 * Defines the blueprint card item and the helpers that read, write, place and price it. A card is
 * a single-use misc item cloned from DeerHide. Its custom data holds an id, a copy serial, a
 * signature, a name, a maker and a piece count. Pieces are stored as pipe-separated text: Pack
 * writes them, and Unpack and UnpackAll read them back while dropping malformed entries. Place,
 * Size, Materials, CopyPrice, ClampArea and InArea work on pieces held relative to an anchor. Bind
 * must run before the config fields are read, and Register defers item creation until vanilla
 * prefabs exist. The trailing classes are plain data shapes for server records and replies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using ValheimMMO.World;
using UnityEngine;

namespace ValheimMMO.Building
{
    /// <summary>
    /// Suunnitelmakortti: rakennuksen kappalelista esineenä. Tässä on kortin data, sen pakkaus ja
    /// sijoittaminen.
    ///
    /// Kappale pakataan stringiksi `Prefab|x|y|z|qx|qy|qz|qw` yhdessä Pack/Unpack -paikassa.
    /// </summary>
    public static class Blueprints
    {
        /// <summary>
        /// Used both as the new item's prefab name and as the key for its icon and model lookups.
        /// </summary>
        public const string Prefab   = "MMO_Blueprint";
        public const string ReqRpc   = "ValheimMMO_BlueprintReq";
        public const string ReplyRpc = "ValheimMMO_BlueprintReply";

        /// <summary>
        /// IsBlueprint checks only KeyId, so any item carrying that key counts as a card whatever
        /// its other keys hold.
        /// </summary>
        public const string KeyId    = "ValheimMMO.Blueprint";
        public const string KeyCopy  = "ValheimMMO.BlueprintCopy";
        public const string KeySig   = "ValheimMMO.BlueprintSig";
        public const string KeyName  = "ValheimMMO.BlueprintName";
        public const string KeyMaker = "ValheimMMO.BlueprintMaker";
        public const string KeyCount = "ValheimMMO.BlueprintPieces";

        /// <summary>
        /// These stay null until Bind runs. Only Key, CopyPrice and ClampArea guard against that
        /// with fallbacks.
        /// </summary>
        public static ConfigEntry<bool>  Enabled;
        public static ConfigEntry<int>   MaxPieces;
        public static ConfigEntry<int>   MaxPerAccount;
        public static ConfigEntry<int>   MaxCopies;
        public static ConfigEntry<int>   SaveCooldownSeconds;
        public static ConfigEntry<float> MaxSize;
        public static ConfigEntry<string> CopyCost;
        /// <summary>
        /// Bound with plain config.Bind rather than ServerConfig, unlike the rule settings, because
        /// it is a local key choice.
        /// </summary>
        private static ConfigEntry<string> _key;

        /// <summary>Kuinka monta metriä alue ulottuu ankkurin alapuolelle.</summary>
        public const float Below = 2f;

        /// <summary>
        /// Parsed again on every read. The "Home" fallback applies only while the entry has not
        /// been bound.
        /// </summary>
        public static WowHud.ActionBar.KeyBind Key =>
            WowHud.ActionBar.KeyBind.Parse(_key?.Value ?? "Home");

        public static void Bind(ConfigFile config)
        {
            // Every rule setting here goes through ServerConfig.Bind. The key binding at the end
            // does not.
            Enabled = ServerConfig.Bind(config, "Blueprints", "Enabled", true,
                "Blueprints: save a build at a workbench in your ward, then lay it out again as plans from a single-use copy (DESIGN.md 123)");
            MaxPieces = ServerConfig.Bind(config, "Blueprints", "MaxPieces", 150,
                "Most pieces one blueprint may hold");
            MaxSize = ServerConfig.Bind(config, "Blueprints", "MaxSize", 24f,
                "Largest width, depth and height (metres) of the area a blueprint is saved from");
            CopyCost = ServerConfig.Bind(config, "Blueprints", "CopyCost", "FineWood:2,LeatherScraps:2",
                "What another copy of your own blueprint costs at a workbench (item:amount, comma separated; empty = free)");
            MaxPerAccount = ServerConfig.Bind(config, "Blueprints", "MaxPerAccount", 30,
                "Blueprints one account may keep saved (all its characters together)");
            MaxCopies = ServerConfig.Bind(config, "Blueprints", "MaxCopies", 50,
                "Most copies ever made of one blueprint (the first one included)");
            SaveCooldownSeconds = ServerConfig.Bind(config, "Blueprints", "SaveCooldownSeconds", 60,
                "Seconds between two saved blueprints of one account");
            _key = config.Bind("Keys", "Blueprint", "Home",
                "With a build hammer: lay out a blueprint from your bags (pick one when you carry several); empty = none");
        }

        public static void Register()
        {
            // The item cannot be built earlier because it clones a vanilla prefab.
            PrefabManager.OnVanillaPrefabsAvailable += AddItem;
        }

        private static void AddItem()
        {
            // Unsubscribes first, so the item is added at most once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItem;

            // Without the base prefab no card item is registered at all, and only a warning is
            // logged.
            if (PrefabManager.Instance.GetPrefab("DeerHide") == null)
            {
                Plugin.Log.LogWarning("Blueprints: no base item 'DeerHide'");
                return;
            }

            var item   = new CustomItem(Prefab, "DeerHide");
            var shared = item.ItemDrop.m_itemData.m_shared;
            // Headless runs skip icon creation; the model is still dressed below.
            var icon   = Headless.Is ? null : ItemModels.Icon("misc", Prefab);
            if (icon != null) shared.m_icons = new[] { icon };
            ItemModels.Dress(item.ItemPrefab, "misc", Prefab);

            shared.m_name        = "Blueprint";
            shared.m_description = "A builder's drawing on scraped hide, every beam and post marked. Use it with a hammer to lay the build out as plans where you stand; then build each plan with its own materials. It can be used once.";
            shared.m_itemType    = ItemDrop.ItemData.ItemType.Misc;
            shared.m_food        = 0;
            shared.m_foodStamina = 0;
            shared.m_foodEitr    = 0;
            shared.m_consumeStatusEffect = null;
            shared.m_equipStatusEffect   = null;
            // A stack size of one keeps every card a separate item, each carrying its own id and
            // copy data.
            shared.m_maxStackSize        = 1;
            shared.m_weight = 0.1f;
            shared.m_value  = 0;
            shared.m_teleportable = true;

            ItemManager.Instance.AddItem(item);
        }

        /// <summary>Onko esine suunnitelmakortti.</summary>
        public static bool IsBlueprint(ItemDrop.ItemData item) =>
            item != null
            && item.m_customData != null
            && item.m_customData.ContainsKey(KeyId);

        public static string Get(ItemDrop.ItemData item, string key)
        {
            // Never returns null. A missing item, missing data, missing key or null value all give
            // "".
            if (item == null || item.m_customData == null) return "";
            return item.m_customData.TryGetValue(key, out var v) ? v ?? "" : "";
        }

        public static string IdOf(ItemDrop.ItemData item)      => Get(item, KeyId);

        public static string CopyOf(ItemDrop.ItemData item)    => Get(item, KeyCopy);

        /// <summary>Kortin nimi: palvelimen tuntema nimi, muuten korttiin tallennettu nimi.</summary>
        public static string Title(ItemDrop.ItemData item)
        {
            // Returns null for non-cards. A non-empty name from the server-known record wins;
            // otherwise the name stored on the card is used, then "unnamed". For example, a card
            // storing "Hall" with no known record shows "Blueprint: Hall".
            if (!IsBlueprint(item)) return null;
            var rec = BlueprintPreview.Known(IdOf(item));
            var name = string.IsNullOrEmpty(rec?.Name) ? Get(item, KeyName) : rec.Name;
            return "Blueprint: " + (string.IsNullOrEmpty(name) ? "unnamed" : name);
        }

        /// <summary>Kortin tunniste, kopio ja allekirjoitus yhtenä merkkijonona.</summary>
        public static string Inspect(ItemDrop.ItemData item)
        {
            if (!IsBlueprint(item)) return null;
            // Missing parts come back empty, so a card with only an id gives "id||".
            return IdOf(item) + "|" + CopyOf(item) + "|" + Get(item, KeySig);
        }

        /// <summary>
        /// Keeps letters, digits, space and - ' . , &amp; only, then collapses double spaces. For
        /// example, "  My  Hall!! " becomes "My Hall". Results under 3 characters give null. Longer
        /// ones are cut to 32 characters and trimmed again, so a cut that lands on a space leaves
        /// no trailing blank.
        /// </summary>
        public static string CleanName(string name)
        {
            if (name == null) return null;
            var kept = new string(name.Trim().Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-'
                || c == '\'' || c == '.' || c == ',' || c == '&').ToArray()).Trim();
            while (kept.Contains("  ")) kept = kept.Replace("  ", " ");
            return kept.Length < 3 ? null : kept.Substring(0, Mathf.Min(32, kept.Length)).Trim();
        }

        // --- Pakkaus --------------------------------------------------------

        private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Uses F, which prints at most three decimals with an invariant dot, so the text parses
        /// back the same way in any culture. For example, 1.23456 is written as 1.235 and 2.0 as 2.
        /// </summary>
        public static string Pack(Piece p) =>
            p.Prefab + "|" + F(p.Pos.x) + "|" + F(p.Pos.y) + "|" + F(p.Pos.z)
            + "|" + F(p.Rot.x) + "|" + F(p.Rot.y) + "|" + F(p.Rot.z) + "|" + F(p.Rot.w);

        /// <summary>
        /// On any failure p is default and false is returned. The string needs exactly 8 fields, a
        /// non-empty prefab and seven finite numbers. A rotation whose length falls outside 0.5 to
        /// 2 is rejected; one inside is scaled to unit length, so (0,0,0,2) becomes (0,0,0,1).
        /// </summary>
        public static bool Unpack(string s, out Piece p)
        {
            p = default;
            var f = (s ?? "").Split('|');
            if (f.Length != 8 || f[0].Length == 0) return false;
            var n = new float[7];
            for (int i = 0; i < 7; i++)
                if (!float.TryParse(f[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out n[i])
                    || float.IsNaN(n[i]) || float.IsInfinity(n[i])) return false;
            var q = new Quaternion(n[3], n[4], n[5], n[6]);
            var len = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            if (len < 0.5f || len > 2f) return false;
            p = new Piece
            {
                Prefab = f[0],
                Pos = new Vector3(n[0], n[1], n[2]),
                // Kierto normalisoidaan yksikköpituiseksi.
                Rot = new Quaternion(q.x / len, q.y / len, q.z / len, q.w / len),
            };
            return true;
        }

        /// <summary>
        /// A null list gives an empty result. Bad entries are dropped silently, so the result can
        /// hold fewer pieces than the input.
        /// </summary>
        public static List<Piece> UnpackAll(IEnumerable<string> list)
        {
            var result = new List<Piece>();
            foreach (var s in list ?? Enumerable.Empty<string>())
                if (Unpack(s, out var p)) result.Add(p);
            return result;
        }

        // --- Sijoitus -------------------------------------------------------

        /// <summary>Kappale maailmaan: <paramref name="anchor"/> on ankkurikohta,
        /// <paramref name="yaw"/> kierto pystyakselin ympäri.</summary>
        public static void Place(Piece p, Vector3 anchor, float yaw, out Vector3 pos, out Quaternion rot)
        {
            // Yaw is in degrees. The same turn is applied to the offset and prepended to the
            // piece's own rotation. For example, yaw 90 moves an offset of (1,0,0) to anchor +
            // (0,0,-1).
            var r = Quaternion.Euler(0f, yaw, 0f);
            pos = anchor + r * p.Pos;
            rot = r * p.Rot;
        }

        /// <summary>Materiaalilasku: kaikkien kappaleiden rakennuskustannukset yhteensä.</summary>
        public static Dictionary<string, int> Materials(IEnumerable<Piece> pieces)
        {
            // Sums each material key across all pieces. The piece component, or null when the
            // prefab is not found locally, is handed to GhostBuild.Cost.
            var total = new Dictionary<string, int>();
            foreach (var p in pieces)
            {
                var prefab = LocalPrefab.Find(p.Prefab);
                foreach (var req in GhostBuild.Cost(prefab != null ? prefab.GetComponent<global::Piece>() : null))
                    total[req.Key] = (total.TryGetValue(req.Key, out var n) ? n : 0) + req.Value;
            }
            return total;
        }

        /// <summary>Kappaleiden laatikko (leveys, syvyys, korkeus) tallennusta ja ikkunaa varten.</summary>
        public static Vector3 Size(IEnumerable<Piece> pieces)
        {
            // Uses piece positions only and adds one metre per axis. An empty set gives zero, and
            // one piece gives (1,1,1). For example, positions (0,0,0) and (3,1,-2) give (4,2,3).
            var any = false;
            var lo = Vector3.zero;
            var hi = Vector3.zero;
            foreach (var p in pieces)
            {
                if (!any) { lo = hi = p.Pos; any = true; continue; }
                lo = Vector3.Min(lo, p.Pos);
                hi = Vector3.Max(hi, p.Pos);
            }
            return any ? (hi - lo + Vector3.one) : Vector3.zero;
        }

        /// <summary>Kopion hinta asetuksesta `CopyCost`: tuntemattomat tavarat ohitetaan,
        /// määrä on enintään 999.</summary>
        public static Dictionary<string, int> CopyPrice()
        {
            // Skips entries that are not item:amount, have a non-positive or unparsable amount, or
            // have an empty id. Items unknown to ObjectDB are also skipped, but that check runs
            // only when ObjectDB exists. Repeats add up and are capped at 999, so
            // "FineWood:2,FineWood:3" costs 5 FineWood.
            var total = new Dictionary<string, int>();
            foreach (var part in (CopyCost?.Value ?? "").Split(','))
            {
                var f = part.Split(':');
                if (f.Length != 2 || !int.TryParse(f[1].Trim(), out var n) || n <= 0) continue;
                var id = f[0].Trim();
                if (id.Length == 0) continue;
                if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(id) == null) continue;
                total[id] = Mathf.Min(999,
                    (total.TryGetValue(id, out var v) ? v : 0) + n);
            }
            return total;
        }

        /// <summary>Alueen koko rajattuna: vähintään 2 metriä, enintään MaxSize (ei alle 4 metrin).</summary>
        public static Vector3 ClampArea(float width, float depth, float height)
        {
            // The result is ordered width, height, depth, so y is height even though the
            // parameters list depth before height. With MaxSize 3 the top is still 4, so a width
            // of 10 gives 4 and a width of 1 gives 2.
            var top = Mathf.Max(4f, MaxSize?.Value ?? 24f);
            return new Vector3(Mathf.Clamp(width, 2f, top),
                               Mathf.Clamp(height, 2f, top),
                               Mathf.Clamp(depth, 2f, top));
        }

        /// <summary>Onko alueen ankkurin suhteen paikallinen kohta <paramref name="local"/> laatikossa,
        /// jonka koko on <paramref name="area"/>: vaakasuunta keskitetty, korkeus alkaa
        /// <see cref="Below"/> metriä ankkurin alapuolelta.</summary>
        public static bool InArea(Vector3 local, Vector3 area)
        {
            // With an area height of 6, heights from -2 to 4 relative to the anchor are inside.
            // Each edge counts as inside.
            return Mathf.Abs(local.x) <= area.x * 0.5f
                && Mathf.Abs(local.z) <= area.z * 0.5f
                && local.y >= -Below && local.y <= area.y - Below;
        }

        /// <summary>Onko prefab työpenkki.</summary>
        public static bool IsWorkbench(string prefab) => prefab == "piece_workbench";

        /// <summary>
        /// Position and rotation are relative to the anchor; Place turns them into world values.
        /// </summary>
        public struct Piece
        {
            public string Prefab;
            public Vector3 Pos;
            public Quaternion Rot;
        }
    }

    /// <summary>Palvelimen kuvaus suunnitelmasta pelaajalle.</summary>
    public class BlueprintView
    {
        public string Id;
        public string Name;
        public string Maker;
        public long Created;
        public int Count;
        public int Copies;
        public bool Mine;
        public bool Deleted;
        public float X, Y, Z;

        /// <summary>
        /// Only these packed strings are serialized. List unpacks them on first read and caches the
        /// result, so later edits to Pieces do not show in List.
        /// </summary>
        public List<string> Pieces = new List<string>();
        [Newtonsoft.Json.JsonIgnore]
        private List<Blueprints.Piece> _list;
        [Newtonsoft.Json.JsonIgnore]
        public List<Blueprints.Piece> List => _list ?? (_list = Blueprints.UnpackAll(Pieces));

    }

    /// <summary>Palvelimen tallentama yksi suunnitelma.</summary>
    public class BlueprintRecord
    {
        public string Id;
        public string Name;
        public string Maker;
        public string MakerAccount;
        public long Created;
        public float X, Y, Z;
        public float AtX, AtY, AtZ;
        public bool Deleted;
        public string DeletedBy;
        public string DeletedWhy;
        public List<string> Pieces = new List<string>();
        /// <summary>
        /// One entry per copy issued of this blueprint.
        /// </summary>
        public List<BlueprintCopy> Copies = new List<BlueprintCopy>();
    }

    /// <summary>Yhden suunnitelmakopion tiedot.</summary>
    public class BlueprintCopy
    {
        public string Serial;
        /// <summary>
        /// Every new copy starts in the "issued" state.
        /// </summary>
        public string State = "issued";
        public long Issued;
        public string BoundTo;
        public string UsedBy;
        public long UsedAt;
    }

    /// <summary>Palvelimen tallentamat suunnitelmat.</summary>
    public class BlueprintStore
    {
        /// <summary>
        /// Starts at 1 for a fresh store.
        /// </summary>
        public int Version = 1;
        public List<BlueprintRecord> Blueprints = new List<BlueprintRecord>();
    }
}
