using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Cities;
using ValheimMMO.Config;
using ValheimMMO.Quests;

namespace ValheimMMO.Hunts
{
    // Cacada semanal de elite. A cada HuntDays dias de jogo comeca uma semana nova e,
    // por tier, e sorteado um monstro do pool de quests. Quando um jogador esta no bioma
    // da cidade do tier, o server marca ZoneSystem.SetGlobalKey("mmo_hunt_up_<tier>_<semana>")
    // e pede (RPC) ao cliente dele que spawne a criatura a 120-180 m: nivel 4,
    // vida = base vanilla x4 x multiplicador, nome "<Mob> <epiteto>", sem chrome de boss
    // (m_boss = false) e cacando jogadores. Todos recebem o anuncio e o pin de Boss no mapa.
    //
    // Morte: o dono do ZDO grava "mmo_hunt_done_<tier>_<semana> <quem abateu>" e avisa
    // todos, que tiram o pin.
    internal static class HuntSystem
    {
        public const string ZdoTag = "mmo_hunt";
        public const string ZdoWeek = "mmo_hunt_week";
        public const string ZdoName = "mmo_hunt_name";

        private const string RpcSpawn = "ValheimMMO_HuntSpawn";
        private const string RpcAnnounce = "ValheimMMO_HuntAnnounce";
        private const string RpcDead = "ValheimMMO_HuntDead";

        private static readonly string[] Epithets =
        {
            "Quebra-Ossos", "o Faminto", "Olho-Torto", "Pata-Negra", "o Sem Sombra", "Dente-de-Ferro",
            "a Furia", "o Silencioso", "Garra-Rubra", "o Ancestral", "Come-Vikings", "o Errante",
        };

        private static float _timer;
        private static Minimap.PinData _pin;

        public static int Week()
        {
            // Integer division turns the game day into a week index. With HuntDays = 7, day 20 is
            // week 2. Max(1, ...) keeps a config of 0 from dividing by zero.
            return EnvMan.instance != null
                ? EnvMan.instance.GetDay() / Mathf.Max(1, Config.ModConfig.HuntDays.Value)
                : 0;
        }

        public sealed class Target
        {
            public int Tier;
            public int Week;
            public string Creature;   // prefab que o ZNetScene conhece
            public string Name;       // nome de sorteio ("<Mob> <epiteto>")
            public float BaseHp;      // vida vanilla do mob, para os x4 do spawn
            public int Gold;
        }

        // Alvo da semana para o tier: deterministico em (mundo, semana, tier), pool de quests
        // do tier, so monstros com Character no ZNetScene. Epiteto puramente cosmetico.
        public static Target For(int tier)
        {
            // Tiers outside 1-8 are clamped, so any input maps to one of the eight quest pools and
            // city tiers.
            tier = Mathf.Clamp(tier, 1, 8);
            int week = Week();
            // The seed depends only on world UID, week and tier, so every machine computing this
            // picks the same creature and epithet. The long is truncated to int without overflow
            // checks.
            var rng = new System.Random(unchecked((int)(
                (ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L)
                ^ ((long)week * 48611L) ^ ((long)tier * 7727L) ^ 23719L)));
            string[] pool = QuestSystem.KillPools[tier - 1];
            var candidates = new List<string>();
            foreach (string prefab in pool)
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                if (go != null && go.GetComponent<Character>() != null) candidates.Add(prefab);
            }
            if (candidates.Count == 0) return null; // pool todo estranho ao server
            string creature = candidates[rng.Next(candidates.Count)];
            // The rng must be drawn creature first, epithet second; changing the order changes the
            // weekly target on every client.
            var ch = ZNetScene.instance.GetPrefab(creature).GetComponent<Character>();
            string epithet = Epithets[rng.Next(Epithets.Length)];
            float baseHp = Mathf.Max(1f, ch.m_health);
            // Gold grows sublinearly with base health. For example, base 100 HP gives 100^0.6 ≈
            // 15.85, times 40 ≈ 634 gold at multiplier 1.
            int gold = Mathf.CeilToInt(Mathf.Pow(baseHp, 0.6f) * 40f * ModConfig.HuntGoldMultiplier.Value);
            return new Target { Tier = tier, Week = week, Creature = creature,
                                Name = Localization.instance.Localize(ch.m_name) + " " + epithet,
                                BaseHp = baseHp, Gold = gold };
        }

        private static string KeyUp(int tier, int week) { return "mmo_hunt_up_" + tier + "_" + week; }
        private static string KeyDone(int tier, int week) { return "mmo_hunt_done_" + tier + "_" + week; }

