using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Cities;
using ValheimMMO.Config;
using ValheimMMO.Network;
using ValheimMMO.Progression;

namespace ValheimMMO.Factions
{
    // The faction war arenas. Each faction founds a field camp per tier: warchest + hearth, guarded by its camp bots.
    // The other side raids it: kill the defenders, then loot the chest. Founding is automatic (server, every 15 s):
    // tier 1 sits near the start temple, higher tiers near their tier's altar, faction 2 on the opposite bearing of
    // faction 1. A camp whose site turns out wet is relocated. A raided camp refills its guard once per raid. The chest
    // is stamped mmo_camp_chest = faction number and mmo_camp_tier = tier so the raid interaction sees it.
    internal static class FactionCamps
    {
        public const string ZdoCampChest = "mmo_camp_chest";
        public const string ZdoCampTier = "mmo_camp_tier";
        public const int MaxTier = 8;

        private static float _t, _patrolT;
        private static Vector3? _temple;

        public const int MaxBotsPerCamp = 12;
        private static float _pinT;

        private static string Key(int f, int t) { return "mmo_camp_" + f + "_" + t; }
        private static string LegacyKey(int f) { return "mmo_camp_" + f; } // single-tier era key
        private static string TargetKey(int f, int t) { return "mmo_camptarget_" + f + "_" + t; }
        private static string RazedKey(int f, int t) { return "mmo_camp_razed_" + f + "_" + t; }
        private static string RaidsKey(int f, int t) { return "mmo_camp_raids_" + f + "_" + t; }
        // Raid count whose refill was already done: one refill per raid.
        private static string PopKey(int f, int t) { return "mmo_camp_pop_" + f + "_" + t; }
        private static int PopCycle(int f, int t)
        {
            // With no marker the cycle is -1, which is below any raid count (0 or more), so Keep
            // refills on its next check.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(PopKey(f, t), out var v)) return -1;
            return int.TryParse(v, out var n) ? n : -1;
        }

        // Posts fresh defenders spread around the camp. Returns how many were spawned.
        private static int PovoaGuarnicao(int f, int t, Vector3 center, int quantos, int jaVivos)
        {
            if (quantos <= 0) return 0;
            // n is at least 1 so the modulo and the division are defined even when a tier's quota
            // is 0.
            int n = Mathf.Max(1, WantFor(t));
            int postados = 0;
            for (int i = 0; i < quantos; i++)
            {
                // The slot index continues from jaVivos, so refills fill the angular gaps after
                // the survivors instead of stacking on slot 0. For example, with n = 5 and 2
                // alive, the new bots take 144, 216 and 288 degrees, each jittered by up to 15
                // degrees.
                float ang = (360f * ((jaVivos + i) % n) / n) + UnityEngine.Random.Range(-15f, 15f);
                Vector3 p = center + Quaternion.Euler(0f, ang, 0f) * Vector3.forward * UnityEngine.Random.Range(4f, 9f);
                if (FactionBots.Spawn(f, p, center, t) != null) postados++;
            }
            return postados;
        }

        private static void SetPopCycle(int f, int t, int cycle)
        {
            // Global keys carry their value after a space: "name value". The same form is used for
            // every key this class sets.
            ZoneSystem.instance?.SetGlobalKey(PopKey(f, t) + " " + cycle);
        }

        // Clears every camp's refill marker so each refills on its next check. Returns how many were cleared.
        internal static int LiberarReposicao()
        {
            if (ZoneSystem.instance == null) return 0;
            int soltos = 0;
            // The loop runs over all 8 tiers whatever Tiers is set to, so markers from tiers now
            // switched off are cleared too.
            for (int t = 1; t <= 8; t++)
                for (int f = 1; f <= 2; f++)
                    if (ZoneSystem.instance.GetGlobalKey(PopKey(f, t), out _)) { ZoneSystem.instance.RemoveGlobalKey(PopKey(f, t)); soltos++; }
            return soltos;
        }

        // All tiers (config) or only tier 1.
        public static int Tiers => ModConfig.CampsAllTiers.Value ? 8 : 1;

