using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Progression
{
    // Sistema de Titulos (feature de retencao): titulos conquistados por marcos de progresso
    // (progressao/combate/missoes/mortes/dungeon/boss) e equipados pelo jogador. O titulo escolhido
    // e' exibido embaixo do NOME do personagem (titulo + nome + level) — ver Titles.ActiveName,
    // usado por LevelDisplay.
    // Progresso (marcadores em Player.m_customData, saves/customdata — sem tocar inventario/stats):
    //   mmo.stats = string contadora ("kills=12;dbosses=1;...")
    //   mmo.title = id do titulo ativo
    // Marcos sao conferidos NO CLIENTE do dono, com as estatisticas ja disponiveis (level do
    // PlayerProgress + caixa de quests): zero RPC novo. O titulo ATIVO e' sincronizado no ZDO do
    // jogador (chave mmo_title) perto do HP e lido pelo LevelDisplay de todo cliente.
    // Patches HarmonyPatch estaticos e independentes.
    internal static class Titles
    {
        // --- Definicoes: id, nome, descricao (como ganhar), marco e valor atual ---
        public sealed class Def
        {
            public string Id;
            public string Name;
            public string How;
            public Func<Dictionary<string, long>, int, long> Value; // (stats, nivel) -> progresso
            public long Goal;
            public bool Check(Dictionary<string, long> s, int l) { return Value(s, l) >= Goal; }
        }

        public static readonly Def[] Defs = new[]
        {
            new Def { Id = "hunter",    Name = "Cacador",            How = "abates",                 Goal = 100,  Value = (s, l) => Get(s, "kills") },
            new Def { Id = "slayer",    Name = "Carrasco",           How = "abates",                 Goal = 1000, Value = (s, l) => Get(s, "kills") },
            new Def { Id = "trolls",    Name = "Matador de Trolls",  How = "trolls",                 Goal = 25,   Value = (s, l) => Get(s, "kills_Troll") },
            new Def { Id = "draugr",    Name = "Flagelo dos Draugr", How = "draugr",                 Goal = 100,  Value = (s, l) => Get(s, "kills_Draugr") + Get(s, "kills_Draugr_Elite") + Get(s, "kills_Draugr_Ranged") },
            new Def { Id = "crypts",    Name = "Explorador de Criptas", How = "bosses de dungeon",   Goal = 5,    Value = (s, l) => Get(s, "dbosses") },
            new Def { Id = "wboss",     Name = "Terror dos Chefes",  How = "chefes mundiais",        Goal = 3,    Value = (s, l) => Get(s, "wbosses") },
            new Def { Id = "hunts",     Name = "Lenda das Cacadas",  How = "cacadas da semana",      Goal = 1,    Value = (s, l) => Get(s, "hunts") },
            new Def { Id = "quests",    Name = "Emissario Fiel",     How = "missoes concluidas",     Goal = 25,   Value = (s, l) => Get(s, "quests") },
            new Def { Id = "reborn",    Name = "Ressurgido",         How = "mortes",                 Goal = 10,   Value = (s, l) => Get(s, "deaths") },
            new Def { Id = "immortal",  Name = "Imortal",            How = "level",                  Goal = 60,   Value = (s, l) => l },
            new Def { Id = "r_prado",       Name = "Profanador de Tumbas", How = "raid do Prado",       Goal = 1, Value = (s,l)=>Get(s,"raid_prado") },
            new Def { Id = "r_floresta",    Name = "Poda-Raizes",          How = "raid da Floresta Negra", Goal = 1, Value = (s,l)=>Get(s,"raid_floresta") },
            new Def { Id = "r_pantano",     Name = "Dreno do Pantano",     How = "raid do Pantano",    Goal = 1, Value = (s,l)=>Get(s,"raid_pantano") },
            new Def { Id = "r_montanha",    Name = "Domador da Wyvern",    How = "raid da Montanha",   Goal = 1, Value = (s,l)=>Get(s,"raid_montanha") },
            new Def { Id = "r_planicies",   Name = "Cacador de Reis",      How = "raid das Planicies", Goal = 1, Value = (s,l)=>Get(s,"raid_planicies") },
            new Def { Id = "r_nevoa",       Name = "Esmaga-Colmeia",       How = "raid da Nevoa",      Goal = 1, Value = (s,l)=>Get(s,"raid_nevoa") },
            new Def { Id = "r_cinzas",      Name = "Apaga-Forjas",         How = "raid das Cinzas",    Goal = 1, Value = (s,l)=>Get(s,"raid_cinzas") },
            new Def { Id = "r_deepnorth",   Name = "Quebra-Invernos",      How = "raid do Deep North", Goal = 1, Value = (s,l)=>Get(s,"raid_deepnorth") },
            new Def { Id = "raidlord",      Name = "Senhor das Raids",     How = "raids completas",    Goal = 8, Value = (s,l)=>Get(s,"raids") },
        };

        private static long Get(Dictionary<string, long> s, string k) { return s.TryGetValue(k, out long v) ? v : 0L; }

        private const string KeyStats = "mmo.stats";   // customdata: contadores
        private const string KeyTitle = "mmo.title";   // customdata: id do titulo ativo (escolha pessoal)
        public const string ZdoTitle = "mmo_title";    // ZDO sync: titulo ativo p/ todo cliente

        // Marcos ja avisados nesta sessao (evita repetir o aviso a cada abate).
        private static readonly HashSet<string> _announced = new HashSet<string>();

        // --- Contadores no customdata do jogador (acesso compartilhado com LevelDisplay) ---
        public static Dictionary<string, long> Stats(Player p)
        {
            var d = new Dictionary<string, long>();
            if (p == null || !p.m_customData.TryGetValue(KeyStats, out var raw) || string.IsNullOrEmpty(raw)) return d;
            foreach (var part in raw.Split(';'))
            {
                int i = part.IndexOf('=');
                if (i > 0 && long.TryParse(part.Substring(i + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
                    d[part.Substring(0, i)] = v;
            }
            return d;
        }

        public static void Add(string key, long n = 1)
        {
            var p = Player.m_localPlayer;
            if (p == null || string.IsNullOrEmpty(key)) return;
            var d = Stats(p);
            d[key] = Get(d, key) + n;
            var parts = new List<string>(d.Count);
            foreach (var kv in d) parts.Add(kv.Key + "=" + kv.Value);
            p.m_customData[KeyStats] = string.Join(";", parts);
            CheckNew(p, d);
        }

        // Anuncia (mensagem no hud) titulos recem-conquistados. Chamado apos cada mudanca.
        private static void CheckNew(Player p, Dictionary<string, long> d)
        {
            int l = PlayerProgress.Get(p)?.Level ?? 1;
            foreach (var def in Defs)
                if (def.Check(d, l) && !_announced.Contains(def.Id))
                {
                    _announced.Add(def.Id);
                    // Persiste "ja visto" em customdata p/ nao repetir entre sessoes.
                    if (!p.m_customData.TryGetValue("mmo.titles.seen", out var seen) || !seen.Contains(def.Id))
                    {
                        p.m_customData["mmo.titles.seen"] = seen + def.Id + ",";
                        p.Message(MessageHud.MessageType.Center, "Titulo desbloqueado: " + def.Name);
                    }
                }
        }

        // Lista os titulos conquistados (marco atingido), do jeito que estao hoje.
        public static List<Def> Earned(Player p)
        {
            var r = new List<Def>();
            if (p == null) return r;
            var d = Stats(p);
            int l = PlayerProgress.Get(p)?.Level ?? 1;
            foreach (var def in Defs)
                if (def.Check(d, l)) r.Add(def);
            return r;
        }

        // --- Titulo ATIVO (escolha pessoal, vale pro Painel e pro ZDO visivel de todos) ---
        public static string ActiveId(Player p)
        {
            return p != null && p.m_customData.TryGetValue(KeyTitle, out var v) ? v : "";
        }

        // Nome do titulo ativo, para o LevelDisplay de qualquer jogador (perto do HP).
        // Dono -> le o customdata local; remoto -> le o ZDO sincronizado.
        public static string ActiveName(Player p)
        {
            if (p == null) return null;
            string id = p == Player.m_localPlayer
                ? ActiveId(p)
                : (p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO()?.GetString(ZdoTitle, "") : "") ?? "";
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var def in Defs) if (def.Id == id) return def.Name;
            return null;
        }

        public static void SetActive(Player p, string id)
        {
            if (p == null) return;
            p.m_customData[KeyTitle] = id ?? "";
            Sync(p, true);
        }

        private static string _lastSynced;
        private static ZDOID _lastZdo;

        // Replica o titulo ativo no ZDO do dono. Chamado ao equipar (force) e periodicamente
        // (tick barato, dedup).
        internal static void Sync(Player p, bool force)
        {
            if (p == null || p.m_nview == null || !p.m_nview.IsValid() || !p.m_nview.IsOwner()) return;
            string id = ActiveId(p);
            var zdo = p.m_nview.GetZDO();
            if (!force && id == _lastSynced && zdo.m_uid == _lastZdo) return;
            _lastSynced = id;
            _lastZdo = zdo.m_uid;
            zdo.Set(ZdoTitle, id);
        }
    }

    // Sincroniza o titulo ativo pro ZDO periodicamente (cobre login/respawn dentro da mesma sessao).
    [HarmonyPatch(typeof(Player), "UpdateStats", new System.Type[] { typeof(float) })]
    internal static class Player_UpdateStats_TitlesPatch
    {
        private static float _t;
        private static void Postfix(Player __instance, float dt)
        {
            if (__instance != Player.m_localPlayer) return;
            _t += dt;
            if (_t < 5f) return; // a cada 5s de jogo
            _t = 0f;
            Titles.Sync(__instance, false);
        }
    }

    // Contador de mortes (titulo "Ressurgido"): +1 na morte real do dono. Bots de faccao
    // (FactionBots) nao contam.
    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class Player_OnDeath_TitlesPatch
    {
        private static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer && __instance.m_nview != null && __instance.m_nview.IsOwner()
                && !ValheimMMO.Factions.FactionBots.IsBot(__instance))
                Titles.Add("deaths");
        }
    }
}
