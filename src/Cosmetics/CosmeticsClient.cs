using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Cosmetics;

/// <summary>
/// The player's record - which of the realm's cosmetics they've unlocked and what they wear - plus
/// the table of everyone else's worn kit, which arrives by message from the server.
/// </summary>
public static class CosmeticsClient
{
    /// <summary>A preference, like the other feature settings: hide other players' cosmetics entirely.</summary>
    public static ConfigEntry<bool> HideOthers;

    /// <summary>
    /// Single player / offline testing: every cosmetic counts as owned. Not used when on a server
    /// (the server decides there).
    /// </summary>
    public static ConfigEntry<bool> LocalUnlockAll;

    /// <summary>Cosmetics further from the camera than this (metres) aren't drawn.</summary>
    public static ConfigEntry<float> DrawDistance;

    /// <summary>Single player: what you wear (ids, comma-separated).</summary>
    public static ConfigEntry<string> LocalWorn;

    /// <summary>Key opening the cosmetics window. None disables.</summary>
    public static ConfigEntry<KeyCode> PanelKey;

    public static void Bind(ConfigFile config)
    {
        HideOthers = config.Bind("Cosmetics", "HideOthers", false, "Don't show other players' cosmetics (wings, auras, trails)");
        DrawDistance = config.Bind("Cosmetics", "DrawDistance", 60f, "Cosmetics further from the camera than this (metres) aren't drawn");
        LocalUnlockAll = config.Bind("Cosmetics", "LocalUnlockAll", false, "Single player / testing only: every cosmetic is unlocked when not on a ValheimMMO server (the server decides there)");
        LocalWorn = config.Bind("Cosmetics", "LocalWorn", "", "Single player: the cosmetics you wear (ids, comma-separated)");
        PanelKey = config.Bind("Keys", "Cosmetics", KeyCode.None, "Open the cosmetics window (also: the Cosmetics button on the Collection tab (K), or /cosmetics in chat)");
        // Version goes up on every change to what should be shown, including this setting.
        HideOthers.SettingChanged += (_, _) => Version++;
    }

    /// <summary>What I've unlocked, whether I'm a VIP, and what I wear.</summary>
    public static readonly HashSet<string> Entitled = new HashSet<string>();

    public static bool Vip;
    public static long VipUntil;
    public static string Worn = "";

    /// <summary>The last message shown to the player about cosmetics.</summary>
    public static string LastMessage = "";

    /// <summary>What I'm trying on, by slot (an empty id hides that slot while the panel is open).</summary>
    public static readonly Dictionary<CosmeticSlot, string> Preview = new Dictionary<CosmeticSlot, string>();

    // Everyone else, by name, with what they wear.
    private static readonly Dictionary<string, string> ByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public static int Version;

    private static ZRoutedRpc _registeredOn;
    private static string _helloFor;
    private static float _nextHello;
    private static float _nextScan;

    public static bool Online => Server.CharacterClient.Active && Server.CharacterClient.Chosen;