        private static string Fmt(Vector3 v)
        {
            return v.x.ToString("0.0", CultureInfo.InvariantCulture) + "," + v.y.ToString("0.0", CultureInfo.InvariantCulture) + "," + v.z.ToString("0.0", CultureInfo.InvariantCulture);
        }

        private static bool ReadVec(string key, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(key, out var v)) return false;
            var pa = v.Split(',');
            if (pa.Length != 3) return false;
            try
            {
                pos = new Vector3(float.Parse(pa[0], CultureInfo.InvariantCulture), float.Parse(pa[1], CultureInfo.InvariantCulture), float.Parse(pa[2], CultureInfo.InvariantCulture));
                return true;
            }
            catch { return false; }
        }

        public static bool Founded(int f, int t, out Vector3 pos)
        {
            if (ReadVec(Key(f, t), out pos)) return true;
            return t == 1 && ReadVec(LegacyKey(f), out pos); // pre-tier camps live on as the tier 1 camp
        }

        public static bool Planned(int f, int t, out Vector3 pos) { return ReadVec(TargetKey(f, t), out pos); }

        public static bool Founded(int f, out Vector3 pos) { return Founded(f, 1, out pos); } // legacy call sites: the tier 1 camp

        // The nearest camp of faction f to a given point.
        public static bool NearestFounded(int f, Vector3 from, bool skipRazed, out Vector3 pos, out int tier)
        {
            pos = Vector3.zero; tier = 0;
            float best = float.MaxValue;
            for (int t = 1; t <= Tiers; t++)
            {
                if (!Founded(f, t, out var p)) continue;
                if (skipRazed && IsRazed(f, t)) continue;
                float d = Vector3.Distance(from, p);
                if (d < best) { best = d; pos = p; tier = t; }
            }
            return tier > 0;
        }

