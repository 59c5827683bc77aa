/*
 * Runs the raid dungeons from start to finish: a fixed table of eight raid definitions,
 * server-side founding of a ground portal with an interior high above it, and a repopulation every
 * reset cycle. It also handles boss progress, difficulty scaling, and client-side portal travel,
 * map pins and forced environment. ServerTick runs every 10 s on the server and, for each enabled
 * tier, founds, migrates, populates or maintains that raid. FoundNow and RebuildInterior call
 * RaidBuilder, and StoreLayout writes the positions that Populate, WatchBoss and the client read
 * back later. Shared state is kept as world global keys named "mmo_raid_<id>..." with
 * invariant-culture text values. A few static caches (_migrated, _repaired, _trashHp,
 * _bossLastPos, _pins) last only for the running session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Cities;
using ValheimMMO.Config;
using ValheimMMO.Dungeons;
using ValheimMMO.Network;
using ValheimMMO.Social;

namespace ValheimMMO.Raids
{
    // Sistema principal: fundacao, persistencia, populacao, estado, bosses,
    // travas de acesso. Estado via GlobalKeys (peer recem-chegado recebe).
    // Fundacao, populacao e bosses rodam no SERVIDOR; o cliente trata o portal,
    // os pins do mapa e o ambiente forcado dentro da raid.
    internal static class RaidSystem
    {
        /// <summary>
        /// ZDO string field holding the raid Id. Every filter that decides whether an object
        /// belongs to a raid compares it against def.Id, so anything spawned here must carry it.
        /// </summary>
        public const string ZdoRaid = "mmo_raid";
        /// <summary>
        /// ZDO int field set only on bosses, holding the boss index plus one, so 0 or absent means
        /// the creature is not a boss.
        /// </summary>
        public const string ZdoRaidBoss = "mmo_raid_boss";
        /// <summary>
        /// ZDO int field set on pack creatures, holding the pack index plus one (pack 0 is stored
        /// as 1).
        /// </summary>
        public const string ZdoRaidPack = "mmo_raid_pack";
        /// <summary>
        /// ZDO int field read by DestroyGatePieces, compared against the gate index plus one
        /// together with ZdoRaid.
        /// </summary>
        public const string ZdoRaidGate = "mmo_raid_gate";
        /// <summary>
        /// ZDO string field carrying the boss display name, written next to ZdoRaidBoss when a boss
        /// spawns.
        /// </summary>
        public const string ZdoRaidName = "mmo_raid_name";
        /// <summary>
        /// Filled once by the static constructor, ordered by tier 1 to 8 with one entry per tier.
        /// ById and ByTier scan it and return the first match.
        /// </summary>
        internal static readonly RaidDef[] Defs;

        /// <summary>
        /// Routed RPC carrying one string from a client to the server, which only logs it.
        /// </summary>
        private const string RpcDiag = "ValheimMMO_RaidDiag";
        /// <summary>
        /// Routed RPC carrying an operation name and a tier number; OnAdmin handles it.
        /// </summary>
        private const string RpcAdmin = "ValheimMMO_RaidAdmin";
        /// <summary>
        /// Written into each raid's build key by StoreLayout. Migrate rebuilds any raid whose
        /// stored build number is lower, and a missing key counts as 1.
        /// </summary>
        private const int BuilderVersion = 2;
        /// <summary>
        /// Seconds accumulated by ServerTick; work runs once this reaches 10.
        /// </summary>
        private static float _t;
        /// <summary>
        /// Seconds accumulated by ClientTick; pins and environment are refreshed once this reaches
        /// 5.
        /// </summary>
        private static float _ct;
        /// <summary>
        /// True while ClientTick has forced a raid environment, so the forced environment is
        /// cleared only once, on the first tick outside.
        /// </summary>
        internal static bool EnvForced;
        /// <summary>
        /// One map pin per raid id. It lets ClientTick add a pin once per founded raid and remove
        /// it when the raid is no longer founded or enabled.
        /// </summary>
        private static readonly Dictionary<string, Minimap.PinData> _pins = new Dictionary<string, Minimap.PinData>();

        static RaidSystem()
        {
            // Each pack entry and each boss Prefab is a list of prefab names separated by "|";
            // Pick takes the first one that resolves to a creature. Populate cycles the packs by
            // pack index modulo Packs.Length. Bosses are fought in array order, and the last entry
            // is the final boss. BaseHp values feed BossBaseHp and the tier extrapolation in
            // DifficultyDef, which reads the first boss of each tier.
            Defs = new[]
            {
                new RaidDef
                {
                    // Id becomes the suffix of every global key for this raid. Env is the
                    // environment ClientTick forces while the player is inside the raid box.
                    Id = "prado", Tier = 1, Name = "Tumulo do Primeiro Rei", Env = "Eikthyr", Music = "boss_eikthyr", Torch = "piece_groundtorch_wood",
                    Packs = new[]
                    {
                        new[] { "Skeleton", "Skeleton", "Skeleton", "Skeleton" },
                        new[] { "RDB_giant_rat|Skeleton", "RDB_giant_rat|Skeleton", "RDB_giant_rat|Skeleton", "Ghost" },
                        new[] { "Draugr|Skeleton", "Skeleton", "Skeleton" },
                        new[] { "Ghost", "RDB_Genganger|Ghost", "Skeleton", "Skeleton" }
                    },
                    Bosses = new[]
                    {
                        new RaidBossDef { Prefab = "Skeleton", Name = "Guardiao do Tumulo", BaseHp = 300f, Gold = 40, Xp = 300L },
                        new RaidBossDef { Prefab = "RDB_giant_rat|Skeleton_Poison", Name = "O Rato-Rei", BaseHp = 340f, Gold = 45, Xp = 340L },
                        new RaidBossDef { Prefab = "Ghost", Name = "Cervo Espectral", BaseHp = 380f, Gold = 50, Xp = 380L },
                        new RaidBossDef { Prefab = "RDB_Genganger|Draugr", Name = "O Retornado", BaseHp = 440f, Gold = 55, Xp = 420L },
                        new RaidBossDef { Prefab = "Bjorn", Name = "Bjorn Furioso", BaseHp = 550f, Gold = 65, Xp = 500L },
                        new RaidBossDef { Prefab = "Skeleton_Hildir_nochest", Name = "Rei Enterrado", BaseHp = 750f, Gold = 150, Xp = 1200L }
                    }
                },
                new RaidDef
                {
                    Id = "floresta", Tier = 2, Name = "Raizes de Svartalfheim", Env = "GDKing", Music = "boss_gdking",
                    FloorPiece = "wood_floor", FloorStep = 2f, WallPiece = "woodwall", WallStep = 2f, WallRows = 3, Torch = "piece_groundtorch_green",
                    Packs = new[]
                    {
                        new[] { "Greydwarf", "Greydwarf", "Greydwarf", "Greydwarf_Shaman" },
                        new[] { "RDB_graywolf|Skeleton", "RDB_graywolf|Skeleton", "Skeleton", "Skeleton_Poison" },
                        new[] { "RDB_Ent|Greydwarf_Elite", "Greydwarf", "Greydwarf" },
                        new[] { "RDB_Werewolf|Greydwarf_Elite", "Greydwarf_Shaman", "Greydwarf" }
                    },
                    Bosses = new[]
                    {
                        new RaidBossDef { Prefab = "Greydwarf_Elite", Name = "Anciao de Guerra", BaseHp = 700f, Gold = 70, Xp = 700L },
                        new RaidBossDef { Prefab = "RDB_Ent|Skeleton", Name = "Ent Ancestral", BaseHp = 800f, Gold = 75, Xp = 760L },
                        new RaidBossDef { Prefab = "Greydwarf_Shaman", Name = "Xama Supremo", BaseHp = 900f, Gold = 80, Xp = 820L },
                        new RaidBossDef { Prefab = "RDB_Werewolf|Skeleton_Poison", Name = "O Lobisomem", BaseHp = 1000f, Gold = 85, Xp = 900L },
                        new RaidBossDef { Prefab = "Ghost", Name = "Espirito do Vazio", BaseHp = 1100f, Gold = 90, Xp = 980L },
                        new RaidBossDef { Prefab = "Troll", Name = "Troll de Svartalfheim", BaseHp = 1600f, Gold = 110, Xp = 1200L },
                        new RaidBossDef { Prefab = "gd_king", Name = "Coracao da Floresta", BaseHp = 3750f, Gold = 300, Xp = 3000L }
                    }
                },
                new RaidDef
                {
                    Id = "pantano", Tier = 3, Name = "Camara dos Afogados", Env = "Bonemass", Music = "boss_bonemass",
                    FloorPiece = "wood_floor", FloorStep = 2f, Torch = "piece_groundtorch_green",
                    Packs = new[]
                    {
                        new[] { "Draugr", "Draugr", "Draugr_Ranged" },
                        new[] { "Skeleton_Poison", "Skeleton_Poison", "Blob" },
                        new[] { "RDB_crocodile|Draugr_Elite", "Draugr", "Draugr" },
                        new[] { "Wraith", "Blob", "Blob" }
                    },
                    Bosses = new[]
                    {
                        new RaidBossDef { Prefab = "Draugr_Elite", Name = "Campeao Afogado", BaseHp = 1800f, Gold = 110, Xp = 1300L },
                        new RaidBossDef { Prefab = "RDB_crocodile|Abomination", Name = "Crocodilo Ancestral", BaseHp = 2100f, Gold = 120, Xp = 1450L },
                        new RaidBossDef { Prefab = "Wraith", Name = "Ceifador do Lodo", BaseHp = 2300f, Gold = 130, Xp = 1600L },
                        new RaidBossDef { Prefab = "BlobElite", Name = "Massa Putrida", BaseHp = 2600f, Gold = 140, Xp = 1750L },
                        new RaidBossDef { Prefab = "Abomination", Name = "Horror das Raizes", BaseHp = 3000f, Gold = 160, Xp = 2000L },
                        new RaidBossDef { Prefab = "Bonemass", Name = "Senhor dos Afogados", BaseHp = 7500f, Gold = 400, Xp = 4500L }
                    }
                },
                new RaidDef
                {
                    Id = "montanha", Tier = 4, Name = "Garganta Gelida", Env = "Moder", Music = "boss_moder", Torch = "piece_groundtorch_blue",
                    Packs = new[]
                    {
                        new[] { "Ulv", "Ulv", "Ulv", "Wolf" },
                        new[] { "Skeleton", "Skeleton", "Fenring_Cultist" },
                        new[] { "RDB_Wendigo|Fenring", "Ulv", "Ulv" },
                        new[] { "Bat", "Bat", "Bat", "Bat", "Fenring_Cultist" }
                    },
                    Bosses = new[]
                    {
                        new RaidBossDef { Prefab = "Ulv", Name = "Alfa da Matilha", BaseHp = 2800f, Gold = 150, Xp = 2000L },
                        new RaidBossDef { Prefab = "Fenring_Cultist", Name = "Cultista Supremo", BaseHp = 3200f, Gold = 160, Xp = 2200L },
                        new RaidBossDef { Prefab = "RDB_Wendigo|Fenring", Name = "O Wendigo", BaseHp = 3600f, Gold = 170, Xp = 2400L },
                        new RaidBossDef { Prefab = "StoneGolem", Name = "Golem de Gelo", BaseHp = 4200f, Gold = 190, Xp = 2700L },
                        new RaidBossDef { Prefab = "Fenring", Name = "Andarilho da Noite", BaseHp = 4800f, Gold = 210, Xp = 3000L },
                        new RaidBossDef { Prefab = "TrollFrost|StoneGolem", Name = "Colosso da Geleira", BaseHp = 11000f, Gold = 500, Xp = 6000L }
                    }
                },
                new RaidDef
                {
                    Id = "planicies", Tier = 5, Name = "Bastiao do Rei Exilado", Env = "GoblinKing", Music = "boss_goblinking", Torch = "piece_groundtorch",
                    Packs = new[]
                    {
                        new[] { "Goblin", "Goblin", "GoblinArcher", "GoblinArcher" },
                        new[] { "GoblinBrute", "Goblin", "GoblinShaman" },
                        new[] { "RDB_lion|Lox", "Goblin", "Goblin" },
                        new[] { "GoblinShaman", "GoblinArcher", "Goblin", "Goblin" }
                    },
                    Bosses = new[]
                    {
                        new RaidBossDef { Prefab = "GoblinBrute", Name = "Brutamontes Real", BaseHp = 4500f, Gold = 200, Xp = 3200L },
                        new RaidBossDef { Prefab = "GoblinShaman", Name = "Vidente Fuling", BaseHp = 5000f, Gold = 220, Xp = 3500L },
                        new RaidBossDef { Prefab = "RDB_lion|Lox", Name = "Leao das Planicies", BaseHp = 5600f, Gold = 240, Xp = 3800L },
                        new RaidBossDef { Prefab = "Lox", Name = "Lox de Guerra", BaseHp = 6300f, Gold = 260, Xp = 4200L },
                        new RaidBossDef { Prefab = "Goblin", Name = "Campeao do Exilio", BaseHp = 7000f, Gold = 280, Xp = 4600L },
                        new RaidBossDef { Prefab = "GoblinKing", Name = "O Rei Exilado", BaseHp = 15000f, Gold = 650, Xp = 8000L }
                    }
                },
                new RaidDef
                {
                    Id = "nevoa", Tier = 6, Name = "Colmeia Profunda", Env = "Queen", Music = "boss_queen",
                    FloorPiece = "blackmarble_floor", FloorStep = 2f, WallPiece = "blackmarble_2x2x2", WallStep = 2f, WallRows = 3,
                    Torch = "piece_groundtorch_mist",
                    Packs = new[]
                    {
                        new[] { "Seeker", "Seeker", "Tick", "Tick" },
                        new[] { "SeekerBrood", "SeekerBrood", "SeekerBrood", "Seeker" },
                        new[] { "RDB_Smadrek|SeekerBrute", "Seeker" },
                        new[] { "Tick", "Tick", "Tick", "Seeker", "Seeker" }
                    },
                    Bosses = new[]
                    {
                        new RaidBossDef { Prefab = "Seeker", Name = "Sentinela da Colmeia", BaseHp = 7000f, Gold = 280, Xp = 5000L },
                        new RaidBossDef { Prefab = "SeekerBrute", Name = "Soldado-Mor", BaseHp = 8000f, Gold = 300, Xp = 5500L },
                        new RaidBossDef { Prefab = "RDB_Smadrek|SeekerBrute", Name = "O Smadrek", BaseHp = 9000f, Gold = 320, Xp = 6000L },
                        new RaidBossDef { Prefab = "DvergerMageFire|SeekerBrute", Name = "Feiticeiro Dvergr", BaseHp = 10000f, Gold = 350, Xp = 6600L },
                        new RaidBossDef { Prefab = "Tick", Name = "Carrapato-Rainha", BaseHp = 11000f, Gold = 380, Xp = 7200L },
                        new RaidBossDef { Prefab = "SeekerQueen", Name = "Mae da Colmeia", BaseHp = 18500f, Gold = 800, Xp = 11000L }
                    }
                },
                new RaidDef
                {
                    Id = "cinzas", Tier = 7, Name = "Forja do Fim", Env = "Fader", Music = "boss_fader",
                    FloorPiece = "Piece_grausten_floor_4x4", FloorStep = 4f, Torch = "piece_groundtorch",
                    Packs = new[]
                    {
                        new[] { "Charred_Melee", "Charred_Melee", "Charred_Archer" },
                        new[] { "Charred_Twitcher", "Charred_Twitcher", "Charred_Twitcher", "Charred_Archer" },
                        new[] { "Charred_Mage", "Charred_Melee", "Charred_Melee" },
                        new[] { "Morgen", "Charred_Twitcher", "Charred_Twitcher" }
                    },
                    Bosses = new[]
                    {
                        new RaidBossDef { Prefab = "Charred_Melee", Name = "Guarda da Forja", BaseHp = 10000f, Gold = 380, Xp = 8000L },
                        new RaidBossDef { Prefab = "Charred_Mage", Name = "Arquimago Cinzento", BaseHp = 11500f, Gold = 400, Xp = 8800L },
                        new RaidBossDef { Prefab = "Morgen", Name = "Morgen Desperto", BaseHp = 13000f, Gold = 430, Xp = 9600L },
                        new RaidBossDef { Prefab = "Asksvin|Morgen", Name = "Asksvin Alfa", BaseHp = 14500f, Gold = 460, Xp = 10500L },
                        new RaidBossDef { Prefab = "Charred_Archer", Name = "Olho da Brasa", BaseHp = 16000f, Gold = 500, Xp = 11500L },
                        new RaidBossDef { Prefab = "Fader", Name = "Senhor da Forja", BaseHp = 18000f, Gold = 1000, Xp = 15000L }
                    }
                },
                new RaidDef
                {
                    Id = "deepnorth", Tier = 8, Name = "Salao do Inverno Eterno", Env = "Moder", Music = "boss_moder", Torch = "piece_groundtorch_blue",
                    Packs = new[]
                    {
                        new[] { "Skeleton_DeepNorth", "Skeleton_DeepNorth", "Greydwarf_Frozen" },
                        new[] { "ShadowPerson", "ShadowPerson", "Skeleton_DeepNorth" },
                        new[] { "Barka", "Barka", "Greydwarf_Frozen" },
                        new[] { "GoblinDeepNorth", "GoblinDeepNorth", "Skeleton_DeepNorth", "Skeleton_DeepNorth" }
                    },
                    Bosses = new[]
                    {
                        new RaidBossDef { Prefab = "GoblinDeepNorth", Name = "Senhor Nord", BaseHp = 13000f, Gold = 500, Xp = 12000L },
                        new RaidBossDef { Prefab = "JotunWitch", Name = "Bruxa Jotun", BaseHp = 15000f, Gold = 540, Xp = 13000L },
                        new RaidBossDef { Prefab = "TrollFrost", Name = "Troll do Gelo Eterno", BaseHp = 17000f, Gold = 580, Xp = 14000L },
                        new RaidBossDef { Prefab = "JotunWarrior", Name = "Guerreiro Jotun", BaseHp = 19000f, Gold = 640, Xp = 15500L },
                        new RaidBossDef { Prefab = "Elaking", Name = "O Elaking", BaseHp = 21000f, Gold = 700, Xp = 17000L },
                        new RaidBossDef { Prefab = "FrozenKing|boss_frozenking|Elaking", Name = "Coroa do Inverno", BaseHp = 26000f, Gold = 1400, Xp = 22000L }
                    }
                },
            };
        }

        /// <summary>
        /// Read from config on every call, so toggling the setting takes effect on the next tick
        /// without restarting.
        /// </summary>
        public static bool Enabled { get { return ModConfig.RaidsEnabled.Value; } }

        // ciclo de reset: dia do mundo dividido pelos dias por ciclo
        public static int Bucket { get { return MerchantItemsDay() / Mathf.Max(1, ModConfig.RaidResetDays.Value); } }

        /// <summary>
        /// Returns the world day, or 0 before EnvMan exists, so Bucket is 0 until the environment
        /// manager is up.
        /// </summary>
        private static int MerchantItemsDay()
        {
            if (EnvMan.instance == null) return 0;
            return EnvMan.instance.GetDay();
        }

        public static bool TierOn(int tier)
        {
            // The config lists tiers separated by commas or semicolons, for example "1, 3;5"
            // enables tiers 1, 3 and 5. A null setting enables none.
            string[] ids = (ModConfig.RaidTiers.Value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < ids.Length; i++)
            {
                int t;
                // Entries that are not whole numbers are skipped instead of failing the whole
                // list.
                if (int.TryParse(ids[i].Trim(), out t) && t == tier)
                    return true;
            }
            return false;
        }

        // ------------------------------------------------------------ defs

        public static RaidDef ById(string id)
        {
            // Ids in Defs are distinct, so the first match is the only one; unknown ids give null.
            for (int i = 0; i < Defs.Length; i++)
                if (Defs[i].Id == id) return Defs[i];
            return null;
        }

        public static RaidDef ByTier(int tier)
        {
            // Each tier from 1 to 8 appears once. Any other tier gives null, which DifficultyDef
            // uses to detect an offset past the top tier.
            for (int i = 0; i < Defs.Length; i++)
                if (Defs[i].Tier == tier) return Defs[i];
            return null;
        }

        // --------------------------------------------------- GlobalKeys

        private static string PosKey(string id) { return "mmo_raid_" + id; }               // "x,y,z"
        /// <summary>
        /// Value is the box centre followed by its half extents; Box rebuilds the full size by
        /// doubling the extents.
        /// </summary>
        private static string BoxKey(string id) { return "mmo_raid_" + id + "_box"; }        // "cx,cy,cz,ehx,ehy,ehz"
        /// <summary>
        /// Holds the Bucket number the raid was last populated for; ServerTick compares it with the
        /// current Bucket.
        /// </summary>
        private static string BucketKey(string id) { return "mmo_raid_" + id + "_bucket"; }  // ciclo populado
        /// <summary>
        /// Number of bosses killed this cycle, which is also the index of the boss WatchBoss is
        /// waiting on.
        /// </summary>
        private static string ProgKey(string id) { return "mmo_raid_" + id + "_prog"; }      // bosses derrotados
        /// <summary>
        /// Group size locked by the first group to enter this cycle; 0 or absent means unlocked.
        /// </summary>
        private static string SizeKey(string id) { return "mmo_raid_" + id + "_size"; }      // jogadores travados
        /// <summary>
        /// "user:id" of the ZDO of boss ix as it was spawned; WatchBoss treats a lookup that finds
        /// nothing as a kill.
        /// </summary>
        private static string BossZdoKey(string id, int ix) { return string.Format("mmo_raid_{0}_bz{1}", id, ix); }
        /// <summary>
        /// ";"-separated "user:id" list of the barrier pieces built for gate ix.
        /// </summary>
        private static string GateIdsKey(string id, int ix) { return string.Format("mmo_raid_{0}_gate{1}", id, ix); }
        /// <summary>
        /// World position of gate ix, as written by StoreLayout from the builder's layout.
        /// </summary>
        private static string GateAnchorKey(string id, int ix) { return string.Format("mmo_raid_{0}_ga{1}", id, ix); }
        /// <summary>
        /// "kind:ref:yaw:width" for gate ix. Populate reads kind, yaw and width; WatchGates reads
        /// kind and ref.
        /// </summary>
        private static string GateKindKey(string id, int ix) { return string.Format("mmo_raid_{0}_gk{1}", id, ix); }
        /// <summary>
        /// Number of gate slots written by StoreLayout. Readers loop from 0 to this count and skip
        /// slots that fail to parse.
        /// </summary>
        private static string GateCountKey(string id) { return "mmo_raid_" + id + "_gan"; }
        /// <summary>
        /// Planned spawn point of boss ix. It is also the fallback loot position when no last
        /// position was seen.
        /// </summary>
        private static string BossPosKey(string id, int ix) { return string.Format("mmo_raid_{0}_bp{1}", id, ix); }
        private static string TamedKey(string id) { return "mmo_raid_" + id + "_tamed"; }
        private static string ChestsKey(string id) { return "mmo_raid_" + id + "_chests"; }
        /// <summary>
        /// Appends the chest's "user:id" to the raid's chest list, using the same ";" and ":"
        /// format Parse reads. Populate destroys every listed chest at the next cycle and then
        /// deletes the key.
        /// </summary>
        internal static void TrackChest(string id, ZDOID zid)
        {
            string raw;
            // When ZoneSystem is missing the list starts empty, and SetKey then writes nothing
            // anyway.
            string cur = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(ChestsKey(id), out raw) ? raw : "";
            string piece = string.Format("{0}:{1}", zid.UserID, zid.ID);
            SetKey(ChestsKey(id), string.IsNullOrEmpty(cur) ? piece : cur + ";" + piece);
        }
        /// <summary>
        /// Arrival point inside the interior; HandlePortal teleports there and also uses it to
        /// recognise the inner portal.
        /// </summary>
        private static string EntryKey(string id) { return "mmo_raid_" + id + "_entry"; }      // entrada do interior
        /// <summary>
        /// Builder version that produced the interior, compared with BuilderVersion by Migrate.
        /// </summary>
        private static string BuildKey(string id) { return "mmo_raid_" + id + "_build"; }      // versao do kit autoral
        /// <summary>
        /// Centre of pack ix.
        /// </summary>
        private static string PackPosKey(string id, int ix) { return string.Format("mmo_raid_{0}_qp{1}", id, ix); }
        /// <summary>
        /// Number of pack slots. Populate refuses to run when this is 0, which means an interior
        /// without stored layout is never populated.
        /// </summary>
        private static string PackCountKey(string id) { return "mmo_raid_" + id + "_qpn"; }
        /// <summary>
        /// Radius of pack ix as one decimal; Populate turns it into the scatter distance.
        /// </summary>
        private static string PackRadKey(string id, int ix) { return string.Format("mmo_raid_{0}_qr{1}", id, ix); }
        /// <summary>
        /// Deleted on populate and refound.
        /// </summary>
        private static string ScaledKey(string id) { return "mmo_raid_" + id + "_scaled"; }
        /// <summary>
        /// ";"-separated ZDO ids of the trash spawned this cycle, destroyed by the next Populate.
        /// </summary>
        private static string MobsKey(string id) { return "mmo_raid_" + id + "_mobs"; }
        /// <summary>
        /// Set to "1" by WatchGates once gate ix is open; Populate and StoreLayout delete it.
        /// </summary>
        private static string GateOpenKey(string id, int ix) { return string.Format("mmo_raid_{0}_go{1}", id, ix); }

        private static string Fmt(Vector3 v)
        {
            // One decimal, invariant culture, comma-separated. For example (12.34, -5, 7.06)
            // becomes "12.3,-5.0,7.1", so stored positions can differ from the real ones by up to
            // 0.05 m.
            return v.x.ToString("0.0", CultureInfo.InvariantCulture) + ","
                 + v.y.ToString("0.0", CultureInfo.InvariantCulture) + ","
                 + v.z.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the first three numbers of a comma-separated key value. It returns false with a
        /// zero vector when the key is missing, has fewer than three parts or fails to parse; extra
        /// parts are ignored.
        /// </summary>
        private static bool ReadVec(string key, out Vector3 pos)
        {
            pos = Vector3.zero;
            string raw;
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(key, out raw)) return false;
            string[] p = raw.Split(',');
            if (p.Length < 3) return false;
            try
            {
                pos = new Vector3(float.Parse(p[0], CultureInfo.InvariantCulture),
                                  float.Parse(p[1], CultureInfo.InvariantCulture),
                                  float.Parse(p[2], CultureInfo.InvariantCulture));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// FoundNow writes the position key only after StoreLayout, so a true result means the
        /// interior layout keys were already written.
        /// </summary>
        public static bool Founded(string id, out Vector3 pos)
        {
            return ReadVec(PosKey(id), out pos);
        }

        public static bool Entry(string id, out Vector3 pos)
        {
            return ReadVec(EntryKey(id), out pos);
        }

        /// <summary>
        /// Falls back to def when the key is missing or not an integer. Callers choose the default
        /// that means "not set", such as -1 for the bucket and 1 for the build number.
        /// </summary>
        private static int ReadInt(string key, int def)
        {
            string raw;
            int val;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key, out raw)
                && int.TryParse(raw, out val))
                return val;
            return def;
        }

        /// <summary>
        /// The global key is written as the name, a space and the value in one string, and reads
        /// split it back with GetGlobalKey(key, out raw). Nothing is written when ZoneSystem is
        /// missing.
        /// </summary>
        private static void SetKey(string key, string val)
        {
            if (ZoneSystem.instance != null)
                ZoneSystem.instance.SetGlobalKey(key + " " + val);
        }

        private static void DelKey(string key)
        {
            if (ZoneSystem.instance != null)
                ZoneSystem.instance.RemoveGlobalKey(key);
        }

        /// <summary>
        /// Missing key reads as 0 bosses defeated.
        /// </summary>
        public static int Progress(string id) { return ReadInt(ProgKey(id), 0); }
        /// <summary>
        /// Missing key reads as 0, meaning no group size has been locked this cycle.
        /// </summary>
        public static int LockedSize(string id) { return ReadInt(SizeKey(id), 0); }

        /// <summary>
        /// Needs exactly six numbers. For example "0.0,2600.0,0.0,40.0,10.0,60.0" gives centre
        /// (0,2600,0) and size (80,20,120).
        /// </summary>
        public static bool Box(string id, out Bounds b)
        {
            b = default(Bounds);
            string raw;
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(BoxKey(id), out raw)) return false;
            string[] p = raw.Split(',');
            if (p.Length != 6) return false;
            try
            {
                Vector3 c = new Vector3(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture), float.Parse(p[2], CultureInfo.InvariantCulture));
                Vector3 e = new Vector3(float.Parse(p[3], CultureInfo.InvariantCulture), float.Parse(p[4], CultureInfo.InvariantCulture), float.Parse(p[5], CultureInfo.InvariantCulture));
                b = new Bounds(c, e * 2f);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the first raid whose stored box, grown by 6 m in total per axis (3 m on each
        /// side), contains the point. Raids without a stored box are skipped.
        /// </summary>
        public static bool InsideRaid(Vector3 p, out RaidDef def)
        {
            def = null;
            for (int i = 0; i < Defs.Length; i++)
            {
                Bounds b;
                if (Box(Defs[i].Id, out b))
                {
                    b.Expand(6f); // folga para a borda da muralha
                    if (b.Contains(p)) { def = Defs[i]; return true; }
                }
            }
            return false;
        }

        // ------------------------------------------------ tick servidor

        internal static void ServerTick(float dt)
        {
            // Server-only loop; a listen-server host also runs it. Nothing happens while raids are
            // disabled or before the network and zone systems exist.
            if (!Enabled || ZNet.instance == null || !ZNet.instance.IsServer()
                || ZoneSystem.instance == null || ZNetScene.instance == null) return;
            // Leftover time past 10 s is dropped when the timer resets, so work runs roughly every
            // 10 s, not at an exact rate.
            _t += dt;
            if (_t < 10f) return;
            _t = 0f;

            // Collected once per run and shared by founding, migration, the nearness test and boss
            // loot.
            List<Vector3> positions = PlayerPositions();
            // Limits migration to a single raid per run, so a heavy rebuild is never repeated for
            // several raids in the same run.
            bool migratedOne = false;
            for (int i = 0; i < Defs.Length; i++)
            {
                RaidDef def = Defs[i];
                // Disabling a tier only stops work on it; its keys and built objects stay in
                // place.
                if (!TierOn(def.Tier)) continue;
                Vector3 pos;
                if (!Founded(def.Id, out pos))
                {
                    // An unfounded raid gets a founding attempt and nothing else this run.
                    TryFound(def, positions);
                    continue;
                }
                // migracao de raid antiga sem o build atual: no maximo UMA por tick
                if (!migratedOne && Migrate(def, positions))
                {
                    // A raid just migrated was already repopulated by Migrate, so it skips the
                    // rest of this run.
                    migratedOne = true;
                    continue;
                }
                // so trabalha com algum jogador a ate 300 m do portico
                bool near = false;
                // Distance is measured on x and z only. The interior sits directly above the
                // portal at the same x and z, so players inside it count as near too.
                for (int k = 0; k < positions.Count; k++)
                    if (Vector2.Distance(new Vector2(positions[k].x, positions[k].z),
                                         new Vector2(pos.x, pos.z)) <= 300f)
                    { near = true; break; }
                if (near)
                {
                    // A missing bucket key reads as -1, which never equals Bucket, so a freshly
                    // founded or rebuilt raid is populated on its first run with a player near.
                    if (ReadInt(BucketKey(def.Id), -1) != Bucket)
                        Populate(def, pos);
                    else
                    {
                        // Maintenance runs in this order: one-time gate sealing for the session,
                        // boss progress, then forced creature sync.
                        RepairGatesOnce(def);
                        WatchBoss(def, positions);
                        ForceSendCreatures(def);
                    }
                }
            }
        }

        // Raid antiga (build abaixo do atual): reconstroi o interior na mesma posicao
        // e repovoa; adia se alguem estiver dentro da raid antiga.
        private static readonly HashSet<string> _migrated = new HashSet<string>(StringComparer.Ordinal);

        private static bool Migrate(RaidDef def, List<Vector3> positions)
        {
            // Only raids whose build number is below BuilderVersion are migrated; a missing build
            // key counts as build 1.
            if (ReadInt(BuildKey(def.Id), 1) >= BuilderVersion) return false;
            if (!_migrated.Add(def.Id)) return false; // uma tentativa por sessao
            Bounds oldBox;
            // The old box is grown by 10 m in total per axis. A player inside it postpones the
            // work, and the id is removed from the set so the next run tries again.
            if (Box(def.Id, out oldBox))
            {
                Bounds ob = oldBox;
                ob.Expand(10f);
                for (int i = 0; i < positions.Count; i++)
                    if (ob.Contains(positions[i]))
                    {
                        _migrated.Remove(def.Id);
                        Plugin.Log.LogInfo("[Raid] " + def.Name + ": migracao adiada, jogador dentro da raid antiga.");
                        return false;
                    }
            }
            Plugin.Log.LogInfo(string.Format("[Raid] {0}: interior da geracao {1} detectado; refazendo com o kit.", def.Name, ReadInt(BuildKey(def.Id), 1)));
            // When the rebuild fails the id stays in _migrated, so no further attempt is made for
            // this raid until the next session.
            if (!RebuildInterior(def))
            {
                Plugin.Log.LogWarning("[Raid] " + def.Name + ": migracao falhou (interior sem dados).");
                return false;
            }
            Vector3 entrance;
            // Populate runs right away instead of waiting for ServerTick to see the bucket key
            // that RebuildInterior deleted. A true return consumes this run's single migration
            // slot.
            if (Founded(def.Id, out entrance)) Populate(def, entrance);
            return true;
        }

        /// <summary>
        /// Raids whose gates were sealed this session.
        /// </summary>
        private static readonly HashSet<string> _repaired = new HashSet<string>(StringComparer.Ordinal);

        // Uma vez por sessao e raid: fecha os lados dos portoes e rastreia as pecas novas no vao.
        private static void RepairGatesOnce(RaidDef def)
        {
            // HashSet.Add returns false from the second call on, so this body runs at most once
            // per raid per session.
            if (!_repaired.Add(def.Id) || ZNetScene.instance == null) return; // so boot
            int n = ReadInt(GateCountKey(def.Id), 0);
            int added = 0;
            for (int i = 0; i < n; i++)
            {
                Vector3 anchor;
                // Gates whose anchor cannot be read are skipped, but their index still counts in
                // the log total.
                if (!ReadVec(GateAnchorKey(def.Id, i), out anchor)) continue;
                List<ZDOID> ids = new List<ZDOID>();
                string raw;
                if (ZoneSystem.instance.GetGlobalKey(GateIdsKey(def.Id, i), out raw))
                    ids.AddRange(Parse(raw));
                int before = ids.Count;
                // SealGateSides may append the ids of pieces it places to this list; the return
                // value is the count added.
                added += RaidBuilder.SealGateSides(def, anchor, i, ids);
                // The stored list is rewritten only when pieces were added, so a later Populate
                // destroys the new pieces together with the old ones.
                if (ids.Count != before)
                    SetKey(GateIdsKey(def.Id, i), Serialize(ids)); // pecas novas ficam rastreadas no vao
            }
            if (added > 0)
                Plugin.Log.LogInfo(string.Format("[Raid] {0}: {1} pedra(s) 1x1 colocada(s) ao lado dos portoes (buracos fechados).", def.Name, added));
        }

        /// <summary>
        /// Shared by every raid and peer, so at most one force-send log line appears per 60 s
        /// across all of them.
        /// </summary>
        private static float _lastForceLog = -999f;

        /// <summary>
        /// Runs on each maintenance run. For every ready peer whose reference position is inside
        /// the raid box grown by 10 m, it pushes that peer every raid creature ZDO within 160 m.
        /// </summary>
        private static void ForceSendCreatures(RaidDef def)
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null || ZNet.instance == null) return;
            Bounds box;
            if (!Box(def.Id, out box)) return;
            box.Expand(10f); // bordas da muralha contam
            List<ZDO> zdos = new List<ZDO>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Peers that are not ready or are outside the box get nothing sent.
                if (peer == null || !peer.IsReady() || !box.Contains(peer.m_refPos)) continue;
                zdos.Clear();
                // Searches the sectors around the peer's zone. The list is cleared first because
                // it is reused for each peer.
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(peer.m_refPos), new SimulationDistance(2, 0, true), zdos, new List<ZDO>());
                int forced = 0;
                for (int i = 0; i < zdos.Count; i++)
                {
                    ZDO z = zdos[i];
                    // Only ZDOs tagged with this raid id and within 160 m of the peer qualify.
                    if (z == null || z.GetString(ZdoRaid, "") != def.Id || Vector3.Distance(z.GetPosition(), peer.m_refPos) > 160f) continue;
                    GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                    // Pieces, portals and chests carry the raid tag too, so prefabs without a
                    // Character component are left out.
                    if (prefab == null || prefab.GetComponent<Character>() == null) continue;
                    ZDOMan.instance.ForceSendZDO(peer.m_uid, z.m_uid);
                    forced++;
                }
                if (forced > 0 && Time.time - _lastForceLog > 60f)
                {
                    _lastForceLog = Time.time;
                    Plugin.Log.LogInfo(string.Format("[Raid] {0}: envio forcado de {1} criatura(s) para {2} (fila por distancia ignorada).", def.Name, forced, peer.m_playerName));
                }
            }
        }

        internal static void RegisterDiag()
        {
            if (ZRoutedRpc.instance == null) return;
            // The handler ignores the call anywhere but the server and logs the text with the
            // sender's player name, or the raw id when the peer is unknown.
            ZRoutedRpc.instance.Register<string>(RpcDiag, delegate(long sender, string text)
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                Plugin.Log.LogInfo("[Raid] diag de " + (peer != null ? peer.m_playerName : sender.ToString()) + ": " + text);
            });
        }

        internal static void SendDiag(string text)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
            // A host logs its own diagnostic directly instead of sending an RPC to itself.
            if (ZNet.instance.IsServer()) { Plugin.Log.LogInfo("[Raid] diag (host): " + text); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RpcDiag, text);
        }

        // ancoras de portao de uma raid
        internal static List<Vector3> GateAnchors(RaidDef def)
        {
            // Slots whose anchor fails to parse are skipped, so a list index can differ from the
            // gate index used in the keys.
            List<Vector3> list = new List<Vector3>();
            int n = ReadInt(GateCountKey(def.Id), 0);
            for (int i = 0; i < n; i++) { Vector3 p; if (ReadVec(GateAnchorKey(def.Id, i), out p)) list.Add(p); }
            return list;
        }

        // posicoes dos packs
        internal static List<Vector3> PackPositions(RaidDef def)
        {
            // Same slot-skipping as GateAnchors, using the pack count key.
            List<Vector3> list = new List<Vector3>();
            int n = ReadInt(PackCountKey(def.Id), 0);
            for (int i = 0; i < n; i++) { Vector3 p; if (ReadVec(PackPosKey(def.Id, i), out p)) list.Add(p); }
            return list;
        }

        /// <summary>
        /// Iterates over the definition's boss count, since no boss count is stored; missing
        /// positions are skipped.
        /// </summary>
        internal static List<Vector3> BossPositions(RaidDef def)
        {
            List<Vector3> list = new List<Vector3>();
            for (int i = 0; i < def.Bosses.Length; i++)
            {
                Vector3 p;
                if (ReadVec(BossPosKey(def.Id, i), out p)) list.Add(p);
            }
            return list;
        }

        // --------------------------------------------- fundacao/populacao

        private static List<Vector3> PlayerPositions()
        {
            // When there is a local player, as on a host, its position comes first, ahead of each
            // ready peer's reference position.
            List<Vector3> all = new List<Vector3>();
            if (Player.m_localPlayer != null)
                all.Add(Player.m_localPlayer.transform.position);
            if (ZNet.instance != null)
                foreach (ZNetPeer p in ZNet.instance.GetPeers())
                    if (p != null && p.IsReady()) all.Add(p.m_refPos);
            return all;
        }

        /// <summary>
        /// Picks a candidate point near the first listed player, or near the origin when nobody is
        /// online. Founding waits until some player is within 300 m of it.
        /// </summary>
        private static void TryFound(RaidDef def, List<Vector3> positions)
        {
            Vector3 anchorPos = positions.Count > 0 ? positions[0] : Vector3.zero;
            // CitySystem.AnchorPositionFor chooses the point for this tier; a null result skips
            // founding for this run.
            Vector3? flat = CitySystem.AnchorPositionFor(def.Tier, anchorPos, out string whyFail);
            if (flat == null) return;

            // so funda com algum jogador a ate 300 m do ponto escolhido
            bool near = false;
            // Unlike the nearness test in ServerTick, this is a full 3D distance.
            for (int i = 0; i < positions.Count; i++)
            {
                if (Vector3.Distance(positions[i], flat.Value) <= 300f) { near = true; break; }
            }
            if (!near) return;

            // On a dedicated server the founding is handed to FoundDelegate.SendRaid; otherwise
            // FoundNow runs here at once.
            if (ZNet.instance.IsDedicated())
            {
                FoundDelegate.SendRaid(def.Id, flat.Value);
                return;
            }
            FoundNow(def, flat.Value);
        }

        // Servidor (ou host): portico no chao plano livre e interior autoral a 2600 m de altura.
        internal static void FoundNow(RaidDef def, Vector3 anchorPos)
        {
            // A raid that is already founded is left as it is, so a repeated or delegated call
            // cannot build a second portal.
            if (Founded(def.Id, out _)) return; // corrida: outro caminho ja fundou
            // With no flat spot found, founding simply waits for a later run.
            Vector3? flatNullable = CitySystem.FindFlatSpot(anchorPos, 240f, 340f);
            if (flatNullable == null) return;
            Vector3 flat = flatNullable.Value;
            // The portal is placed at ground height; when the height lookup fails nothing is
            // built.
            if (!Ground.Height(flat, out float gy)) return;
            flat.y = gy;
            // limpa a vegetacao em volta do portico
            int removed = CitySystem.ClearVegetation(flat, 14f, true);
            // ClearVegetation clears a 14 m radius around the spot; the count is logged only when
            // something was removed.
            if (removed > 0)
                Plugin.Log.LogInfo(string.Format("[Raid] {0}: {1} arvores/pedras removidas do terreno do portico.", def.Name, removed));
            // Terrain is levelled over a 9 m radius only when the city terrain-levelling setting
            // is on.
            if (ModConfig.CityLevelTerrain.Value)
                Terraform.Level(flat, 9f);
            // One of 16 headings in 22.5° steps, from 0° to 337.5°.
            float yaw = UnityEngine.Random.Range(0, 16) * 22.5f;
            RaidBuilder.BuildGate(def, flat, yaw);
            // The interior core is straight above the portal at y 2600. HandlePortal,
            // RebuildInterior and Refound all rely on it sharing the portal's x and z.
            Vector3 core = new Vector3(flat.x, 2600f, flat.z);
            RaidBuilder.Layout lay = RaidBuilder.BuildInterior(def, core);
            // The layout keys are written before the position key, so Founded becomes true only
            // when the interior data is already readable.
            StoreLayout(def, lay);
            SetKey(PosKey(def.Id), Fmt(flat));
            Plugin.Log.LogInfo(string.Format("[Raid] {0} (tier {1}) fundada em {2} (interior autoral em {3}).", def.Name, def.Tier, flat, core));
        }

        // Persiste o layout do interior: entrada, caixa, bosses, packs e portoes.
        private static void StoreLayout(RaidDef def, RaidBuilder.Layout lay)
        {
            // The build number is written first so Migrate will not treat this layout as outdated.
            SetKey(BuildKey(def.Id), BuilderVersion.ToString(CultureInfo.InvariantCulture));
            SetKey(EntryKey(def.Id), Fmt(lay.Entry));
            SetKey(BoxKey(def.Id), Fmt(lay.Box.center) + "," + Fmt(lay.Box.extents));
            // Clears slots 0 to 31 of every per-index key, including gate id lists and open flags,
            // so a layout with fewer entries than the previous one leaves none of its entries
            // behind in those slots.
            for (int i = 0; i < 32; i++) // limpa spots do formato antigo/maior
            {
                DelKey(BossPosKey(def.Id, i)); DelKey(PackPosKey(def.Id, i));
                DelKey(PackRadKey(def.Id, i));
                DelKey(GateAnchorKey(def.Id, i)); DelKey(GateKindKey(def.Id, i)); DelKey(GateIdsKey(def.Id, i)); DelKey(GateOpenKey(def.Id, i));
            }
            for (int i = 0; i < lay.Bosses.Count; i++) SetKey(BossPosKey(def.Id, i), Fmt(lay.Bosses[i]));
            for (int i = 0; i < lay.Packs.Count; i++)
            {
                SetKey(PackPosKey(def.Id, i), Fmt(lay.Packs[i]));
                // Packs without a radius in the layout store "0.0", which Populate reads as "use
                // the default scatter of 4 m".
                float r = i < lay.PackRadius.Count ? lay.PackRadius[i] : 0f;
                SetKey(PackRadKey(def.Id, i), r.ToString("0.0", CultureInfo.InvariantCulture));
            }
            for (int i = 0; i < lay.Gates.Count; i++)
            {
                SetKey(GateAnchorKey(def.Id, i), Fmt(lay.Gates[i].Pos));
                // For example kind b, ref 2, yaw 90 and width 6.5 are stored as "b:2:90:6.5"; yaw
                // and width keep up to two decimals.
                SetKey(GateKindKey(def.Id, i), string.Format(CultureInfo.InvariantCulture,
                    "{0}:{1}:{2:0.##}:{3:0.##}", lay.Gates[i].Kind, lay.Gates[i].Ref, lay.Gates[i].Yaw, lay.Gates[i].Width));
            }
            // The counts are written after the per-index keys they describe.
            SetKey(GateCountKey(def.Id), lay.Gates.Count.ToString());
            SetKey(PackCountKey(def.Id), lay.Packs.Count.ToString());
        }

        // Interior novo na MESMA posicao: demole pecas, portais e criaturas marcadas
        // do interior antigo e constroi o kit autoral de novo.
        internal static bool RebuildInterior(RaidDef def)
        {
            // Server only, and only for a founded raid; otherwise it returns false and Migrate
            // logs the failure.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null) return false;
            Vector3 anchor;
            if (!Founded(def.Id, out anchor)) return false;
            // Uses the same core position as FoundNow, derived from the stored portal position.
            Vector3 core = new Vector3(anchor.x, 2600f, anchor.z);
            List<ZDO> zdos = new List<ZDO>();
            // Wide sector search around the core zone; the loop below narrows the results.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(core), new SimulationDistance(14, 0, true), zdos, new List<ZDO>());
            int demolished = 0;
            foreach (ZDO z in zdos)
            {
                if (z == null) continue;
                Vector3 zp = z.GetPosition();
                // Keeps only ZDOs within 150 m of y 2600 and within 850 m horizontally of the
                // core. This leaves the ground portal and anything below untouched.
                if (Mathf.Abs(zp.y - 2600f) > 150f || Vector2.Distance(new Vector2(zp.x, zp.z), new Vector2(core.x, core.z)) > 850f) continue;
                // An object counts as part of the raid when it is flagged as a city piece or city
                // portal or carries any raid tag, even another raid's tag.
                bool ours = z.GetBool("mmo_city_piece", false)
                    || z.GetBool("mmo_city_portal", false)
                    || z.GetString(ZdoRaid, "").Length > 0;
                if (!ours) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                if (prefab != null && prefab.GetComponent<Player>() != null) continue; // jogadores ficam
                // The server takes the ZDO as its own, then destroys the loaded instance if there
                // is one, or else the bare ZDO.
                z.SetOwner(ZDOMan.GetSessionID());
                ZNetView v = ZNetScene.instance.FindInstance(z);
                if (v != null) ZNetScene.instance.Destroy(v.gameObject);
                else ZDOMan.instance.DestroyZDO(z);
                demolished++;
            }
            // Gate id lists, the mob list, chest list, dropped loot and boss ids all point at
            // objects just demolished, so they are cleared before the rebuild.
            for (int i = 0; i < 32; i++) DelKey(GateIdsKey(def.Id, i));
            DelKey(MobsKey(def.Id));
            DelKey(ChestsKey(def.Id));
            RaidLoot.ClearDropped(def.Id);
            for (int i = 0; i < def.Bosses.Length; i++) DelKey(BossZdoKey(def.Id, i));
            // Peers are told about the batch of destructions before the new pieces go up.
            FlushDestroyed();
            RaidBuilder.Layout lay = RaidBuilder.BuildInterior(def, core);
            StoreLayout(def, lay);
            // Deleting the bucket makes the next ServerTick with a player near repopulate, unless
            // Migrate already populated the raid.
            DelKey(BucketKey(def.Id)); // exige repovoar
            Plugin.Log.LogInfo(string.Format("[Raid] {0}: interior RECONSTRUIDO em {1} ({2} objeto(s) antigo(s) demolidos, {3} pecas novas).", def.Name, core, demolished, lay.Pieces));
            return true;
        }

        // Pecas do kit antigo construidas no chao junto ao portico.
        private static bool IsRaidPiece(string goName)
        {
            // Strips the "(Clone)" suffix that Unity adds to instantiated objects, then matches
            // the fixed stone, wooden-portal, torch and banner names. Only Refound uses it, for
            // ground pieces near the portal.
            string key = goName.Replace("(Clone)", "");
            return key == "stone_floor" || key == "stone_wall_4x2" || key == "stone_pillar" || key == "stone_arch"
                || key == "portal_wood" || key.StartsWith("piece_groundtorch", StringComparison.Ordinal)
                || key.StartsWith("piece_banner", StringComparison.Ordinal);
        }

        // Desfaz a raid inteira (pecas, criaturas e GlobalKeys); o proximo tick funda de novo.
        // Retorna o numero de objetos removidos, ou -1 se a raid nao estava fundada.
        internal static int Refound(RaidDef def)
        {
            // Returns -1 and changes nothing when the raid is not founded or the scene is missing.
            Vector3 anchor;
            if (!Founded(def.Id, out anchor) || ZNetScene.instance == null) return -1;
            bool good;
            Bounds box;
            // The box is grown by 6 m even when reading it failed, but every test that uses it
            // also checks good first.
            good = Box(def.Id, out box); box.Expand(6f);
            int removed = 0;
            // First pass works on loaded network objects and destroys them through the scene.
            ZNetView[] all = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                ZNetView nv = all[i];
                if (nv == null || !nv.IsValid()) continue;
                Vector3 np = nv.transform.position;
                ZDO zdz = nv.GetZDO();
                // Ground objects (y up to 200) within 20 m of the portal that carry the city-piece
                // flag.
                bool byAnchorZero = np.y <= 200f && Vector3.Distance(np, anchor) <= 20f
                    && zdz.GetBool("mmo_city_piece", false);
                // Anything above y 200 inside the raid box, or within 200 m horizontally of the
                // portal; this matches the interior even without a stored box.
                bool byCity = np.y > 200f && ((good && box.Contains(np)) || Vector2.Distance(new Vector2(np.x, np.z), new Vector2(anchor.x, anchor.z)) <= 200f);
                // Older ground pieces matched by name inside an axis-aligned strip from 22 m
                // either side of the portal in x and from 8 m behind to 255 m ahead in z.
                bool legacyFoot = np.y <= 200f && zdz.GetBool("mmo_city_piece", false)
                    && IsRaidPiece((nv.gameObject).name)
                    && Mathf.Abs(np.x - anchor.x) <= 22f
                    && np.z - anchor.z >= -8f && np.z - anchor.z <= 255f;
                // Any object tagged with this raid id, wherever it is.
                bool byZdo = zdz.GetString(ZdoRaid, "") == def.Id;
                // An object goes if any one of the four tests matches, but players are always
                // kept.
                if (!(byAnchorZero || byCity || legacyFoot || byZdo)) continue;
                if (nv.GetComponent<Player>() != null) continue; // jogadores ficam
                // Ownership is claimed before the destroy call, as in the other destroy paths.
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(nv.gameObject);
                removed++;
            }
            // objetos do interior sem instancia carregada saem direto pelos ZDOs
            List<ZDO> zdos = new List<ZDO>();
            // Second pass, by ZDO, around the interior, for objects with no loaded instance. Ones
            // destroyed in the first pass can be matched again here, so removed may count some
            // objects twice.
            if (ZDOMan.instance != null)
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(new Vector3(anchor.x, 2600f, anchor.z)), new SimulationDistance(14, 0, true), zdos, new List<ZDO>());
            foreach (ZDO z in zdos)
            {
                if (z == null) continue;
                Vector3 zp = z.GetPosition();
                // Uses the same interior test as the first pass, plus the raid tag.
                bool cityZ = zp.y > 200f && ((good && box.Contains(zp)) || Vector2.Distance(new Vector2(zp.x, zp.z), new Vector2(anchor.x, anchor.z)) <= 200f);
                if (!cityZ && z.GetString(ZdoRaid, "") != def.Id) continue;
                GameObject zprefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                if (zprefab != null && zprefab.GetComponent<Player>() != null) continue; // jogadores ficam
                DestroyZdoAnywhere(z);
                removed++;
            }
            // One batched notification to peers for everything destroyed above.
            FlushDestroyed();
            // Deleting the position key makes Founded false, so the next ServerTick calls
            // TryFound. Every other key for this raid, including the 32 per-index slots, is
            // deleted too so the new founding starts empty.
            DelKey(PosKey(def.Id));
            DelKey(BoxKey(def.Id));
            DelKey(BucketKey(def.Id));
            DelKey(ProgKey(def.Id));
            DelKey(SizeKey(def.Id));
            DelKey(TamedKey(def.Id));
            DelKey(EntryKey(def.Id));
            DelKey(PackCountKey(def.Id)); DelKey(ChestsKey(def.Id)); DelKey(GateCountKey(def.Id)); DelKey(ScaledKey(def.Id));
            RaidLoot.ClearDropped(def.Id);
            for (int i = 0; i < 32; i++) { DelKey(BossPosKey(def.Id, i)); DelKey(PackPosKey(def.Id, i)); DelKey(PackRadKey(def.Id, i)); DelKey(BossZdoKey(def.Id, i)); DelKey(GateIdsKey(def.Id, i)); DelKey(GateAnchorKey(def.Id, i)); DelKey(GateKindKey(def.Id, i)); DelKey(GateOpenKey(def.Id, i)); }
            DelKey(BuildKey(def.Id));
            Plugin.Log.LogInfo(string.Format("[Raid] {0}: desfeita ({1} objetos); sera refundada no proximo tick com o interior autoral.", def.Name, removed));
            return removed;
        }


        // Servidor: spawna os packs + bosses planejados e guarda seus UIDs.
        internal static bool Populate(RaidDef def, Vector3 entrance)
        {
            // Only the server populates; a client call logs a warning and returns false.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                Plugin.Log.LogWarning("[Raid] Populate(" + def.Id + ") ignorado: so o servidor povoa.");
                return false;
            }
            Bounds box;
            // Needs a stored box and at least one pack slot. Otherwise it returns false, which
            // OnAdmin reports as an interior without data.
            if (!Box(def.Id, out box) || ReadInt(PackCountKey(def.Id), 0) == 0) return false;

            // Step one removes loaded non-player characters tagged with this raid or standing
            // inside the box, even untagged ones.
            int despawned = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer()) continue;
                ZNetView v = c.GetComponent<ZNetView>();
                if (v == null || !v.IsValid()) continue;
                if (v.GetZDO().GetString(ZdoRaid, "") == def.Id || box.Contains(c.transform.position))
                {
                    v.ClaimOwnership();
                    ZNetScene.instance.Destroy(c.gameObject);
                    despawned++;
                }
            }
            string rawMobs;
            // The tracked trash from the previous cycle is destroyed by id, including ZDOs with no
            // loaded instance.
            if (ZoneSystem.instance.GetGlobalKey(MobsKey(def.Id), out rawMobs))
            {
                DestroyIds(rawMobs);
                DelKey(MobsKey(def.Id));
            }
            // Boss ids from the previous cycle are destroyed too; their keys are deleted later,
            // right before each boss respawns.
            for (int bz = 0; bz < def.Bosses.Length; bz++)
            {
                string rawOld;
                if (ZoneSystem.instance.GetGlobalKey(BossZdoKey(def.Id, bz), out rawOld)) DestroyIds(rawOld);
            }
            // A last sweep by ZDO tag catches raid creatures that were never listed in a key.
            despawned += DestroyRaidCreatures(def, box);
            // Destructions are flushed before spawning so peers drop the old creatures before the
            // new ones arrive.
            FlushDestroyed();

            // Pack slots with no readable position are skipped, and pcount counts only the packs
            // actually processed.
            int packs = ReadInt(PackCountKey(def.Id), 0), spawned = 0, pcount = 0;
            List<ZDOID> spawnedZdos = new List<ZDOID>();
            HashSet<string> types = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < packs; i++)
            {
                Vector3 pos;
                if (!ReadVec(PackPosKey(def.Id, i), out pos)) continue;
                string[] spec = def.Packs[i % def.Packs.Length];
                // Pack size is the spec length plus two, kept between 6 and 8. For example 3 names
                // give 6 creatures, 5 give 7, and 6 or more give 8.
                int count = Mathf.Clamp(spec.Length + 2, 6, 8);
                // espalha conforme o raio guardado do pack
                float scatter = 4f;
                string rawR;
                float rad;
                // Scatter is 70% of the stored pack radius, clamped to 4 to 14 m. For example a 10
                // m radius gives 7 m and 30 m gives 14 m; a missing or zero radius keeps 4 m.
                if (ZoneSystem.instance.GetGlobalKey(PackRadKey(def.Id, i), out rawR) && float.TryParse(rawR, NumberStyles.Float, CultureInfo.InvariantCulture, out rad) && rad > 0f)
                    scatter = Mathf.Clamp(rad * 0.7f, 4f, 14f);
                for (int k = 0; k < count; k++)
                {
                    // Names repeat past the end of the spec. With 3 names and 6 creatures,
                    // creatures 3, 4 and 5 reuse names 0, 1 and 2.
                    string pf = k < spec.Length ? spec[k] : spec[k % spec.Length];
                    // Creatures are spaced evenly by angle (360° × k / count) around the pack
                    // centre, each at a random distance from 1.5 m to the scatter value; height is
                    // unchanged.
                    Vector3 ofs = Quaternion.Euler(0f, 360f * k / count, 0f) * Vector3.forward * UnityEngine.Random.Range(1.5f, scatter);
                    // Pack ids start at 1 and the boss index argument is 0, so SpawnMob takes the
                    // trash branch.
                    Character m = SpawnMob(def, pf, pos + ofs, i + 1, 0, null);
                    // Names of the prefabs that actually spawned are collected, without the clone
                    // suffix, for the summary log.
                    if (m != null) { spawned++; spawnedZdos.Add(m.GetZDOID()); types.Add(m.gameObject.name.Replace("(Clone)", "")); }
                }
                pcount++;
            }
            // The mob key was already deleted above, so when nothing spawns the raid is left with
            // no mob list.
            if (spawnedZdos.Count > 0) SetKey(MobsKey(def.Id), Serialize(spawnedZdos));

            string rawChests;
            // Chests tracked by TrackChest during the last cycle are destroyed and their list
            // cleared.
            if (ZoneSystem.instance.GetGlobalKey(ChestsKey(def.Id), out rawChests)) { DestroyIds(rawChests); DelKey(ChestsKey(def.Id)); }
            // portoes do ciclo anterior saem antes de construir os novos
            int gcount = ReadInt(GateCountKey(def.Id), 0), gspawned = 0;
            // Old gate barriers are removed twice over: by their stored ids, and by a
            // tag-and-distance search around each anchor. gspawned holds the number of pieces the
            // search removed.
            for (int g = 0; g < gcount; g++)
            {
                string rawG;
                if (ZoneSystem.instance.GetGlobalKey(GateIdsKey(def.Id, g), out rawG)) DestroyIds(rawG);
                Vector3 anc;
                if (ReadVec(GateAnchorKey(def.Id, g), out anc)) gspawned += DestroyGatePieces(def, anc, g);
            }
            // Flushed before rebuilding so peers drop the old barriers before the new ones appear.
            FlushDestroyed();
            for (int g = 0; g < gcount; g++)
            {
                Vector3 anc;
                if (!ReadVec(GateAnchorKey(def.Id, g), out anc)) continue;
                // Defaults used when the kind key is missing: kind 'b', yaw 0 and width 0.
                char spawnKind = 'b';
                float spawnYaw = 0f;
                float spawnWidth = 0f;
                string rawK;
                if (ZoneSystem.instance.GetGlobalKey(GateKindKey(def.Id, g), out rawK) && rawK.Length > 0)
                {
                    string[] p = rawK.Split(':');
                    spawnKind = p[0].Length > 0 ? p[0][0] : 'b';
                    // Fields that are missing or fail to parse leave the defaults in place; the
                    // ref field is not read here.
                    if (p.Length > 2) float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out spawnYaw);
                    if (p.Length > 3) float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out spawnWidth);
                }
                // The ids of the new barriers are stored so the next cycle can destroy them again.
                List<ZDOID> barriers = RaidBuilder.BuildGateAt(def, anc, g, spawnKind, spawnYaw, spawnWidth);
                SetKey(GateIdsKey(def.Id, g), Serialize(barriers));
                // Clearing the open flag makes WatchGates judge the gate again for the new cycle.
                DelKey(GateOpenKey(def.Id, g));
            }

            // Storing the current bucket switches ServerTick from populating to maintenance for
            // the rest of the cycle.
            SetKey(BucketKey(def.Id), Bucket.ToString());
            // The new cycle starts with no bosses defeated and no locked group size.
            SetKey(ProgKey(def.Id), "0");
            DelKey(SizeKey(def.Id));
            RaidLoot.ClearDropped(def.Id); // loot fresco do ciclo novo
            DelKey(ScaledKey(def.Id));
            // Every boss spawns now at its planned spot, each boss key deleted first. A boss that
            // fails to spawn leaves no key, and WatchBoss retries it when progress reaches it.
            for (int i = 0; i < def.Bosses.Length; i++) { DelKey(BossZdoKey(def.Id, i)); SpawnBoss(def, i); }
            // Only used for the log; the creatures already took their scaling from SpawnMob.
            RaidDef diffDef = DifficultyDef(def, out float tierExtra);
            Plugin.Log.LogInfo(string.Format("[Raid] {0}: dificuldade = curva do tier {1}", def.Name, diffDef != null ? diffDef.Tier : def.Tier)
                + string.Format(" x{0:0.##}", ModConfig.RaidDifficultyMultiplier.Value)
                + string.Format("{0}; trash x{1:0.00} da vida da criatura; +{2:0}% por jogador alem do primeiro.",
                    tierExtra > 1.001f ? string.Format(" x{0:0.00}", tierExtra) : "",
                    DifficultyScale(def),
                    ModConfig.RaidHpPerPlayer.Value * 100f));
            Plugin.Log.LogInfo(string.Format("[Raid] {0}: povoada para o ciclo {1} ({2} packs/{3} mobs, {4} bosses, {5} portoes ({6} pecas de portao velhas removidas); {7} limpos; criaturas: {8}; Bestiary em todos: {9}).",
                def.Name, Bucket, pcount, spawned, def.Bosses.Length, gcount, gspawned, despawned, string.Join(", ", types), VersionCheck.EveryoneHasBestiary()));
            return true;
        }

        /// <summary>
        /// Joins ids as "user:id" separated by ";". An empty list gives an empty string, which
        /// Parse reads back as no ids.
        /// </summary>
        private static string Serialize(List<ZDOID> ids)
        {
            List<string> parts = new List<string>();
            for (int i = 0; i < ids.Count; i++)
                parts.Add(ids[i].UserID + ":" + ids[i].ID);
            return string.Join(";", parts.ToArray());
        }

        // Criaturas marcadas com esta raid ainda nos ZDOs (sem instancia carregada).
        private static int DestroyRaidCreatures(RaidDef def, Bounds box)
        {
            // Size of the sector search: the larger horizontal half extent divided by 64, rounded
            // up, plus one, limited to 1–8. For example 100 m gives ceil(1.5625) + 1 = 3.
            if (ZDOMan.instance == null || ZNetScene.instance == null) return 0;
            List<ZDO> zdos = new List<ZDO>();
            int area = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(box.extents.x, box.extents.z) / 64f) + 1, 1, 8);
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(box.center), new SimulationDistance(area, 0, true), zdos, new List<ZDO>());
            int removed = 0;
            foreach (ZDO z in zdos)
            {
                // Only ZDOs tagged with this raid and backed by a Character prefab are removed, so
                // pieces and chests survive.
                if (z == null || z.GetString(ZdoRaid, "") != def.Id) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                if (prefab == null || prefab.GetComponent<Character>() == null) continue;
                z.SetOwner(ZDOMan.GetSessionID());
                ZNetView v = ZNetScene.instance.FindInstance(z);
                if (v != null) ZNetScene.instance.Destroy(v.gameObject);
                else ZDOMan.instance.DestroyZDO(z);
                removed++;
            }
            if (removed > 0)
                Plugin.Log.LogInfo(string.Format("[Raid] {0}: {1} criatura(s) antiga(s) da raid removida(s) pelos ZDOs.", def.Name, removed));
            return removed;
        }

        // ------------------------------------------------ admin

        internal static void RegisterAdmin()
        {
            // The handler is OnAdmin, which checks permissions itself.
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<string, int>(RpcAdmin, OnAdmin);
        }

        internal static void RequestAdmin(string op, int tier)
        {
            if (ZNet.instance == null) return;
            // On the server the request runs directly with sender 0, which OnAdmin accepts as the
            // host.
            if (ZNet.instance.IsServer()) { OnAdmin(0L, op, tier); return; }
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RpcAdmin, op, tier);
        }

        private static void OnAdmin(long sender, string op, int tier)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            string who = "host";
            // Sender 0 and the server's own peer id pass as the host. Any other sender must pass
            // ServerAdmin.IsAdmin, which also fills in the name used in the logs.
            if (sender != 0L && sender != ZRoutedRpc.instance.GetServerPeerID() && !ServerAdmin.IsAdmin(sender, out who))
            {
                Plugin.Log.LogWarning("[Raid] pedido '" + op + "' RECUSADO de " + who + " (nao esta em 18-Rede/ServerAdmins).");
                return;
            }
            RaidDef def = ByTier(tier);
            // An unknown tier is dropped without a log line.
            if (def == null) return;
            if (op == "reset")
            {
                Vector3 entrance;
                if (!Founded(def.Id, out entrance))
                {
                    Plugin.Log.LogWarning("[Raid] reset de " + def.Name + " pedido por " + who + ": raid nao fundada.");
                    return;
                }
                // "reset" repopulates the existing interior without rebuilding it.
                bool ok = Populate(def, entrance);
                Plugin.Log.LogInfo("[Raid] " + def.Name + ": reset pedido por " + who + " -> " + (ok ? "repovoada" : "falhou (interior sem dados)") + ".");
                return;
            }
            if (op == "refound")
            {
                // "refound" tears the raid down; the next ServerTick founds it again near players.
                int removed = Refound(def);
                Plugin.Log.LogInfo("[Raid] " + def.Name + ": refound pedido por " + who + " -> " + (removed >= 0 ? removed.ToString() + " objetos desfeitos" : "raid nao fundada") + ".");
                return;
            }
            if (op == "rebuild")
            {
                // "rebuild" rebuilds the interior in place and then repopulates it. Any other
                // operation name does nothing.
                bool ok = RebuildInterior(def);
                Vector3 entrance;
                if (ok && Founded(def.Id, out entrance)) Populate(def, entrance);
                Plugin.Log.LogInfo("[Raid] " + def.Name + ": rebuild pedido por " + who + " -> " + (ok ? "interior reconstruido e repovoado" : "falhou (raid nao fundada)") + ".");
            }
        }

        private static List<ZDOID> Parse(string raw)
        {
            List<ZDOID> ids = new List<ZDOID>();
            if (string.IsNullOrEmpty(raw)) return ids;
            // Parts that are not exactly "user:id" with numeric fields are skipped. For example
            // "1234:56;bad;7:8" gives two ids.
            foreach (string part in raw.Split(';'))
            {
                string[] p = part.Split(':');
                long user;
                uint id;
                if (p.Length == 2 && long.TryParse(p[0], out user) && uint.TryParse(p[1], out id))
                    ids.Add(new ZDOID(user, id));
            }
            return ids;
        }

        // avisa os peers das destruicoes feitas em lote
        private static void FlushDestroyed()
        {
            // Errors from sending destroy notices are logged as warnings and not passed on, so the
            // calling cleanup carries on.
            try
            {
                if (ZDOMan.instance != null) ZDOMan.instance.SendDestroyed();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Raid] flush de destruicao: " + e.Message);
            }
        }

        // Apaga a instancia local se existir, senao direto o ZDO.
        private static void DestroyZdoAnywhere(ZDO zdo)
        {
            // A null ZDO is ignored, so DestroyIds can pass in lookups for ids that no longer
            // exist.
            if (zdo == null) return;
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZNetView v = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            if (v != null) ZNetScene.instance.Destroy(v.gameObject);
            else ZDOMan.instance.DestroyZDO(zdo);
        }

        /// <summary>
        /// Parses a stored id list and destroys each ZDO that can still be found.
        /// </summary>
        private static void DestroyIds(string raw)
        {
            if (string.IsNullOrEmpty(raw) || ZDOMan.instance == null) return;
            List<ZDOID> ids = Parse(raw);
            foreach (ZDOID zid in ids)
                DestroyZdoAnywhere(ZDOMan.instance.GetZDO(zid));
        }

        // Pecas do portao gateIx desta raid a ate 20 m da ancora.
        private static int DestroyGatePieces(RaidDef def, Vector3 anchor, int gateIx)
        {
            // Looks through the gate anchor's zone and its immediate neighbours for pieces tagged
            // with this raid and this gate.
            if (ZDOMan.instance == null) return 0;

            List<ZDO> all = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(anchor), new SimulationDistance(1, 0, true), all, new List<ZDO>());
            int found = 0;

            for (int i = 0; i < all.Count; i++)
            {
                ZDO z = all[i];
                // The stored gate tag is the index plus one, so gate 0 matches tag 1.
                if (z == null || z.GetInt(ZdoRaidGate, 0) != gateIx + 1 || z.GetString(ZdoRaid, "") != def.Id) continue;
                // Pieces more than 20 m from the anchor are ignored even when their tags match.
                if (Vector3.Distance(z.GetPosition(), anchor) > 20f) continue;
                DestroyZdoAnywhere(z);
                found++;
            }
            return found;
        }

        // Primeiro alias existente do spec "A|B|C"; RDB_* so quando o mod Bestiary
        // esta ligado e presente em todos.
        private static UnityEngine.GameObject Pick(string spec)
        {
            // Names starting with RDB_ are used only when the mod-creature setting is on and
            // VersionCheck.EveryoneHasBestiary is true. For example "RDB_giant_rat|Skeleton"
            // resolves to Skeleton otherwise.
            bool useMod = ModConfig.RaidModCreatures.Value && VersionCheck.EveryoneHasBestiary();
            string[] aliases = (spec ?? "").Split('|');
            for (int a = 0; a < aliases.Length; a++)
            {
                string name = aliases[a].Trim();
                if (!useMod && name.StartsWith("RDB_", StringComparison.Ordinal)) continue;
                UnityEngine.GameObject prefab = ZNetScene.instance.GetPrefab(name);
                // Prefabs without a Character component are passed over, so the first alias that
                // resolves to a creature wins; null means none resolved.
                if (prefab != null && prefab.GetComponent<Character>() != null) return prefab;
            }
            return null;
        }

        // ------------------------------------------------ dificuldade

        internal static RaidDef DifficultyDef(RaidDef def, out float extra)
        {
            // Uses the configured tier offset, clamped to 0–4.
            return DifficultyDef(def, Mathf.Clamp(ModConfig.RaidDifficultyTierOffset.Value, 0, 4), out extra);
        }

        // Raid cuja curva vale para def subida de off tiers; acima do ultimo tier usa o
        // ultimo e extrapola pelo crescimento da vida do primeiro chefe (extra, 1 a 8).
        internal static RaidDef DifficultyDef(RaidDef def, int off, out float extra)
        {
            // Returns the raid whose curve applies at def's tier plus off. Offset 0, a null def or
            // a def without bosses give def itself with extra 1.
            extra = 1f;
            off = Mathf.Clamp(off, 0, 4);
            if (off == 0 || def == null || def.Bosses.Length == 0) return def;
            RaidDef direct = ByTier(def.Tier + off);
            // When that tier exists it is used directly. For example tier 6 with offset 2 gives
            // tier 8 and extra stays 1.
            if (direct != null && direct.Bosses.Length != 0) return direct;
            RaidDef top = def;
            // Past the top tier, the highest tier with bosses is used.
            for (int i = 0; i < Defs.Length; i++)
                if (Defs[i].Bosses.Length != 0 && Defs[i].Tier > top.Tier) top = Defs[i];
            RaidDef below = ByTier(top.Tier - off);
            if (below != null && below.Bosses.Length != 0 && below.Bosses[0].BaseHp > 0f && top.Bosses[0].BaseHp > 0f)
            {
                float ratio = top.Bosses[0].BaseHp / below.Bosses[0].BaseHp;
                float steps = def.Tier + off - top.Tier;
                // extra extrapolates from the first-boss growth across off tiers. For tier 8 with
                // offset 2: ratio 13000/7000 ≈ 1.86 over 2 steps gives ≈1.86. For tier 7 with
                // offset 3: ratio 13000/4500 ≈ 2.89 and 2 steps give 2.89^(2/3) ≈ 2.03, clamped to
                // 1–8.
                extra = Mathf.Clamp(Mathf.Pow(ratio, steps / off), 1f, 8f);
            }
            return top;
        }

        // Vida base do chefe ix: curva propria ou a do tier de dificuldade, mapeada pela posicao;
        // o ultimo chefe sempre pega o ultimo da curva.
        internal static float BossBaseHp(RaidDef def, int ix, out string origem)
        {
            // The index is clamped so it never runs past this raid's own boss list.
            float own = def.Bosses[Mathf.Clamp(ix, 0, def.Bosses.Length - 1)].BaseHp;
            // The global multiplier has a floor of 0.1.
            float rm = Mathf.Max(0.1f, ModConfig.RaidDifficultyMultiplier.Value);
            RaidDef stage = DifficultyDef(def, out float tierX);
            // When the stage is the raid itself, its own value is used. At the top tier with an
            // offset, tierX can still be above 1.
            if (stage == null || stage == def || stage.Bosses.Length == 0)
            {
                origem = "curva propria";
                return own * tierX * rm;
            }
            int mine = def.Bosses.Length;
            int theirs = stage.Bosses.Length;
            int target;
            // The last boss always maps to the stage's last boss. With more than two bosses on
            // both sides, the others spread over the stage's non-final bosses. For example tier 2
            // boss 3 against tier 3 maps to round(3 × 4 / 5) = 2, giving 2300 × the multiplier.
            if (ix >= mine - 1)
                target = theirs - 1;
            else if (mine <= 2 || theirs <= 2)
                target = Mathf.Clamp(ix, 0, theirs - 1);
            else
                target = Mathf.Clamp(Mathf.RoundToInt(ix * (theirs - 2f) / (mine - 2f)), 0, theirs - 2);
            origem = string.Format("curva do tier {0}", stage.Tier)
                + (tierX > 1.001f ? string.Format(" x{0:0.00}", tierX) : "")
                + string.Format(" x{0:0.##}, era {1:0}", rm, own);
            return stage.Bosses[target].BaseHp * tierX * rm;
        }

        /// <summary>
        /// Filled only by AverageTrashHp, so the first average computed for a raid in the session
        /// is reused afterwards.
        /// </summary>
        private static readonly Dictionary<string, float> _trashHp = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Last position seen for a living boss, keyed by raid id and boss index. WatchBoss uses it
        /// as the loot point after the boss dies.
        /// </summary>
        private static readonly Dictionary<ValueTuple<string, int>, Vector3> _bossLastPos
            = new Dictionary<ValueTuple<string, int>, Vector3>(); // ultima posicao vista do chefe vivo

        // Vida media dos prefabs dos packs (cache por raid).
        private static float AverageTrashHp(RaidDef def)
        {
            // Averages the prefab base health over every pack entry, duplicates included, so
            // repeated names weigh more. Entries that do not resolve or have zero health are
            // skipped, and 0 is returned when none remain.
            float cached;
            if (_trashHp.TryGetValue(def.Id, out cached)) return cached;
            float sum = 0f;
            int n = 0;
            for (int i = 0; i < def.Packs.Length; i++)
                for (int j = 0; j < def.Packs[i].Length; j++)
                {
                    UnityEngine.GameObject prefab = Pick(def.Packs[i][j]);
                    Character ch = prefab != null ? prefab.GetComponent<Character>() : null;
                    if (ch == null || ch.m_health <= 0f) continue;
                    sum += ch.m_health;
                    n++;
                }
            float score = n > 0 ? sum / n : 0f;
            _trashHp[def.Id] = score;
            return score;
        }

        // Escala da vida do trash: razao entre a vida media do trash da raid de dificuldade e a desta.
        internal static float DifficultyScale(RaidDef def)
        {
            // The trash offset is the tier offset minus the trash tier-down setting. A negative
            // result is clamped to 0 inside DifficultyDef, which leaves only tierX × the
            // multiplier.
            int off = Mathf.Clamp(ModConfig.RaidDifficultyTierOffset.Value, 0, 4) - Mathf.Max(0, ModConfig.RaidTrashTierDown.Value);
            float rm = Mathf.Max(0.1f, ModConfig.RaidDifficultyMultiplier.Value);
            RaidDef stage = DifficultyDef(def, off, out float tierX);
            if (stage == null || stage == def) return tierX * rm;
            float here = AverageTrashHp(def), there = AverageTrashHp(stage);
            // When either average is 1 or less the ratio is skipped, which avoids dividing by an
            // empty average.
            if (here <= 1f || there <= 1f) return tierX * rm;
            // Ratio of stage trash health to this raid's, times tierX, clamped to 1–6 before the
            // multiplier. For example an average of 200 against 100 gives 2 × the multiplier.
            return Mathf.Clamp(there / here * tierX, 1f, 6f) * rm;
        }

        internal static float TrashDamageScale()
        {
            // A tier-up of 0 or less disables the damage scale.
            int delta = Mathf.Max(0, ModConfig.RaidTrashDamageTierUp.Value);
            if (delta == 0) return 1f;
            // Compounds per tier with a floor of 1 per step. For example 1.3 per tier with 2 tiers
            // gives 1.69.
            return Mathf.Pow(Mathf.Max(1f, ModConfig.RaidTrashDamagePerTier.Value), delta);
        }

        internal static float PlayerFactor(int players)
        {
            // One player gives 1. For example 0.5 per player with 4 players gives 1 + 0.5 × 3 =
            // 2.5.
            return 1f + Mathf.Max(0f, ModConfig.RaidHpPerPlayer.Value) * Mathf.Max(0, players - 1);
        }

        // ------------------------------------------------ criaturas

        private static Character SpawnMob(RaidDef def, string prefabName, Vector3 pos, int packId, int bossIx1, RaidBossDef boss)
        {
            // A spec where no alias resolves is logged and skipped, so a pack ends up smaller
            // instead of failing.
            UnityEngine.GameObject prefab = Pick(prefabName);
            if (prefab == null) { Plugin.Log.LogWarning("[Raid] nenhuma criatura de '" + prefabName + "' existe neste jogo."); return null; }
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            ZNetView nview = go.GetComponent<ZNetView>();
            Character ch = go.GetComponent<Character>();
            // An instance without a valid network view or a Character is destroyed again at once,
            // and null is returned.
            if (nview == null || !nview.IsValid() || ch == null) { UnityEngine.Object.Destroy(go); return null; }
            // Marked persistent and tagged with the raid id before anything else, so every cleanup
            // path can find it later.
            ZDO zdo = nview.GetZDO(); zdo.Persistent = true;
            zdo.Set(ZdoRaid, def.Id);
            if (go.GetComponent<SpawnFreeze>() == null) go.AddComponent<SpawnFreeze>();
            // Trash health uses the locked group size, clamped between 2 and the configured
            // maximum (never below 2). With no lock yet, 2 is assumed.
            int group = Mathf.Clamp(LockedSize(def.Id), 2, Mathf.Max(2, ModConfig.RaidMaxGroup.Value));
            // agro amplo e sem fuga
            BaseAI ai = go.GetComponent<BaseAI>();
            // View, hearing and alert ranges are only ever raised to these minimums, never
            // lowered.
            if (ai != null)
            {
                ai.m_viewRange = Mathf.Max(ai.m_viewRange, 35f);
                ai.m_hearRange = Mathf.Max(ai.m_hearRange, 35f);
            }
            MonsterAI mai = go.GetComponent<MonsterAI>();
            if (mai != null)
            {
                mai.m_alertRange = Mathf.Max(mai.m_alertRange, 25f);
                mai.m_fleeIfLowHealth = 0f;
                mai.m_attackPlayerObjects = false;
            }
            // The boss branch needs both a positive 1-based index and a definition; anything else
            // spawns as trash.
            if (bossIx1 > 0 && boss != null)
            {
                zdo.Set(ZdoRaidBoss, bossIx1);
                zdo.Set(ZdoRaidName, boss.Name);
                ch.m_name = boss.Name;
                ch.m_boss = true;
                // Bosses are set to level 3 and then given BossBaseHp as both maximum and current
                // health.
                ch.SetLevel(3);
                string origem;
                float hp = BossBaseHp(def, bossIx1 - 1, out origem);
                ch.SetMaxHealth(hp);
                ch.SetHealth(hp);
                Plugin.Log.LogInfo(string.Format("[Raid] {0}: chefe {1} '{2}' vida base {3:0} ({4}); +{5:0}% por jogador alem do primeiro, aplicado por proximidade.",
                    def.Name, bossIx1, boss.Name, hp, origem, ModConfig.RaidHpPerPlayer.Value * 100f));
            }
            else
            {
                zdo.Set(ZdoRaidPack, packId);
                // Maximum health is read after SetLevel(2), so whatever the level sets is
                // multiplied. For example a base of 60 × 1.5 × scale 1.2 × PlayerFactor(2) at 0.5
                // per player gives 162.
                ch.SetLevel(2);
                float hp = ch.GetMaxHealth() * 1.5f * DifficultyScale(def) * PlayerFactor(group);
                ch.SetMaxHealth(hp);
                ch.SetHealth(hp);
                // The patrol point is set at the spawn spot so each trash creature stays around
                // its pack.
                if (mai != null) mai.SetPatrolPoint();
            }
            return ch;
        }

        /// <summary>
        /// Needs a stored boss position; otherwise nothing spawns and no key is written. On success
        /// the boss ZDO id is saved so WatchBoss can follow it.
        /// </summary>
        private static void SpawnBoss(RaidDef def, int ix)
        {
            if (ix < 0 || ix >= def.Bosses.Length) return;
            Vector3 pos;
            if (!ReadVec(BossPosKey(def.Id, ix), out pos)) return;
            RaidBossDef boss = def.Bosses[ix];
            Character ch = SpawnMob(def, boss.Prefab, pos, 0, ix + 1, boss);
            if (ch == null) return;
            ZDOID zid = ch.GetZDOID();
            SetKey(BossZdoKey(def.Id, ix), zid.UserID + ":" + zid.ID);
            Plugin.Log.LogInfo(string.Format("[Raid] {0}: boss {1}/{2} '{3}' pronto em {4}.",
                def.Name, ix + 1, def.Bosses.Length, boss.Name, pos));
        }

        // Servidor: avanca bosses mortos (Progress) e re-spawna o atual se nunca nasceu.
        private static void WatchBoss(RaidDef def, List<Vector3> positions)
        {
            // Only the boss at the current progress index is checked, so a boss killed out of
            // order is counted when progress reaches it. At most one kill is counted per run.
            int prog = Progress(def.Id);
            if (prog >= def.Bosses.Length) return; // final derrotado: resta esperar o reset
            string raw;
            // With no stored id the current boss is spawned again, which covers a boss that failed
            // to spawn during Populate.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(BossZdoKey(def.Id, prog), out raw))
            {
                SpawnBoss(def, prog);
                return;
            }
            string[] p = raw.Split(':');
            long user;
            uint id;
            // A malformed id value leaves progress unchanged.
            if (p.Length != 2 || !long.TryParse(p[0], out user) || !uint.TryParse(p[1], out id)) return;
            ZDO z = ZDOMan.instance.GetZDO(new ZDOID(user, id));
            // While the ZDO exists the boss counts as alive and its position is recorded.
            if (z != null)
            {
                _bossLastPos[new ValueTuple<string, int>(def.Id, prog)] = z.GetPosition();
                return;
            }
            RaidBossDef deadBoss = def.Bosses[prog];
            // A missing ZDO counts as a kill. Progress advances first and the boss key is deleted,
            // so the kill is not counted twice.
            SetKey(ProgKey(def.Id), (prog + 1).ToString());
            DelKey(BossZdoKey(def.Id, prog));
            // Loot drops at the last seen position, or at the planned spawn point when the boss
            // was never seen alive. It goes to players inside the raid box at this moment.
            Vector3 spawnAt; if (!_bossLastPos.TryGetValue(new ValueTuple<string, int>(def.Id, prog), out spawnAt)) ReadVec(BossPosKey(def.Id, prog), out spawnAt);
            _bossLastPos.Remove(new ValueTuple<string, int>(def.Id, prog));
            RaidLoot.OnBossKilled(def, deadBoss, prog, spawnAt, PresentPlayers(def));
            Plugin.Log.LogInfo(string.Format("[Raid] {0}: boss '{1}' derrotado ({2}/{3}).",
                def.Name, deadBoss.Name, prog + 1, def.Bosses.Length));
            // For example with 3 reset days and Bucket 2, the log names day 9 as the next reset.
            if (prog + 1 >= def.Bosses.Length)
                Plugin.Log.LogInfo(string.Format("[Raid] {0}: FINAL derrotado. Reset no proximo ciclo (dia {1}).",
                    def.Name, (Bucket + 1) * Mathf.Max(1, ModConfig.RaidResetDays.Value)));
        }

        // ------------------------------------------------ portoes

        public static bool GateUnlocked(string id, int gateIx)
        {
            // Returns true for every raid and gate index; the arguments are not read.
            return true;
        }

        // Marca os portoes abertos: os que nao sao 'b' na hora, os 'b' quando o boss da ala morre.
        private static void WatchGates(RaidDef def, List<Vector3> positions)
        {
            // Gates already marked open, or without a kind entry, are skipped.
            int n = ReadInt(GateCountKey(def.Id), 0);
            for (int i = 0; i < n; i++)
            {
                string rawK;
                if (ZoneSystem.instance.GetGlobalKey(GateOpenKey(def.Id, i))
                    || !ZoneSystem.instance.GetGlobalKey(GateKindKey(def.Id, i), out rawK)) continue;
                string[] p = rawK.Split(':');
                char kind = p[0].Length > 0 ? p[0][0] : 'b';
                int wing;
                // A missing or non-numeric ref counts as 0.
                int bossRef = p.Length > 1 && int.TryParse(p[1], out wing) ? wing : 0;
                // Non-'b' gates open as soon as they are seen. 'b' gates open once Progress passes
                // their ref, so ref 1 opens when two bosses are down.
                if (kind != 'b')
                    SetKey(GateOpenKey(def.Id, i), "1");
                else if (Progress(def.Id) > bossRef)
                {
                    SetKey(GateOpenKey(def.Id, i), "1");
                    Plugin.Log.LogInfo(string.Format("[Raid] {0}: portao {1}/{2} destravado (boss da ala morto).", def.Name, i + 1, n));
                }
            }
        }

        // Jogadores dentro da caixa da raid (o host entra pelo proprio peer id).
        private static List<long> PresentPlayers(RaidDef def)
        {
            // The box is grown by 10 m in total per axis. A local host player inside is listed
            // under the server peer id, then each ready peer inside by its id.
            List<long> list = new List<long>();
            Bounds box;
            if (!Box(def.Id, out box)) return list;
            box.Expand(10f);
            if (Player.m_localPlayer != null && box.Contains(Player.m_localPlayer.transform.position))
                list.Add(ZRoutedRpc.instance != null ? ZRoutedRpc.instance.GetServerPeerID() : 0L);
            if (ZNet.instance != null)
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                    if (peer != null && peer.IsReady() && box.Contains(peer.m_refPos))
                        list.Add(peer.m_uid);
            return list;
        }

        // ------------------------------------------------ cliente

        private static int GroupCount()
        {
            // A player without a group counts as a group of one.
            int n = Group.Members.Count;
            if (n <= 0) return 1;
            return n;
        }

        // Portal do portico leva ao interior; portal do interior devolve ao portico.
        // Retorna false quando a raid tratou o portal.
        internal static bool HandlePortal(TeleportWorld tp, Player player)
        {
            // Only the local player's own use is handled; every other case returns true.
            if (!Enabled || tp == null || player == null || player != Player.m_localPlayer) return true;
            Vector3 at = tp.transform.position;
            for (int i = 0; i < Defs.Length; i++)
            {
                RaidDef def = Defs[i];
                Vector3 gate;
                if (!Founded(def.Id, out gate)) continue;
                // The outer portal is below y 200 and within 30 m horizontally of the raid's
                // portal position. The inner one is above y 200 and within 40 m of the stored
                // entry.
                bool outside = at.y <= 200f && Vector2.Distance(new Vector2(at.x, at.z), new Vector2(gate.x, gate.z)) <= 30f;
                Vector3 entry;
                bool inside = at.y > 200f && Entry(def.Id, out entry) && Vector3.Distance(at, entry) <= 40f;
                // The first founded raid whose portal matches handles the travel.
                if (!outside && !inside) continue;
                if (!player.IsTeleportable(false))
                {
                    // Refused when the player cannot teleport, for example when carrying items
                    // that block teleporting; false still marks the portal as handled.
                    player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                    return false;
                }
                if (outside)
                {
                    // Entering checks the group rules and may lock the group size. Returning to
                    // the surface has no checks.
                    if (!GateChecks(def, player)) return false;
                    Vector3 dest;
                    if (!Entry(def.Id, out dest))
                    {
                        player.Message(MessageHud.MessageType.Center, "Interior ainda nao construido; aguarde.");
                        return false;
                    }
                    // Arrives 0.6 m above the entry facing +z.
                    player.TeleportTo(dest + Vector3.up * 0.6f, Quaternion.LookRotation(Vector3.forward), true);
                }
                else
                {
                    // Returns 4.5 m along -z from the surface portal and 0.6 m up, facing -z.
                    player.TeleportTo(gate + new Vector3(0f, 0.6f, -4.5f), Quaternion.LookRotation(Vector3.back), true);
                }
                return false;
            }
            return true;
        }

        // Tamanho do grupo e trava da dificuldade no primeiro grupo do ciclo.
        private static bool GateChecks(RaidDef def, Player player)
        {
            // The debug-solo setting skips the group size checks and never locks a size.
            if (ModConfig.RaidDebugSolo.Value) return true;
            int size = GroupCount();
            int min = Mathf.Max(1, ModConfig.RaidMinGroup.Value);
            // The minimum is at least 1 and the maximum is at least the minimum. For example a
            // minimum of 2 and a maximum of 5 refuse a solo player and a group of 6.
            int max = Mathf.Max(min, ModConfig.RaidMaxGroup.Value);
            if (size < min)
            {
                player.Message(MessageHud.MessageType.Center, string.Format("Raid: entre em um grupo ({0} a {1} jogadores).", min, max));
                return false;
            }
            if (size > max)
            {
                player.Message(MessageHud.MessageType.Center, string.Format("Raid: grupo grande demais (maximo {0}).", max));
                return false;
            }
            // Only the first group to pass in a cycle locks the size; Populate clears it at the
            // next cycle.
            if (LockedSize(def.Id) == 0)
            {
                SetKey(SizeKey(def.Id), size.ToString());
                player.Message(MessageHud.MessageType.Center, string.Format("{0}: dificuldade travada para {1} jogadores neste ciclo.", def.Name, size));
            }
            return true;
        }

        // Pins das raids fundadas no mapa e ambiente forcado dentro da raid.
        internal static void ClientTick(float dt)
        {
            // Runs every 5 s for a client that has a map and a local player.
            if (Minimap.instance == null || Player.m_localPlayer == null) return;
            _ct += dt;
            if (_ct < 5f) return;
            _ct = 0f;
            for (int i = 0; i < Defs.Length; i++)
            {
                RaidDef def = Defs[i];
                Vector3 pos;
                // A raid that is disabled, has its tier off or is not founded loses its pin.
                if (!Enabled || !TierOn(def.Tier) || !Founded(def.Id, out pos))
                {
                    Minimap.PinData old;
                    if (_pins.TryGetValue(def.Id, out old))
                    {
                        // Exceptions from removing the pin are ignored so the loop carries on.
                        try { Minimap.instance.RemovePin(old); } catch { }
                        _pins.Remove(def.Id);
                    }
                    continue;
                }
                Minimap.PinData pin;
                // If AddPin throws, no entry is stored, so the next tick tries again.
                if (!_pins.TryGetValue(def.Id, out pin) || pin == null)
                {
                    try { _pins[def.Id] = Minimap.instance.AddPin(pos, Minimap.PinType.Boss, "RAID: " + def.Name, false, false, 0L, default(Splatform.PlatformUserID)); } catch { }
                }
            }
            Vector3 me = Player.m_localPlayer.transform.position;
            RaidDef inside;
            bool inRaid = InsideRaid(me, out inside);
            // Outside the real raids, the demo box from HollowKit also counts as being inside,
            // using its definition.
            if (!inRaid && HollowKit.DemoDef != null && HollowKit.DemoBox.Contains(me))
            {
                inRaid = true;
                inside = HollowKit.DemoDef;
            }
            if (inRaid)
            {
                // A raid without its own environment falls back to the configured raid
                // environment; if that is empty too, nothing is forced.
                string env = string.IsNullOrEmpty(inside.Env) ? ModConfig.RaidEnvironment.Value : inside.Env;
                if (!string.IsNullOrEmpty(env))
                {
                    if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment(env);
                    EnvForced = true;
                }
            }
            else if (EnvForced)
            {
                // An empty name lifts the forced environment, once, on the first tick outside.
                if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("");
                EnvForced = false;
            }
        }

        /// <summary>
        /// Forgets the tracked pins without calling RemovePin, so the next ClientTick adds fresh
        /// pins for every founded raid.
        /// </summary>
        internal static void ClearPins()
        {
            _pins.Clear();
        }
    }
}
