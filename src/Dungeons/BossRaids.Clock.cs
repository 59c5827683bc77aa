/*
 * Runs the server side of the boss raid. A 30-second timer compares the world day with the
 * next-allowed day stored in a global key. When the day is due, it picks a random ready peer,
 * looks up the boss for the biome at that peer's position, and starts the matching injected event
 * there. OnEventStarted pushes the next-allowed day forward by the cooldown whenever a prefixed
 * event starts. A client that sees the event's boss die sends a routed RPC, and the server ends
 * the event only if it is still the current one.
 */
using System.Collections.Generic;
using UnityEngine;
using ValheimMMO.Config;

namespace ValheimMMO.Dungeons
{
    internal static partial class BossRaids
    {
        internal static void OnEventStarted(RandomEvent ev)
        {
            // Only events created by Inject carry the prefix, so ordinary raids leave the cooldown
            // untouched.
            if (ev == null || !ev.m_name.StartsWith(Prefix))
            {
                return;
            }
            // Only the server writes the cooldown, so clients that also see the event start do
            // nothing here.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null || EnvMan.instance == null)
            {
                return;
            }
            // Cooldown em dias de mundo, guardado numa global key.
            WriteDay(KeyNext, EnvMan.instance.GetDay() + Mathf.Max(1, ModConfig.BossRaidCooldownDays.Value));
            Plugin.Log.LogInfo("[Raid de boss] " + ev.m_name + " iniciado; proximo em " + ModConfig.BossRaidCooldownDays.Value + " dia(s).");
        }

        /// <summary>
        /// Registra o RPC roteado que avisa o servidor da morte do boss do evento.
        /// </summary>
        internal static void Register()
        {
            // The null-conditional skips registration when the routed RPC system does not exist
            // yet, and then nothing is registered.
            ZRoutedRpc.instance?.Register<string>(RpcKilled, OnBossKilledServer);
        }

        /// <summary>
        /// Na morte de um personagem cujo prefab e o boss do evento atual, avisa o servidor pelo RPC roteado.
        /// </summary>
        internal static void OnCharacterDeath(Character c)
        {
            // Player deaths never end a raid.
            if (c == null || c.IsPlayer() || RandEventSystem.instance == null)
            {
                return;
            }
            RandomEvent cur = RandEventSystem.instance.GetCurrentRandomEvent();
            if (cur == null || !cur.m_name.StartsWith(Prefix))
            {
                return;
            }
            // Unity names instances after the prefab plus "(Clone)". Stripping it gives e.g.
            // "gd_king", which is compared case-insensitively with "mmo_bossraid_gd_king".
            string prefabName = c.gameObject.name.Replace("(Clone)", "");
            if (!string.Equals(cur.m_name, Prefix + prefabName, System.StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // Sent by whichever client observes the death. The event name travels with it so the
            // server can reject a death that belongs to an event that is no longer current.
            ZRoutedRpc.instance?.InvokeRoutedRPC(RpcKilled, cur.m_name);
        }

        /// <summary>
        /// Server handler for the death RPC. The sender id is unused. The exact-name check on the
        /// current event makes a late or duplicate message harmless, since after the reset no
        /// current event matches.
        /// </summary>
        private static void OnBossKilledServer(long sender, string eventName)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || RandEventSystem.instance == null)
            {
                return;
            }
            RandomEvent cur = RandEventSystem.instance.GetCurrentRandomEvent();
            if (cur == null || cur.m_name != eventName)
            {
                return;
            }
            // Ending the event does not touch the cooldown key, so the next raid still waits for
            // the day written when this one started.
            RandEventSystem.instance.ResetRandomEvent();
            Plugin.Log.LogInfo("[Raid de boss] " + eventName + ": boss derrotado, evento encerrado.");
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ShowMessage", (int)MessageHud.MessageType.Center, "A vinganca foi contida!");
        }