        public static int Raids(int f, int t)
        {
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(RaidsKey(f, t), out var v)) return 0;
            return int.TryParse(v, out var n) ? n : 0;
        }

        public static double RazedLeft(int f, int t)
        {
            if (ZoneSystem.instance == null || ZNet.instance == null) return 0;
            if (!ZoneSystem.instance.GetGlobalKey(RazedKey(f, t), out var v)) return 0;
            if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var until)) return 0;
            var left = until - ZNet.instance.GetTimeSeconds();
            return left > 0 ? left : 0;
        }

        public static bool IsRazed(int f, int t) { return RazedLeft(f, t) > 0; }

        public static void SetRazed(int f, int t, double seconds)
        {
            if (ZoneSystem.instance == null || ZNet.instance == null) return;
            if (seconds <= 0) { ZoneSystem.instance.RemoveGlobalKey(RazedKey(f, t)); return; }
            double until = ZNet.instance.GetTimeSeconds() + seconds;
            ZoneSystem.instance.SetGlobalKey(RazedKey(f, t) + " " + until.ToString("0", CultureInfo.InvariantCulture));
        }

        // Camp bearing for a tier, seeded per world + salt so every tier gets its own compass point.
        private static float SeedAngle(int salt)
        {
            // The world UID is XORed with the salt and then truncated to int for System.Random, so
            // a given world and tier always produce the same bearing across restarts; with no ZNet
            // the seed is the salt alone.
            long s2 = unchecked((ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L) ^ salt);
            return (float)(new System.Random((int)s2).NextDouble() * 360.0);
        }

        private static readonly Dictionary<(int, int), Vector3> _target = new Dictionary<(int, int), Vector3>();
        private static readonly HashSet<int> _noAnchor = new HashSet<int>();
        private static readonly Dictionary<(int, int), Minimap.PinData> _pins = new Dictionary<(int, int), Minimap.PinData>();

        public static Vector3? TargetFor(int f, int t)
        {
            // A cached target is returned before the ZoneSystem check, so it stays stable for the
            // process lifetime until Relocate removes it.
            if (_target.TryGetValue((f, t), out var cached)) return cached;
            if (ZoneSystem.instance == null) return null;
            Vector3 anchor;
            if (t == 1)
            {
                // Camp 1 sits near the start temple.
                if (!_temple.HasValue)
                {
                    if (!ZoneSystem.instance.FindClosestLocation("StartTemple", Vector3.zero, out var li)) return null;
                    _temple = li.m_position;
                }
                anchor = _temple.Value;
            }
            else
            {
                // Tier N anchors at its tier's altar.
                if (_noAnchor.Contains(t)) return null; // this world has no such altar: no camp, reported once
                var cap = ValheimMMO.Cities.CitySystem.AnchorPositionFor(t, Vector3.zero, out var capMissing);
                if (cap == null)
                {
                    if (capMissing != null && _noAnchor.Add(t))
                        Plugin.Log.LogWarning("[Faccoes] acampamentos do tier " + t + ": altar '" + capMissing + "' nao existe neste mundo; sem acampamento nesse tier.");
                    return null;
                }
                anchor = cap.Value;
            }

            // At least 150 m from the anchor; faction 2 takes the opposite bearing. The site must be dry land above 33 m
            // (not ocean) with a dry 14 m rim; the tier's biome is preferred, then any dry land, else the default point.
            float dist = Mathf.Max(150f, ValheimMMO.Config.ModConfig.CampDistance.Value);
            // Each tier gets its own salt (8012 + t * 7919), so tiers land on different bearings;
            // faction 2 adds 180 degrees to sit opposite faction 1 around the same anchor.
            float campAngle = SeedAngle(8012 + t * 7919) + (f == 1 ? 0f : 180f);
            Vector3 fallback = anchor + (Quaternion.Euler(0f, campAngle, 0f) * Vector3.forward) * dist;
            var wgen = WorldGenerator.instance;
            if (wgen != null)
            {
                const int minTier = 33;
                Vector3? dry = null, ok = null;
                // The search sweeps 18 bearings 20 degrees apart, covering the full circle from
                // the seeded bearing, and tries three radii at each: dist, 0.75 * dist and 1.3 *
                // dist. With dist 150 that is 150, 112.5 and 195 m. The loops stop at the first
                // site in the tier's biome.
                for (int ring = 0; ring < 18 && ok == null; ring++)
                    for (int r = 0; r < 3 && ok == null; r++)
                    {
                        float radius = dist * (r == 0 ? 1f : r == 1 ? 0.75f : 1.3f);
                        var cand = anchor + (Quaternion.Euler(0f, campAngle + ring * 20f, 0f) * Vector3.forward) * radius;
                        float h = wgen.GetHeight(cand.x, cand.z);
                        var bio = wgen.GetBiome(cand.x, cand.z, 0.02f);
                        if (h <= minTier + 0f || bio == Heightmap.Biome.Ocean) continue;
                        bool todos = true;
                        for (int k = 0; k < 6 && todos; k++)
                        {
                            var edge = cand + (Quaternion.Euler(0f, k * 60f, 0f) * Vector3.forward) * 14f;
                            // The rim test takes six points 14 m out, 60 degrees apart, and allows
                            // them down to 32 m, one metre below the centre's 33 m threshold.
                            if (wgen.GetHeight(edge.x, edge.z) < minTier - 1f) todos = false; // 14 m rim with a 1 m margin
                        }
                        if (!todos) continue;
                        cand.y = h;
                        // The first dry candidate is kept even when its biome is wrong, so the
                        // tier falls back to dry land before it falls back to the raw bearing
                        // point.
                        if (dry == null) dry = cand; // any dry land: the fallback of last resort
                        // Tier 1 takes any dry land; higher tiers also need BiomeTiers to map the
                        // biome to that tier.
                        if (t > 1 && ValheimMMO.Cities.BiomeTiers.TierOfBiome(bio) != t) continue; // the tier's own biome
                        ok = cand;
                    }
                if (ok != null) fallback = ok.Value;
                else if (dry != null)
                {
                    fallback = dry.Value;
                    Plugin.Log.LogInfo("[Faccoes] acampamento " + Factions.Name(f) + " tier " + t + ": sem terra firme no bioma do tier perto do altar; usando terra firme mais proxima.");
                }
                else Plugin.Log.LogWarning("[Faccoes] acampamento " + Factions.Name(f) + " tier " + t + ": so agua em volta do altar; ponto padrao mantido.");
            }
            // The result is cached per faction and tier, including a fallback that may be wet;
            // only Relocate clears the cache entry.
            _target[(f, t)] = fallback;
            return fallback;
        }

        private static bool IsDry(Vector3 p)
        {
            // Dry = above 33 m and not ocean; a wet site relocates a founded camp.
            var w = WorldGenerator.instance;
            if (w == null) return true;
            return w.GetHeight(p.x, p.z) > 33f && w.GetBiome(p.x, p.z, 0.02f) != Heightmap.Biome.Ocean;
        }

        // Server loop: plan and found whatever is missing once a player is within 80 m of the site; relocate a wet camp
        // with a player near; refill raided camps.
        internal static void ServerTick(float dt)
        {
            if (!Factions.Enabled) return;
            // Dedicated servers delegate the founding through FoundDelegate; a host founds directly.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null || ZNetScene.instance == null) return;
            _t += dt;
            _patrolT += dt;

            if (_t >= 15f)
            {
                _t = 0f;
                var positions = PlayerPositions();
                for (int t = 1; t <= Tiers; t++)
                for (int f = 1; f <= 2; f++)
                {
                    if (!Founded(f, t, out var camp))
                    {
                        var want = TargetFor(f, t);
                        if (want == null) continue;
                        // The planned key is written only once; it changes later only if the saved
                        // plan is over 5 m from the current target and on wet ground.
                        if (!Planned(f, t, out var planned)) ZoneSystem.instance.SetGlobalKey(TargetKey(f, t) + " " + Fmt(want.Value));
                        else if (Vector3.Distance(planned, want.Value) > 5f && !IsDry(planned))
                        { // a planned spot that is wet gets re-planned on dry land
                            ZoneSystem.instance.SetGlobalKey(TargetKey(f, t) + " " + Fmt(want.Value));
                            Plugin.Log.LogInfo("[Faccoes] acampamento " + Factions.Name(f) + " tier " + t + ": ponto planejado estava na agua; movido para " + want.Value + ".");
                        }
                        bool near = false;
                        // Founding waits for a player within 80 m of the target, so the site area
                        // is likely loaded and its ground can be sampled.
                        foreach (var p in positions) if (Vector3.Distance(p, want.Value) <= 80f) { near = true; break; }
                        if (near)
                        {
                            // A dedicated server hands founding to FoundDelegate; a listen host
                            // calls Found itself.
                            if (ZNet.instance.IsDedicated()) FoundDelegate.SendCamp(f, t, want.Value);
                            else Found(f, t, want.Value);
                        }
                        continue;
                    }

                    // A wet founded camp is relocated only with a player within 80 m. Otherwise it
                    // goes on to Keep as usual.
                    if (!IsDry(camp))
                    {
                        bool near = false;
                        foreach (var p in positions) if (Vector3.Distance(p, camp) <= 80f) { near = true; break; }
                        // After Relocate both keys are gone, so the next tick re-plans from a
                        // fresh TargetFor.
                        if (near) { Relocate(f, t, camp); continue; }
                    }

                    Keep(f, t, camp, positions);
                }
            }

            // Field patrols run once a minute.
            if (_patrolT >= 60f) { _patrolT = 0f; FieldPatrols(); }
        }

        private static List<Vector3> PlayerPositions()
        {
            var list = new List<Vector3>();
            foreach (var peer in ZNet.instance.GetPeers()) if (peer != null) list.Add(peer.m_refPos);
            if (Player.m_localPlayer != null) list.Add(Player.m_localPlayer.transform.position);
            return list;
        }

        // Found a camp: warchest + hearth on a flat spot near the target, then post its guard.
        internal static bool Found(int f, int t, Vector3 around)
        {
            // Found returns false without writing the camp key when no flat spot or ground height
            // is found, so the next tick tries again.
            var spot = CitySystem.FindFlatSpot(around, 10f, 60f);
            if (spot == null) return false;
            var center = spot.Value;
            if (!Ground.Height(center, out float h)) return false;
            center.y = h;
            if (ModConfig.CityLevelTerrain.Value) Terraform.Level(center, 12f);
            BuildPieces(f, t, center);
            // The camp key is written only after the pieces exist. Founded then reports true and
            // the tick stops trying to found.
            ZoneSystem.instance.SetGlobalKey(Key(f, t) + " " + Fmt(center));
            int quantos = WantFor(t);
            int postados = PovoaGuarnicao(f, t, center, quantos, 0);
            // The refill marker is set to the current raid count, so Keep does nothing until a new
            // raid raises the count.
            SetPopCycle(f, t, Raids(f, t)); // the fresh site is already populated: the next refill needs a raid
            Plugin.Log.LogInfo("[Faccoes] acampamento dos " + Factions.Name(f) + " (tier " + t + ") fundado em " + center + " com " + postados + "/" + quantos + " bots.");
            return true;
        }

        private static void BuildPieces(int f, int t, Vector3 center)
        {
            CitySystem.ClearVegetation(center, 16f, true); // clear the ground around the fire
            // Just hearth + warchest; the raid fight is the camp bots.
            CitySystem.SpawnCityPiece("hearth", center, Quaternion.identity, true);
            SpawnWarChest(f, t, center + Vector3.back * 3.5f, Quaternion.LookRotation(Vector3.forward));
        }

        // Camp in water: delete the marker and the camp pieces, then re-plan on dry land.
        private static void Relocate(int f, int t, Vector3 center)
        {
            int removed = 0;
            foreach (var nview in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (nview == null || !nview.IsValid()) continue;
                if (!nview.GetZDO().GetBool("mmo_city_piece", false)) continue;
                // The 14 m radius covers the hearth at the centre and the chest 3.5 m back; any
                // other city piece within it is removed as well.
                if (Vector3.Distance(nview.transform.position, center) > 14f) continue;
                // Ownership is claimed before the destroy so the networked object is removed by
                // this peer.
                nview.ClaimOwnership();
                ZNetScene.instance.Destroy(nview.gameObject);
                removed++;
            }
            ZoneSystem.instance.RemoveGlobalKey(Key(f, t));
            // A tier 1 camp may still be stored under the legacy key, and Founded would bring it
            // back if that key were left.
            if (t == 1) ZoneSystem.instance.RemoveGlobalKey(LegacyKey(f)); // legacy marker retired with the camp
            ZoneSystem.instance.RemoveGlobalKey(TargetKey(f, t));
            _target.Remove((f, t));
            Plugin.Log.LogWarning("[Faccoes] acampamento " + Factions.Name(f) + " tier " + t + " estava na agua em " + center + "; " + removed + " peca(s) removida(s), sera replanejado em terra firme.");
        }

        // Rebuild the camp pieces at the standing site (does not move it). Returns how many pieces it removed.
        internal static int Rebuild(int f, int t)
        {
            if (!Founded(f, t, out var center) || ZNetScene.instance == null) return -1;
            int removed = 0;
            foreach (var nview in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (nview == null || !nview.IsValid()) continue;
                if (!nview.GetZDO().GetBool("mmo_city_piece", false)) continue;
                if (Vector3.Distance(nview.transform.position, center) > 14f) continue;
                nview.ClaimOwnership();
                ZNetScene.instance.Destroy(nview.gameObject);
                removed++;
            }
            BuildPieces(f, t, center);
            return removed;
        }

        private static void SpawnWarChest(int f, int t, Vector3 pos, Quaternion rot)
        {
            var prefab = ZNetScene.instance?.GetPrefab("piece_chest_wood");
            if (prefab == null) return;
            pos.y = CitySystem.GroundY(pos);
            var go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            var nview = go.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            var z = nview.GetZDO();
            // Persistent keeps the chest in the saved world. The faction and tier stamps are what
            // ChestFaction and ChestTier read.
            z.Persistent = true;
            z.Set("mmo_city_piece", true);
            z.Set(ZdoCampChest, f);
            z.Set(ZdoCampTier, t); // the chest knows its camp tier
        }

        // ===== World queries =====

        // Faction of a war chest container (0 = ordinary container).
        public static int ChestFaction(Container c)
        {
            var z = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            return z == null ? 0 : z.GetInt(ZdoCampChest, 0);
        }

        public static int ChestTier(Container c)
        {
            var z = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            // Chests with no tier stamp count as tier 1, and a stored 0 or a negative value is
            // raised to 1.
            return Mathf.Max(1, z == null ? 1 : z.GetInt(ZdoCampTier, 1));
        }

        // Bots standing near a position: faction f only, or every faction for f = 0.
        public static int DefendersNear(int f, Vector3 pos, float r)
        {
            if (ZDOMan.instance == null) return 0;
            // The sector index uses 64 m cells offset by half a cell. The scan radius is r/64
            // rounded up plus 1, capped at 6; for example r = 250 gives 4 + 1 = 5 sectors.
            var sector = new Vector2s(Mathf.FloorToInt((pos.x + 32f) / 64f), Mathf.FloorToInt((pos.z + 32f) / 64f));
            int cr = Mathf.Clamp(Mathf.CeilToInt(r / 64f) + 1, 1, 6); // +-1 sector of margin instead of scanning the whole world
            var cds = new SimulationDistance(cr, 0, true);
            var sectors = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(sector, cds, sectors, new List<ZDO>());
            int count = 0;
            foreach (var zdo in sectors)
            {
                if (zdo == null || !zdo.GetBool("mmo_bot", false)) continue;
                if (f != 0 && zdo.GetInt("mmo_faction", 0) != f) continue;
                if (Vector3.Distance(zdo.GetPosition(), pos) > r) continue;
                count++;
            }
            return count;
        }

        // Raid a chest: kill the defenders first, then the money + score.
        internal static void OnChestUsed(Player p, Container chest)
        {
            int victim = ChestFaction(chest);
            int tier = ChestTier(chest);
            int mine = Factions.Of(p);
            var where = chest.transform.position;
            // Players with no faction (0) cannot raid or inspect any chest.
            if (mine == 0) { p.Message(MessageHud.MessageType.Center, "Sem faccao voce nao participa da guerra. Fale com o Arauto na Vila."); return; }
            // A chest of the player's own faction only reports its state: the razed time left or
            // the guard count.
            if (mine == victim)
            {
                double left = RazedLeft(victim, tier);
                p.Message(MessageHud.MessageType.Center, left > 0
                    ? "Seu acampamento foi saqueado. Reforcos voltam em " + Mathf.CeilToInt((float)left / 60f) + " min."
                    : "Acampamento dos " + Factions.Name(victim) + " (tier " + tier + "): " + DefendersNear(victim, where, ModConfig.CampDefendRadius.Value) + " defensor(es) de guarda.");
                return;
            }
            if (IsRazed(victim, tier)) { p.Message(MessageHud.MessageType.Center, "Ja saqueado. O bau se recupera em " + Mathf.CeilToInt((float)RazedLeft(victim, tier) / 60f) + " min."); return; }
            int def = DefendersNear(victim, where, ModConfig.CampDefendRadius.Value);
            // The raid is refused while any defender of the victim faction remains within
            // CampDefendRadius of the chest.
            if (def > 0) { p.Message(MessageHud.MessageType.Center, "Derrote os defensores primeiro: " + def + " restante(s)."); return; }
            // The reward scales with tier: gold is multiplied by 1 + 0.5*(tier-1) and score gets
            // 2*(tier-1) added. For example, tier 3 with 100 gold and 10 score gives 200 gold and
            // 14 score.
            float k = 1f + 0.5f * (tier - 1);
            int gold = Mathf.RoundToInt(Mathf.Max(0, ModConfig.CampRaidGold.Value) * k);
            int score = Mathf.Max(0, ModConfig.CampRaidScore.Value) + 2 * (tier - 1);
            KillXpNetwork.GiveGoldPublic(p, gold, "Saque do acampamento dos " + Factions.Name(victim) + ": +" + gold + " moedas");
            Factions.AddScore(mine, score);
            // The razed timer is at least one minute even when the config is 0 or negative.
            SetRazed(victim, tier, Mathf.Max(1f, ModConfig.CampRazedMinutes.Value) * 60.0);
            // The raid count is raised after the razed stamp; Keep compares its marker against
            // this count to allow one refill.
            ZoneSystem.instance.SetGlobalKey(RaidsKey(victim, tier) + " " + (Raids(victim, tier) + 1));
            p.Message(MessageHud.MessageType.Center, "Acampamento dos " + Factions.Name(victim) + " saqueado! +" + score + " pontos para os " + Factions.Name(mine) + ".");
            // Chat errors are swallowed so the raid is already paid out even if the shout fails.
            try { Chat.instance?.SendText(Talker.Type.Shout, "saqueou o acampamento dos " + Factions.Name(victim) + " (tier " + tier + ")!"); } catch { }
            Plugin.Log.LogInfo("[Faccoes] " + p.GetPlayerName() + " (" + Factions.Name(mine) + ") saqueou o acampamento dos " + Factions.Name(victim) + " tier " + tier + ".");
        }

        // Squad size by camp tier: CampBotsByTier "3,5,8,12" = tier 1..n; a tier without an entry (or garbage) takes
        // the flat BotsPerCamp. Clamped to MaxBotsPerCamp.
        public static int WantFor(int t)
        {
            // Both ',' and ';' separate entries and empty entries are dropped. As a result "3,,5"
            // gives tier 2 a quota of 5.
            var parts = (ModConfig.CampBotsByTier.Value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            // A quota of 0 is allowed and means the camp gets no guard.
            if (t >= 1 && t <= parts.Length && int.TryParse(parts[t - 1].Trim(), out var n)) return Mathf.Clamp(n, 0, MaxBotsPerCamp);
            return Mathf.Clamp(ModConfig.BotsPerCamp.Value, 0, MaxBotsPerCamp);
        }

        // Refill a raided camp's guard once per raid, only with a player within 200 m.
        private static void Keep(int f, int t, Vector3 camp, List<Vector3> positions)
        {
            // While the camp is razed it is skipped; the refill happens on the first 15 s tick
            // after the timer ends with a player near.
            if (IsRazed(f, t)) return; // razed camp: no reinforcements
            bool near = false;
            foreach (var p in positions) if (Vector3.Distance(p, camp) <= 200f) { near = true; break; }
            if (!near) return;
            int raids = Raids(f, t);
            // A refill runs only once per raid. OnChestUsed raises Raids, and the marker catches
            // up here after the refill.
            if (PopCycle(f, t) >= raids) return; // this raid's refill was already done
            // Survivors are counted within 250 m, wider than the 200 m proximity check, so guards
            // that have wandered still count toward the quota.
            int survivors = DefendersNear(f, camp, 250f);
            int want = WantFor(t);
            // The marker still advances when survivors already fill the quota, so this raid will
            // not trigger a later top-up.
            if (survivors >= want) { SetPopCycle(f, t, raids); return; }
            int need = want - survivors;
            int postados = PovoaGuarnicao(f, t, camp, need, survivors);
            SetPopCycle(f, t, raids);
            Plugin.Log.LogInfo("[Faccoes] acampamento " + Factions.Name(f) + " tier " + t + ": guarnicao reposta depois do saque, "
                + postados + "/" + need + " bot(s) (" + survivors + " sobreviveram, cota " + want + ").");
        }

        // Field patrols: by chance, a pack of the enemy faction lands 60-80 m from a faction player on dry ground, away
        // from other bots and from the world center, homed on its nearest camp.
        private static void FieldPatrols()
        {
            float chance = Mathf.Clamp01(ModConfig.FieldPatrolChance.Value);
            // size is clamped to at least 1, so only the chance can disable patrols.
            int size = Mathf.Clamp(ModConfig.FieldPatrolSize.Value, 1, 6);
            if (chance <= 0f || size <= 0) return;
            var targets = new List<(Vector3 pos, int faction, string name)>();
            foreach (var peer in ZNet.instance.GetPeers())
            {
                // Peers with no character yet are skipped; a peer's faction is read from its
                // character ZDO.
                if (peer == null || peer.m_characterID == ZDOID.None) continue;
                var zdo = ZDOMan.instance?.GetZDO(peer.m_characterID);
                int pf = zdo == null ? 0 : zdo.GetInt("mmo_faction", 0);
                if (pf > 0) targets.Add((peer.m_refPos, pf, peer.m_playerName));
            }
            if (Player.m_localPlayer != null)
            {
                int lf = Factions.Of(Player.m_localPlayer);
                if (lf > 0) targets.Add((Player.m_localPlayer.transform.position, lf, Player.m_localPlayer.GetPlayerName()));
            }
            foreach (var (pos, pf, name) in targets)
            {
                if (UnityEngine.Random.value >= chance) continue;
                // No patrol spawns when any bot is within 150 m, and none within 120 m of the
                // world origin.
                if (DefendersNear(0, pos, 150f) > 0) continue;
                if (Vector3.Distance(pos, Vector3.zero) < 120f) continue;
                // Factions are 1 and 2, so 3 - pf picks the other one.
                int enemy = 3 - pf;
                var dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                var spot = pos + dir * UnityEngine.Random.Range(60f, 80f);
                if (!Ground.Height(spot, out float gy)) continue;
                spot.y = gy;
                // Spots less than 0.5 m above water level are skipped, so patrols do not land in
                // the sea.
                if (gy < ZoneSystem.instance.m_waterLevel + 0.5f) continue;
                // The home camp may be razed; without a founded camp the patrol spawns with no
                // home.
                Vector3? home = NearestFounded(enemy, spot, false, out var campPos, out _) ? campPos : (Vector3?)null;
                int spawned = 0;
                for (int i = 0; i < size; i++)
                {
                    var off = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(1f, 4f);
                    if (FactionBots.Spawn(enemy, spot + off, home, 0) != null) spawned++;
                }
                if (spawned > 0)
                    Plugin.Log.LogInfo("[Faccoes] patrulha de campo: " + spawned + " bot(s) dos " + Factions.Name(enemy) + " a ~70 m de " + name + ".");
            }
        }

        // Client: map pins for founded camps, and for planned ones on discovered tiers.
        internal static void ClientTick(float dt)
        {
            if (!Factions.Enabled || Minimap.instance == null || Player.m_localPlayer == null) return;
            _pinT += dt;
            if (_pinT < 5f) return;
            _pinT = 0f;
            for (int t = 1; t <= MaxTier; t++)
                for (int f = 1; f <= 2; f++)
                {
                    bool founded = Founded(f, t, out var pos);
                    // Planned camps are pinned only for tier 1 or for tiers the local player has
                    // discovered; founded camps are always pinned.
                    if (t > Tiers || (!founded && !(Planned(f, t, out pos) && (t <= 1 || CitySystem.IsDiscovered(Player.m_localPlayer, t)))))
                    {
                        if (_pins.TryGetValue((f, t), out var stale) && stale != null) { try { Minimap.instance.RemovePin(stale); } catch { } }
                        _pins.Remove((f, t));
                        continue;
                    }
                    string label = "Acamp. " + Factions.Name(f) + " T" + t + (!founded ? " (planejado)" : IsRazed(f, t) ? " (saqueado)" : "");
                    if (_pins.TryGetValue((f, t), out var pin) && pin != null)
                    {
                        // A pin is left alone while its label matches and it has moved no more
                        // than 1 m; otherwise it is replaced.
                        if (pin.m_name == label && Vector3.Distance(pin.m_pos, pos) <= 1f) continue;
                        try { Minimap.instance.RemovePin(pin); } catch { }
                        _pins.Remove((f, t));
                    }
                    try { _pins[(f, t)] = Minimap.instance.AddPin(pos, Minimap.PinType.Icon0, label, false, false, 0L, default(Splatform.PlatformUserID)); } catch { }
                }
        }

        internal static void ClearPins()
        {
            // Only the dictionary is emptied; pins already on the map are not removed here.
            _pins.Clear();
        }
    }
}