    /// <summary>Everyone - including me - and the cosmetics each should be wearing right now. Scans are rare; the effects are not.</summary>
    public static void Tick()
    {
        // With no world or RPC, registration and the others' table are forgotten, so the next
        // session starts fresh.
        if (ZNet.instance == null || ZRoutedRpc.instance == null)
        {
            _registeredOn = null;
            _helloFor = null;
            ByName.Clear();
            return;
        }

        // A new ZRoutedRpc gets the handler registered again.
        if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance) && !ZNet.instance.IsServer())
        {
            _registeredOn = ZRoutedRpc.instance;
            _registeredOn.Register<ZPackage>("ValheimMMO_CosmeticsReply", RPC_Reply);
            // Cleared so a new connection sends a hello straight away.
            _helloFor = null;
            ByName.Clear();
        }

        Player me = Player.m_localPlayer;
        if (me == null)
        {
            return;
        }

        if (Online)
        {
            // Once per character, and again now and then - cheap, and it catches anyone whose first one was lost.
            string name = me.GetPlayerName();
            // Sent on a new character name, then again every 300 s.
            if (_helloFor != name || Time.time >= _nextHello)
            {
                _helloFor = name;
                _nextHello = Time.time + 300f;
                Request("hello", null);
            }
        }
        else
        {
            // Without a server the free cosmetics are unlocked, and all of them with the testing toggle.
            bool unlockAll = LocalUnlockAll.Value;
            if (Entitled.Count != (unlockAll ? CosmeticCatalog.All.Count : 0) || Worn != LocalWorn.Value)
            {
                Entitled.Clear();
                foreach (CosmeticDef d in CosmeticCatalog.All)
                {
                    if (unlockAll || d.Source == CosmeticSource.Free)
                    {
                        Entitled.Add(d.Id);
                    }
                }

                // Ids in LocalWorn that aren't unlocked are dropped, so a locked cosmetic can't be
                // worn by editing the config.
                Worn = CosmeticCatalog.Clean(CosmeticCatalog.Split(LocalWorn.Value).Where(Entitled.Contains));
                Version++;
            }
        }

        // Rigs are refreshed at most twice a second. A server reply sets _nextScan to 0, so the
        // reply shows on the next tick.
        if (Time.time >= _nextScan)
        {
            _nextScan = Time.time + 0.5f;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null)
                {
                    continue;
                }

                CosmeticRig rig = p.GetComponent<CosmeticRig>();
                if (rig == null)
                {
                    // Every player seen, including the local one, gets a rig on first sight.
                    rig = p.gameObject.AddComponent<CosmeticRig>();
                }

                rig.Want(WithGmAura(p, WornBy(p)));
            }
        }

        // The panel key, when the feature is on and a key is set.
        if (FeatureOn && (int)PanelKey.Value != 0 && ZInput.GetKeyDown(PanelKey.Value) && UI.HeroWindow.CanOpen())
        {
            UI.CosmeticsPanel.Toggle();
        }
    }

    /// <summary>What to show on <paramref name="p"/>: own (local) for me, the server's merge for everyone else.</summary>
    public static string[] WornBy(Player p)
        => FeatureOn ? WornByRaw(p) : Array.Empty<string>();

    /// <summary>The cosmetics feature: on unless the server's setting turns it off.</summary>
    public static bool FeatureOn
        => CosmeticsServer.Enabled == null || CosmeticsServer.Enabled.Value;

    private static string[] WornByRaw(Player p)
    {
        if (p == Player.m_localPlayer)
        {
            // Worn, with the slots being tried on swapped over while the panel is open.
            var byslot = new Dictionary<CosmeticSlot, string>();
            foreach (string id in CosmeticCatalog.Split(Worn))
            {
                CosmeticDef def = CosmeticCatalog.Get(id);
                if (def != null)
                {
                    // One id per slot: a later id in Worn replaces an earlier one in the same
                    // slot.
                    byslot[def.Slot] = id;
                }
            }

            if (UI.CosmeticsPanel.IsOpen)
            {
                foreach (KeyValuePair<CosmeticSlot, string> pv in Preview)
                {
                    if (pv.Value.Length > 0)
                    {
                        byslot[pv.Key] = pv.Value;
                    }
                    else
                    {
                        // An empty preview id hides the slot even if something is worn there.
                        byslot.Remove(pv.Key);
                    }
                }
            }

            return byslot.Values.ToArray();
        }

        if (HideOthers.Value)
        {
            return Array.Empty<string>();
        }

        // Names are matched ignoring case, because of the comparer on ByName.
        return ByName.TryGetValue(p.GetPlayerName(), out string ids) ? CosmeticCatalog.Split(ids) : Array.Empty<string>();
    }

    /// <summary>
    /// Every GM shows the realm's GM aura. Vanished GMs don't; hiding other players' cosmetics
    /// hides it too.
    /// </summary>
    private static string[] WithGmAura(Player p, string[] ids)
    {
        if (!FeatureOn || Core.Headless.Is || !Server.GmClient.IsGmPlayer(p) || Server.GmClient.IsVanished(p))
        {
            return ids;
        }

        if (p != Player.m_localPlayer && HideOthers.Value)
        {
            return ids;
        }

        return ids.Concat(new[] { CosmeticCatalog.GmAura.Id }).ToArray();
    }

    public static bool IsWorn(string id) => CosmeticCatalog.Split(Worn).Contains(id);

    /// <summary>Wear or take off a cosmetic (wearing a locked one offline says so).</summary>
    public static void Wear(string id, bool on)
    {
        CosmeticDef def = CosmeticCatalog.Get(id);
        if (def == null)
        {
            return;
        }

        // Wearing ends any try-on in the same slot.
        Preview.Remove(def.Slot);
        if (Online)
        {
            // Online, nothing changes locally. Worn is updated when the server replies.
            Request("wear", p => { p.Write(id); p.Write(on); });
        }
        else if (on && !Entitled.Contains(id))
        {
            Tell(def.Name + " is earned by playing on the realm. You can try it on here.");
        }
        else
        {
            // Local: replace whatever was in the slot (slot cleared if taking off).
            var list = CosmeticCatalog.Split(Worn).Where(x => CosmeticCatalog.Get(x)?.Slot != def.Slot).ToList();
            if (on)
            {
                list.Add(id);
            }

            LocalWorn.Value = CosmeticCatalog.Clean(list);
            Worn = LocalWorn.Value;
            Version++;
        }
    }

    /// <summary>Asks the server to wear or take off an id, without checking it against the catalogue.</summary>
    public static void RawWear(string id, bool on)
        => Request("wear", p => { p.Write(id ?? ""); p.Write(on); });

    /// <summary>Try a cosmetic on, or take it off again if it is already being tried on.</summary>
    public static void TryOn(string id)
    {
        CosmeticDef def = CosmeticCatalog.Get(id);
        if (def == null)
        {
            return;
        }

        // Trying on the same id again takes it off.
        if (Preview.TryGetValue(def.Slot, out string cur) && cur == id)
        {
            Preview.Remove(def.Slot);
        }
        else
        {
            Preview[def.Slot] = id;
        }

        Version++;
    }

    public static void ClearPreview()
    {
        if (Preview.Count > 0)
        {
            Preview.Clear();
            Version++;
        }
    }

    private static void Request(string op, Action<ZPackage> body)
    {
        if (ZRoutedRpc.instance == null)
        {
            // With no RPC, the request is dropped without notice.
            return;
        }

        ZPackage pkg = new ZPackage();
        pkg.Write(op);
        body?.Invoke(pkg);
        ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_Cosmetics", new object[] { pkg });
    }

    private static void RPC_Reply(long sender, ZPackage pkg)
    {
        // Reads must follow the order the server writes: for "mine" that is bool, long, entitled
        // ids, worn ids, message.
        string op = pkg.ReadString();
        if (op == "mine")
        {
            Vip = pkg.ReadBool();
            VipUntil = pkg.ReadLong();
            Entitled.Clear();
            foreach (string id in CosmeticCatalog.Split(pkg.ReadString()))
            {
                Entitled.Add(id);
            }

            Worn = pkg.ReadString();
            string message = pkg.ReadString();
            if (Player.m_localPlayer != null)
            {
                // Our own entry is kept in the table too, under our name.
                ByName[Player.m_localPlayer.GetPlayerName()] = Worn;
            }

            if (message.Length > 0)
            {
                Tell(message);
            }
        }
        else if (op == "all")
        {
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                // The index is evaluated before the right side, so the first string read is the
                // name and the second is the ids. Players missing from the list keep their old
                // entries.
                ByName[pkg.ReadString()] = pkg.ReadString();
            }
        }
        else if (op == "set")
        {
            // One player's cosmetics changed.
            string name = pkg.ReadString();
            string ids = pkg.ReadString();
            ByName[name] = ids;
            Player me = Player.m_localPlayer;
            if (me != null && string.Equals(me.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase))
            {
                Worn = ids;
            }
        }

        // Forces a scan on the next tick, whatever op arrived.
        _nextScan = 0f;
        Version++;
    }

    private static void Tell(string text)
    {
        LastMessage = text;
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
    }

    /// <summary>For the panel: everything about this client's cosmetics, in one table.</summary>
    public static object State()
    {
        return new
        {
            online = Online,
            vip = Vip,
            vipUntil = VipUntil,
            entitled = Entitled.ToArray(),
            worn = Worn,
            message = LastMessage,
            preview = Preview.Values.ToArray(),
            hideOthers = HideOthers.Value,
            panelOpen = UI.CosmeticsPanel.IsOpen,
            byName = ByName.ToDictionary(kv => kv.Key, kv => kv.Value),
            players = Player.GetAllPlayers().Where(p => p != null).Select(p => (object)new
            {
                name = p.GetPlayerName(),
                local = p == Player.m_localPlayer,
                rig = p.GetComponent<CosmeticRig>()?.Describe() ?? Array.Empty<object>(),
            }).ToArray(),
        };
    }
}

/// <summary>The <c>cosmetics</c> console command opens the cosmetics window.</summary>
[HarmonyPatch(typeof(Terminal), "InitTerminal")]
internal static class CosmeticsCommands
{
    /// <summary>
    /// Runs each time the terminal initialises its commands.
    /// </summary>
    [HarmonyPostfix]
    private static void Register()
    {
        new Terminal.ConsoleCommand("cosmetics", "- open the cosmetics window (wings, auras, trails)",
            args => UI.CosmeticsPanel.Open());
    }
}