        /// <summary>
        /// Returns the integer stored as the value of a global key, or -1 when the key is absent,
        /// unparsable or the zone system is missing. ServerTick treats -1 as "not yet scheduled".
        /// </summary>
        private static int ReadDay(string key)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key, out string v) && int.TryParse(v, out int day))
            {
                return day;
            }
            return -1;
        }

        private static void WriteDay(string key, int day)
        {
            // Stores the name and the value separated by a space, e.g. "mmo_bossraid_next 43",
            // which ReadDay reads back through GetGlobalKey.
            ZoneSystem.instance?.SetGlobalKey(key + " " + day);
        }

        /// <summary>
        /// Linear search over the registered events by exact, case-sensitive name; returns null
        /// when none matches.
        /// </summary>
        private static RandomEvent Find(string name)
        {
            RandEventSystem sys = RandEventSystem.instance;
            if (sys == null)
            {
                return null;
            }
            foreach (RandomEvent ev in sys.m_events)
            {
                if (ev != null && ev.m_name == name)
                {
                    return ev;
                }
            }
            return null;
        }

        /// <summary>
        /// Timer do servidor: passado o cooldown, sorteia um jogador conectado (ZNetPeer.m_refPos) e chama o boss do bioma onde ele esta,
        /// se esse boss ja foi derrotado e nenhum raid de boss esta em curso.
        /// </summary>
        internal static void ServerTick(float dt)
        {
            if (!ModConfig.BossRaidEnabled.Value)
            {
                return;
            }
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null || EnvMan.instance == null)
            {
                return;
            }
            if (RandEventSystem.instance == null || WorldGenerator.instance == null)
            {
                return;
            }
            // _timer is shared static state, so the checks below run once per 30 seconds of
            // accumulated frame time rather than every frame.
            _timer += dt;
            if (_timer < 30f)
            {
                return;
            }
            _timer = 0f;
            int cooldown = Mathf.Max(1, ModConfig.BossRaidCooldownDays.Value);
            int day = EnvMan.instance.GetDay();
            int next = ReadDay(KeyNext);
            // On a world without the key, the first run only schedules: day 10 with cooldown 3
            // writes 13 and starts nothing.
            if (next < 0)
            {
                WriteDay(KeyNext, day + cooldown);
                return;
            }
            if (day < next)
            {
                return;
            }
            RandomEvent cur = RandEventSystem.instance.GetCurrentRandomEvent();
            // Allows at most one boss raid at a time; a current event of another kind does not
            // block it.
            if (cur != null && cur.m_name.StartsWith(Prefix))
            {
                return;
            }
            List<ZNetPeer> peers = new List<ZNetPeer>();
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                // Only peers that finished connecting are candidates.
                if (p != null && p.IsReady())
                {
                    peers.Add(p);
                }
            }
            if (peers.Count == 0)
            {
                return;
            }
            ZNetPeer peer = peers[Random.Range(0, peers.Count)];
            // ForBioma returns the first table entry whose biome bit overlaps. A position in a
            // biome absent from the table, such as Ocean, yields null and no raid.
            BossRef boss = ForBioma(WorldGenerator.instance.GetBiome(peer.m_refPos));
            if (boss == null)
            {
                return;
            }
            // The biome's boss must already have been defeated in this world, as recorded by its
            // global key.
            if (!ZoneSystem.instance.GetGlobalKey(boss.Key))
            {
                return;
            }
            // Find fails when Inject built no clone for this boss, for instance when no army event
            // requires its key.
            RandomEvent ev = Find(Prefix + boss.Prefab);
            if (ev == null)
            {
                return;
            }
            // Starts the event at the chosen peer's position. The cooldown key is written in
            // OnEventStarted, not here.
            RandEventSystem.instance.SetRandomEventByName(ev.m_name, peer.m_refPos);
            Plugin.Log.LogInfo("[Raid de boss] dia " + day + ": " + boss.Title + " convocado no bioma " + boss.Bioma + " "
                               + "sobre " + peer.m_refPos.ToString("F0") + ".");
        }

        /// <summary>
        /// Order ranks the bosses for Inject's choice, Bioma drives ForBioma, Key is the global key
        /// checked for a defeat, and Prefab names both the spawned creature and the event suffix.
        /// </summary>
        private static readonly BossRef[] Bosses =
        {
            new BossRef { Key = "defeated_eikthyr", Prefab = "Eikthyr", Title = "Eikthyr", Order = 1, Bioma = Heightmap.Biome.Meadows },
            new BossRef { Key = "defeated_gdking", Prefab = "gd_king", Title = "O Anciao", Order = 2, Bioma = Heightmap.Biome.BlackForest },
            new BossRef { Key = "defeated_bonemass", Prefab = "Bonemass", Title = "Bonemass", Order = 3, Bioma = Heightmap.Biome.Swamp },
            new BossRef { Key = "defeated_dragon", Prefab = "Dragon", Title = "Moder", Order = 4, Bioma = Heightmap.Biome.Mountain },
            new BossRef { Key = "defeated_goblinking", Prefab = "GoblinKing", Title = "Yagluth", Order = 5, Bioma = Heightmap.Biome.Plains },
            new BossRef { Key = "defeated_queen", Prefab = "SeekerQueen", Title = "A Rainha", Order = 6, Bioma = Heightmap.Biome.Mistlands },
            new BossRef { Key = "defeated_fader", Prefab = "Fader", Title = "Fader", Order = 7, Bioma = Heightmap.Biome.AshLands },
            new BossRef { Key = "defeated_frozenking", Prefab = "FrozenKing", Title = "O Rei Congelado", Order = 8, Bioma = Heightmap.Biome.DeepNorth }
        };

        private sealed class BossRef
        {
            public string Key;
            public string Prefab;
            public string Title;
            public int Order;
            public Heightmap.Biome Bioma;
        }
    }
}
