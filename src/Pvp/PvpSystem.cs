using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ValheimMMO.Core;
using ValheimMMO.Quests;
using ValheimMMO.UI;

namespace ValheimMMO.Pvp;

// PvP wired into the mod.
public static class PvpSystem
{
    public static ConfigEntry<bool> ZonesEnabled;
    public static ConfigEntry<bool> HonorCfg;

    /// <summary>
    /// Before Bind has run, honor counts as on.
    /// </summary>
    public static bool HonorEnabled => HonorCfg == null || HonorCfg.Value;

    public static void Bind(ConfigFile config)
    {
        ZonesEnabled = ServerConfig.Bind(config, "PvP", "Zones", true,
            "Open-world PvP zones (Vigrid Field in the Plains, the Cinder March in the Ashlands): PvP is always on inside, with an objective to hold");
        HonorCfg = ServerConfig.Bind(config, "PvP", "HonorEnabled", true,
            "Honor: PvP kills, battlegrounds and zones award honor and the honor quartermasters sell PvP gear; off: no honor is earned and the quartermasters refuse purchases");
        Duels.Bind(config);
    }

    // Loads pvp.json and adds each honor quartermaster to the quest NPCs unless one with
    // the same id is already there
    public static void Register(string pluginDir)
    {
        // A null plugin directory falls back to a bare relative "pvp.json".
        PvpData.Load(Path.Combine(pluginDir ?? "", "pvp.json"));
        var db = QuestManager.Db;
        if (db == null) return;  // no quest database yet

        // Vendors without an id, or whose id is already an NPC, are skipped, so a repeated
        // Register adds no duplicates. A "starter" camp is stored as no camp.
        foreach (var v in PvpData.Db.vendors)
            if (!string.IsNullOrEmpty(v.id) && !db.npcs.Any(n => n.id == v.id))
                db.npcs.Add(new NpcDef
                {
                    id = v.id, name = v.name, title = "Honor Quartermaster", role = "honor", camp = v.camp == "starter" ? null : v.camp,
                    greeting = "Honor buys what gold can't. Show me what you've earned on the field.",
                    prefabs = new List<string> { "Haldor", "Hildir" },
                    offsetX = v.x, offsetZ = v.z, facing = v.facing,
                });
    }

    public static void Tick()
    {
        // Server logic runs first, so zone teardown below sees this frame's state.
        PvpServer.Tick();
        // zones switched off: tear down the open-world zones still in place and tell everyone
        if (ZonesEnabled != null && !ZonesEnabled.Value && PvpZones.All.Count > 0)
        {
            // The All.Count check makes this run once per switch-off rather than every frame. Only
            // the server pushes the emptied zone list.
            PvpZones.Reset();
            if (PvpServer.IsServer) PvpZones.SendZones(0);
        }
    }

    public static void ClientTick()
    {
        PvpClient.Tick();
        HonorVendorDialog.Tick();
    }
}