        // Apaga as chaves de semana antiga (2 por execucao, escanear a lista barato).
        private static void PurgeStaleWeeks(int currentWeek)
        {
            if (ZoneSystem.instance == null) return;
            int removed = 0;
            foreach (var key in ZoneSystem.instance.GetGlobalKeys())
            {
                // At most two keys are removed per tick, which bounds the work done in each 30 s
                // pass.
                if (removed >= 2) break;
                if (key == null) continue;
                bool up = key.StartsWith("mmo_hunt_up_", StringComparison.Ordinal);
                bool done = !up && key.StartsWith("mmo_hunt_done_", StringComparison.Ordinal);
                if (!up && !done) continue;
                // Done keys carry the killer after a space, so only the first token is the key
                // name to parse and remove.
                string name = key.Split(' ')[0];
                int idx = name.LastIndexOf('_');
                // Keys for the current and previous week are kept. Only weeks older than
                // currentWeek - 1, and keys whose suffix is not a number, are skipped or kept
                // respectively.
                if (idx < 0 || !int.TryParse(name.Substring(idx + 1), out int w) || w >= currentWeek - 1) continue;
                ZoneSystem.instance.RemoveGlobalKey(name);
                removed++;
            }
            if (removed > 0)
                Plugin.Log.LogInfo("[Cacada] " + removed + " chave(s) de semana antiga apagada(s) (semana atual " + currentWeek + ").");
        }

        public static bool IsUp(int tier) { return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(KeyUp(tier, Week())); }

        // Abatida esta semana: devolve quem abateu (o valor da chave).
        public static bool IsDone(int tier, out string killer)
        {
            killer = null;
            if (ZoneSystem.instance == null) return false;
            if (!ZoneSystem.instance.GetGlobalKey(KeyDone(tier, Week()), out string val)) return false;
            // An empty stored value still counts as killed. The killer is then reported as
            // "alguem".
            killer = string.IsNullOrEmpty(val) ? "alguem" : val;
            return true;
        }

        // A criatura é alvo-de-caçada? ZDO mmo_hunt do prefab.
        public static bool IsHunt(Character c, out int tier)
        {
            tier = 0;
            ZDO zdo = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            if (zdo == null) return false;
            // Only hunt spawns write a positive tier under this tag, so any other creature reads 0
            // and is not a hunt.
            tier = zdo.GetInt(ZdoTag, 0);
            return tier > 0;
        }

        /// <summary>
        /// This recomputes the current week's target, so it reflects this week's creature and the
        /// current gold multiplier.
        /// </summary>
        public static int GoldFor(int tier) { return For(tier)?.Gold ?? 0; }

        // ---------- RPC ----------

        internal static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            rpc.Register<int>(RpcSpawn, OnSpawnRequest);
            rpc.Register<string, Vector3>(RpcAnnounce, OnAnnounce);
            rpc.Register<int, string>(RpcDead, OnDead);
        }

        // Todo tick do server, a cada 30 s: limpa chaves velhas e, para cada tier sem
        // caçada no ar, acha um jogador no bioma da cidade e pede o spawn a ele.
        internal static void ServerTick(float dt)
        {
            if (!ModConfig.HuntEnabled.Value) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null
                || EnvMan.instance == null || WorldGenerator.instance == null) return;
            _timer += dt;
            // The heavy checks run at most once every 30 s of accumulated frame time, not every
            // ZNet update.
            if (_timer < 30f) return;
            _timer = 0f;
            int serverWeek = Week();
            PurgeStaleWeeks(serverWeek);
            // Peers prontos e, em server com jogo (nao dedicado), o jogador local.
            var players = new List<(long uid, Vector3 pos)>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer != null && peer.IsReady()) players.Add((peer.m_uid, peer.m_refPos));
            // On a listen server the host is not in the peer list, so it is added under the server
            // peer ID.
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
                players.Add((ZRoutedRpc.instance.GetServerPeerID(), Player.m_localPlayer.transform.position));
            if (players.Count == 0) return;
            for (int t = 1; t <= 8; t++)
            {
                if (ZoneSystem.instance.GetGlobalKey(KeyUp(t, serverWeek))) continue;
                var city = CitySystem.ByTier(t);
                if (city == null) continue;   // sem tabela de cidade para o tier
                foreach (var player in players)
                {
                    if ((WorldGenerator.instance.GetBiome(player.pos) & city.Biome) == 0) continue;
                    // The up key is set before the spawn is requested. A failed spawn therefore
                    // still blocks any retry for that tier until the week changes.
                    ZoneSystem.instance.SetGlobalKey(KeyUp(t, serverWeek));
                    // The host spawns directly, because routing an RPC to itself is not needed
                    // here.
                    if (player.uid == ZRoutedRpc.instance.GetServerPeerID()) OnSpawnRequest(0, t);
                    else ZRoutedRpc.instance.InvokeRoutedRPC(player.uid, RpcSpawn, t);
                    // Only the first player found in the city biome gets the spawn for that tier.
                    break;
                }
            }
        }

        private static void OnSpawnRequest(long sender, int tier)
        {
            Player local = Player.m_localPlayer;
            Target target = For(tier);
            if (local == null || target == null || ZNetScene.instance == null) return;
            var city = CitySystem.ByTier(tier);
            // 120-180 m do jogador, terra firme (>= 30 m), bioma da cidade quando ha cidade
            Vector3 pos = local.transform.position;
            bool ok = false;
            // The loop makes up to 12 random tries for a point in the city biome with ground at 30
            // m or higher. If none succeeds, the spawn falls back to the player's own position.
            for (int tries = 0; tries < 12 && !ok; tries++)
            {
                float ang = UnityEngine.Random.value * Mathf.PI * 2f;
                float d = UnityEngine.Random.Range(120f, 180f);
                Vector3 p = local.transform.position + new Vector3(Mathf.Cos(ang) * d, 0f, Mathf.Sin(ang) * d);
                if (city != null && (WorldGenerator.instance.GetBiome(p) & city.Biome) == 0) continue;
                if (ZoneSystem.instance.GetGroundHeight(p, out float gh) && gh >= 30f)
                { p.y = gh + 0.5f; pos = p; ok = true; }
            }
            if (!ok && ZoneSystem.instance.GetGroundHeight(pos, out float gh2))
                pos.y = gh2 + 0.5f;
            GameObject prefab = ZNetScene.instance.GetPrefab(target.Creature);
            if (prefab == null) return;
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            var ch = go.GetComponent<Character>();
            var nv = go.GetComponent<ZNetView>();
            if (ch == null || nv == null || !nv.IsValid()) { UnityEngine.Object.Destroy(go); return; }
            ZDO zdo = nv.GetZDO();
            // The tag, week and name live on the ZDO so Awake can restore the hunt look after
            // reload, and the kill is credited to the spawn week.
            zdo.Set(ZdoTag, tier);
            zdo.Set(ZdoWeek, target.Week);
            zdo.Set(ZdoName, target.Name);
            // The ZDO is persistent so the hunt survives zone unload and server restart.
            zdo.Persistent = true;
            ch.SetLevel(4);
            // 2^2 makes health four times vanilla, then scales it by the config value, floored at
            // 0.5. For example, base 100 at multiplier 1.5 gives 600 HP.
            float hp = target.BaseHp * Mathf.Pow(2f, 2f) * Mathf.Max(0.5f, ModConfig.HuntHpMultiplier.Value);
            ch.SetMaxHealth(hp);
            ch.SetHealth(hp);
            Apply(ch, target.Name);
            // Target 0 broadcasts to everyone, including this client, so all players get the
            // message and the pin.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcAnnounce, target.Name, pos);
            Plugin.Log.LogInfo("[Cacada] " + target.Name + " (" + target.Creature + ") tier " + tier + " em " + pos + ", vida " + hp.ToString("0") + ", recompensa " + target.Gold + ".");
        }

        // Marca o mob de caçada: nome sorteado, sem chrome de boss e caçando jogadores.
        internal static void Apply(Character c, string name)
        {
            c.m_name = name;
            c.m_boss = false;
            MonsterAI ai = c.GetComponent<MonsterAI>();
            if (ai != null && ai.m_nview != null && ai.m_nview.IsValid()) ai.SetHuntPlayer(true);
        }

        private static void OnAnnounce(long sender, string name, Vector3 pos)
        {
            if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Cacada da semana a solta: " + name + "!");
            Minimap map = Minimap.instance;
            if (map == null) return;
            try
            {
                // Only one hunt pin is kept per client. A new announce replaces the previous one.
                if (_pin != null) map.RemovePin(_pin);
                _pin = map.AddPin(pos, Minimap.PinType.Boss, name, false, false, 0L, default(Splatform.PlatformUserID));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Cacada] pin: " + ex.Message); }
        }

        private static void OnDead(long sender, int tier, string killer)
        {
            Target target = For(tier);
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, (target?.Name ?? "A cacada") + " foi abatida por " + killer + "!");
            if (_pin != null && Minimap.instance != null)
            {
                try { Minimap.instance.RemovePin(_pin); } catch { }
                _pin = null;
            }
        }

        // So o dono do ZDO: grava quem abateu na chave da semana do mob e avisa todos.
        internal static void OnKilled(Character c, int tier)
        {
            if (ZoneSystem.instance == null) return;
            string killerName = "alguem";
            Player who = c.m_lastHit?.GetAttacker() as Player;
            if (who != null) killerName = who.GetPlayerName();
            ZDO z = c.m_nview.GetZDO();
            // The week stored on the ZDO is used first, so a hunt killed after the week rolls over
            // is recorded for the week it spawned. The current week is only a fallback.
            int serverWeek = z.GetInt(ZdoWeek, Week());
            // The killer is appended to the key name, which is why IsDone reads it back as the key
            // value.
            ZoneSystem.instance.SetGlobalKey(KeyDone(tier, serverWeek) + " " + killerName);
            // This broadcast makes every client, including the killer's, show the message and drop
            // its pin.
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, RpcDead, tier, killerName);
            Plugin.Log.LogInfo("[Cacada] tier " + tier + " abatida por " + killerName + ".");
        }

        internal static void ForceSpawn(int tier)
        {
            // This runs the spawn on the local player directly, bypassing the up key and the biome
            // check.
            OnSpawnRequest(0L, tier);
        }
    }
}
