/*
 * Manages player cities, one per tier, in both a client tick and a server tick. On the server,
 * ServerTick checks every five seconds whether any player is within 90 m of an anchor location
 * configured for an unfounded tier, then builds the city room, records the centre as the value of
 * a world global key, and records the fence layout version. On the client, Tick reads those keys
 * every five seconds to add discovery messages, map pins, NPC placement, fence rebuilds and ground
 * settling near the player. Objects the mod spawns are tagged in their ZDOs (piece, portal, city
 * tier, role), and later scans use those tags.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using ValheimMMO.Config;
using ValheimMMO.Network;

namespace ValheimMMO.Cities
{
    /// <summary>
    /// Cidades para jogadores acima do progresso vanilla. Cada uma tem altar proprio,
    /// mercador, quest e guarda.
    /// </summary>
    internal static class CitySystem
    {
        // Tiers de 2 a 8 são cidades; tier 1 é só o marcador da Vila do Vale (hub padrão do jogo).
        internal static readonly CityDef[] Defs =
        {
            new CityDef { Tier = 1, Name = "Vila do Vale",        Biome = Heightmap.Biome.Meadows,
                MerchantPrefab = "Haldor",   QuestPrefab = "Hildir",
                Station = "piece_workbench",      Fire = "fire_pit",   Banner = "piece_banner01" },
            new CityDef { Tier = 2, Name = "Entreposto do Carvao", Biome = Heightmap.Biome.BlackForest,
                MerchantPrefab = "Haldor",   QuestPrefab = "Hildir",
                Station = "forge",                Fire = "fire_pit",   Banner = "piece_banner02" },
            new CityDef { Tier = 3, Name = "Cais Afogado",        Biome = Heightmap.Biome.Swamp,
                MerchantPrefab = "BogWitch",  QuestPrefab = "Hildir",
                Station = "forge",                Fire = "fire_pit",   Banner = "piece_banner03" },
            new CityDef { Tier = 4, Name = "Posto do Gelo",       Biome = Heightmap.Biome.Mountain,
                MerchantPrefab = "Hildir",    QuestPrefab = "Haldor",
                Station = "piece_stonecutter",    Fire = "fire_pit",   Banner = "piece_banner04" },
            new CityDef { Tier = 5, Name = "Mercado da Colheita", Biome = Heightmap.Biome.Plains,
                MerchantPrefab = "Haldor",    QuestPrefab = "Hildir",
                Station = "piece_artisanstation", Fire = "fire_pit",   Banner = "piece_banner05" },
            new CityDef { Tier = 6, Name = "Enclave Dvergr",            Biome = Heightmap.Biome.Mistlands,
                MerchantPrefab = "Haldor",    QuestPrefab = "Hildir",
                Station = "blackforge",           Fire = "fire_pit",   Banner = "piece_banner06" },
            new CityDef { Tier = 7, Name = "Bastiao de Flametal",       Biome = Heightmap.Biome.AshLands,
                MerchantPrefab = "Haldor",    QuestPrefab = "Hildir",
                Station = "blackforge",           Fire = "fire_pit",   Banner = "piece_banner07" },
            new CityDef { Tier = 8, Name = "Abrigo de Morkhalla",       Biome = Heightmap.Biome.DeepNorth,
                MerchantPrefab = "Haldor",    QuestPrefab = "Hildir",
                Station = "blackforge",           Fire = "fire_pit",   Banner = "piece_banner08" },
        };

        /// <summary>
        /// Tier 1 stands for the starting village. Founding, fence rebuilds, NPC realignment and
        /// guard refills skip it, and TiqueDaOficina writes its founded key from the start location
        /// instead.
        /// </summary>
        private const int HubTier = 1;

        /// <summary>
        /// ZDO flag set on every object SpawnPiece and SpawnPortal place. AssentaPecas, Demole,
        /// ClearVegetation and IsCityPiece read it to tell mod pieces from world objects.
        /// </summary>
        public const string ZdoPiece = "mmo_city_piece";
        /// <summary>
        /// Demole removes portals carrying this flag whatever their tier.
        /// </summary>
        public const string ZdoPortal = "mmo_city_portal";
        /// <summary>
        /// Global key set after the spawn-village mold has been applied, so TiqueDaOficina builds
        /// that village only once per world.
        /// </summary>
        internal const string ChaveSpawnFeito = "mmo_spawn_feito";

        // Area nivelada: dentro dela o chao e a altura do centro.
        internal static Vector3 LevelCenter;
        /// <summary>
        /// While this stays at or below zero, GroundY ignores LevelCenter and always uses terrain
        /// height.
        /// </summary>
        internal static float LevelRadius = -1f;

        /// <summary>
        /// Linear scan over Defs. It returns null for a tier with no entry, such as the 0 that
        /// CityTierOf gives for untagged objects, and callers treat null as "not a city".
        /// </summary>
        public static CityDef ByTier(int tier)
        {
            // The first match wins. Tiers in Defs are unique, so at most one can match.
            foreach (var c in Defs) { if (c.Tier == tier) return c; }
            return null;
        }

        /// <summary>
        /// Tier to anchor location name, rebuilt by EnsureAnchors from the config text.
        /// </summary>
        private static readonly Dictionary<int, string> Anchors = new Dictionary<int, string>();

        /// <summary>
        /// Le as ancoras da config (tier=NomeDaLocation) quando ela muda;
        /// na falta, o tier 8 cai no vanilla DN_Bossroom.
        /// </summary>
        private static void EnsureAnchors()
        {
            // A null config value becomes an empty string so the comparison and the Split below
            // always have a string to work on.
            string raw = ModConfig.CityAnchors.Value ?? "";
            // The text is parsed again only when it changes. _anchorsRaw starts null and raw is
            // never null, so the first call always parses.
            if (raw == _anchorsRaw) return;
            _anchorsRaw = raw;
            Anchors.Clear();
            // Cached positions belong to the previous names, so they are dropped together with the
            // names.
            AnchorList.Clear();
            // Entries may be separated by ',' or ';'. For "2=Foo; 3=Bar,bad", the entry " 3=Bar"
            // is trimmed to tier 3 and name "Bar", and "bad" has no '=' so it is skipped. A later
            // entry for the same tier overwrites an earlier one.
            foreach (string part in raw.Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the first '=' splits an entry, so any later '=' stays part of the location
                // name.
                int eq = part.IndexOf('=');
                if (eq < 0) continue;
                if (int.TryParse(part.Substring(0, eq).Trim(), out int tier))
                    Anchors[tier] = part.Substring(eq + 1).Trim();
            }
            // The default is applied after parsing, so the config can still give tier 8 another
            // location.
            if (!Anchors.ContainsKey(8)) Anchors[8] = "DN_Bossroom";
        }

        // Todas as ancoras do tier (a mesma location pode existir em varios pontos do mundo).
        private static readonly Dictionary<int, List<Vector3>> AnchorList = new Dictionary<int, List<Vector3>>();

        /// <summary>
        /// Returns every world position of the tier's anchor location. It returns null when the
        /// tier has no name, the zone system is absent, or the world has no such location.
        /// anchorName stays set when only the lookup fails, which lets ServerTick name the missing
        /// altar in its log.
        /// </summary>
        internal static List<Vector3> AnchorPositionsFor(int tier, out string anchorName)
        {
            EnsureAnchors();
            anchorName = null;
            if (!Anchors.TryGetValue(tier, out anchorName) || ZoneSystem.instance == null) return null;
            // Only non-empty results are cached, so a world where the location is not yet
            // registered is searched again on each call.
            if (AnchorList.TryGetValue(tier, out var cached) && cached.Count > 0) return cached; // so gruda o resultado com locais reais
            var found = new List<ZoneSystem.LocationInstance>();
            if (!ZoneSystem.instance.FindLocations(anchorName, ref found) || found.Count == 0) return null;
            var list = new List<Vector3>(found.Count);
            foreach (var li in found) list.Add(li.m_position);
            AnchorList[tier] = list;
            return list;
        }

        /// <summary>
        /// Nearest anchor to a point, by full 3D distance. A list that comes back non-null always
        /// has at least one entry, so the result is non-null whenever the list is.
        /// </summary>
        internal static Vector3? AnchorPositionFor(int tier, Vector3 near, out string anchorName)
        {
            var all = AnchorPositionsFor(tier, out anchorName);
            if (all == null) return null;
            Vector3? best = null; float bestD = float.MaxValue;
            foreach (var p in all)
            {
                float d = Vector3.Distance(p, near);
                if (d < bestD) { bestD = d; best = p; }
            }
            return best;
        }

        /// <summary>
        /// A city counts as founded when its global key exists. Found stores the key with the
        /// centre position as its value.
        /// </summary>
        internal static bool IsFounded(int tier)
        {
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeyFor(tier));
        }

        /// <summary>
        /// The same "mmo_city_&lt;tier&gt;" string is also used as the portal tag in SpawnPortals.
        /// </summary>
        private static string GlobalKeyFor(int tier) { return "mmo_city_" + tier; }

        private static float PlanoDist(Vector3 a, Vector3 b) { return CityBuilder.PlanoDist(a, b); }

        /// <summary>
        /// Posicao onde a cidade do tier foi fundada (gravada no global key junto do
        /// marcador). Nao depende de escanear objeto nenhum, por isso o EnsureCityPins
        /// consegue repor o pin sozinho depois de um reload.
        /// </summary>
        internal static bool FoundedPos(int tier, out Vector3 pos)
        {
            // pos stays at zero on every failure path.
            pos = Vector3.zero;
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(GlobalKeyFor(tier), out string val)) return false;
            if (string.IsNullOrEmpty(val)) return false;
            // Found and TiqueDaOficina write the value as "x,y,z" with one decimal in invariant
            // culture, e.g. "512.3,40.1,-87.2". It is parsed back with the same culture. Parts
            // beyond the third are ignored.
            string[] parts = val.Split(',');
            if (parts.Length < 3) return false;
            try
            {
                var inv = CultureInfo.InvariantCulture;
                pos = new Vector3(float.Parse(parts[0], inv), float.Parse(parts[1], inv), float.Parse(parts[2], inv));
                return true;
            }
            catch { return false; }
        }

        // ===== custom_data do player (dicionario de string -> string) =====
        const string DiscoveredKey = "mmo.cities";

        /// <summary>
        /// The stored list is wrapped in ';' so that only whole entries match. With "2;12", tier 2
        /// finds ";2;" in ";2;12;", but tier 1 does not match even though "12" contains a 1.
        /// </summary>
        public static bool IsDiscovered(Player player, int tier)
        {
            return player.m_customData.TryGetValue(DiscoveredKey, out string v) && ((";" + v + ";").Contains($";{tier};"));
        }

        private static void MarkDiscovered(Player player, int tier)
        {
            // v is null when the key is absent, so the first tier is stored alone; later tiers are
            // appended after ';'. Duplicates are not checked here, and DiscoverNearby calls
            // IsDiscovered before this.
            player.m_customData.TryGetValue(DiscoveredKey, out string v);
            player.m_customData[DiscoveredKey] = string.IsNullOrEmpty(v) ? tier.ToString() : v + ";" + tier;
        }

        /// <summary>
        /// Quem e mercador/quest de uma dessas cidades? ZDO cravado no spawn em
        /// SpawnCityNpc.
        /// </summary>
        public const string ZdoCity = "mmo_city";
        /// <summary>
        /// The role string is one of "merchant", "quests" or "faction". IsCityMerchant, IsQuestNpc,
        /// IsFactionNpc and DirecaoDoPapel compare it exactly.
        /// </summary>
        public const string ZdoRole = "mmo_city_role";

        /// <summary>
        /// Returns 0 for a null component, a missing or invalid ZNetView, or a ZDO without the city
        /// tag. Any result above 0 marks a city resident.
        /// </summary>
        public static int CityTierOf(Component c)
        {
            var view = c?.GetComponent<ZNetView>();
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo?.GetInt(ZdoCity, 0) ?? 0;
        }

        /// <summary>
        /// All three role checks need a tagged tier above 0 and an exact role match, so a stray
        /// role tag without a tier is not counted.
        /// </summary>
        public static bool IsCityMerchant(Trader t)
        {
            return t != null && CityTierOf(t) > 0 && RoleOf(t) == "merchant";
        }

        public static bool IsQuestNpc(Trader t)
        {
            return t != null && CityTierOf(t) > 0 && RoleOf(t) == "quests";
        }

        public static bool IsFactionNpc(Trader t)
        {
            return t != null && CityTierOf(t) > 0 && RoleOf(t) == "faction";
        }

        /// <summary>
        /// An empty string for untagged objects, which matches none of the role names.
        /// </summary>
        private static string RoleOf(Component c)
        {
            var view = c?.GetComponent<ZNetView>();
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo?.GetString(ZdoRole, "") ?? "";
        }

        // Mercadores carregados relevantes = todos que ainda existem no cliente.
        internal static readonly List<Trader> LoadedMerchants = new List<Trader>();

        /// <summary>
        /// Client pass, throttled to once per five seconds of accumulated frame time. The timer
        /// resets to zero, so any time beyond five seconds is dropped.
        /// </summary>
        internal static void Tick(Player player, float dt)
        {
            if (!ModConfig.CitiesEnabled.Value || player == null) return;
            _timer += dt;
            if (_timer < 5f) return;
            _timer = 0f;

            // The timer has already reset, so when either system is absent, the whole five-second
            // period is skipped.
            if (ZoneSystem.instance == null || ZNetScene.instance == null) return;

            DiscoverNearby(player);
            EnsureCityPins();
            AlinhaMoradores(player);
            AtualizaTracado(player);
            AssentaPecas(player);
            // LoadedMerchants may hold destroyed traders, which compare equal to null in Unity.
            // DiscoverNearby, called above, removes them from the list.
            foreach (var t in LoadedMerchants)
            {
                if (t == null) continue;
                int tier = CityTierOf(t);
                var def = ByTier(tier);
                // Untagged traders get a null def and are skipped. The starting village gets no
                // guard refill.
                if (def != null && tier != 1) CityGuards.DailyReplenish(t, tier, def);
            }
        }

        // -- O tracado e o chao tem que bater. ----------------------------------------------------
        private static string TracadoKeyFor(int tier) => "mmo_city_build_" + tier;

        /// <summary>
        /// Rebuilds the fence of a founded city within 60 m of the player when its stored layout
        /// version is older than TracadoVersion or its piece count is off. The method returns after
        /// the first city it touches, so at most one city is rebuilt per tick.
        /// </summary>
        private static void AtualizaTracado(Player player)
        {
            if (player == null || ZNetScene.instance == null || ZoneSystem.instance == null) return;
            foreach (var def in Defs)
            {
                if (def.Tier == HubTier) continue;                    // a Vila do Vale e marcador, nao cidade
                if (!FoundedPos(def.Tier, out var pos)) continue;
                if (Vector3.Distance(player.transform.position, pos) > 60f) continue; // so aonde tem gente olhando
                if (CityInterior.EhOficina(pos)) continue;

                // Versao do tracado gravada junto da chave da cidade.
                int versao = 0;
                // The version is stored as "mmo_city_build_<tier> <version>". A missing or
                // unreadable value leaves versao at 0, which forces a rebuild.
                if (ZoneSystem.instance.GetGlobalKey(TracadoKeyFor(def.Tier), out string gravada))
                    int.TryParse(gravada, out versao);

                float raio = CityBuilder.RaioDoCercado(def.Tier);
                // When CityBuilder reports no radius, the expected count is 0, which turns the
                // count check off. The count uses an extra 11 m beyond the radius.
                int esperado = raio > 0f ? CityBuilder.ContagemEsperada(def.Tier, raio) : 0;
                int achado = esperado > 0 ? CityBuilder.ContaCercado(pos, raio + 11f) : 0;
                // O cercado de uma cidade fundada tem que bater, peca a peca, com a contagem esperada.
                bool desbateu = esperado > 0 && Mathf.Abs(achado - esperado) > 1;
                if (versao >= TracadoVersion && !desbateu) continue;
                if (desbateu && versao >= TracadoVersion) Plugin.Log.LogInfo($"[Cidade] {def.Name}: cercado com {achado} peca(s) onde cabem {esperado}; refazendo.");

                // Primeiro apaga o que esta DENTRO da faixa do fio, depois reconstroi uma vez
                // e grava a versao para nao ficar reconstruindo a cada tique.
                const float limpa = 26f; // raio acima do fio + folga de chao
                // Everything within 26 m is cleared and then counted again. If any fence piece
                // remains, the method returns before building, so new pieces are never placed over
                // old ones. The version is not written in that case, so the next tick tries again.
                int removidas = CityBuilder.LimpaCerca(pos, limpa);
                int sobra = CityBuilder.ContaCercado(pos, limpa);
                if (sobra > 0)
                {
                    Plugin.Log.LogInfo($"[Cidade] {def.Name}: {sobra} peca(s) de cercado nao saiu nesta passada; refaco no proximo tique (nao construo em cima).");
                    return;
                }
                int colocadas = CityBuilder.RefazCercado(pos, def.Tier);
                // The version is written only after a rebuild. A later change in piece count can
                // still trigger another rebuild.
                ZoneSystem.instance.SetGlobalKey($"{TracadoKeyFor(def.Tier)} {TracadoVersion}");
                Plugin.Log.LogInfo($"[Cidade] {def.Name}: cercado refeito para o tracado {TracadoVersion} ({removidas} removida(s), {colocadas} colocada(s)).");
                return;
            }
        }

        /// <summary>E peca de CERCADO (fio de ponta a ponta) -- a excecao do chao cravado da cidade.</summary>
        internal static bool EhPecaDeCercado(string nomeDoObjeto)
        {
            // Unity appends "(Clone)" to instantiated objects, so the suffix is cut off first.
            // "wood_gate(Clone)" becomes "wood_gate", which matches "gate". The match is a
            // case-insensitive substring test.
            string n = nomeDoObjeto ?? "";
            int clone = n.IndexOf("(Clone)", System.StringComparison.Ordinal);
            if (clone >= 0) n = n.Substring(0, clone);
            return n.IndexOf("fence", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("stake",  System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("gate",   System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("halfwall", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("stone_wall", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Peca da cidade enterrada alem da folga sobe para o nivel do terreno; cerca
        // flutuando desce ate ele.
        private static void AssentaPecas(Player player)
        {
            // Moves tagged pieces within 45 m horizontally of the player so they sit on the
            // terrain. Pieces above y 2000 are left alone. Every loaded ZNetView is scanned on
            // each tick.
            if (player == null || ZNetScene.instance == null || ZoneSystem.instance == null) return;
            Vector3 centro = player.transform.position;
            int tapadas = 0;
            foreach (var view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (view == null || !view.IsValid()) continue;
                var zdo = view.GetZDO();
                if (zdo == null || !zdo.GetBool(ZdoPiece, false)) continue;
                var go = view.gameObject;
                var pos = go.transform.position;
                if (PlanoDist(pos, centro) > 45f || pos.y > 2000f) continue; // na minha cidade, em terra
                // The piece's footprint is the union of its non-trigger colliders. A piece with
                // none is skipped, since its bottom cannot be measured.
                var bounds = default(Bounds); bool any = false;
                foreach (var col in go.GetComponentsInChildren<Collider>())
                {
                    if (col == null || col.isTrigger) continue;
                    if (!any) { bounds = col.bounds; any = true; } else bounds.Encapsulate(col.bounds);
                }
                if (!any || !ZoneSystem.instance.GetGroundHeight(pos, out float gy)) continue;
                // A positive value means the bottom is below ground. Ground at 30.0 with bottom
                // 29.5 gives 0.5, so the piece rises 0.5. A fence with bottom 30.3 gives -0.3, so
                // it drops 0.3. Floating pieces that are not fences are not lowered.
                float enterrada = gy - bounds.min.y;
                bool cerca = EhPecaDeCercado(view.name);
                if (enterrada <= FolgaChao && !(cerca && enterrada < -0.15f)) continue;
                // Ownership is claimed before the move, and both the transform and the ZDO are
                // set, so the new height is kept in the saved and synced state.
                view.ClaimOwnership();
                var ajustada = new Vector3(pos.x, pos.y + enterrada, pos.z);
                go.transform.position = ajustada;
                zdo.SetPosition(ajustada);
                tapadas++;
            }
            if (tapadas > 0)
                Plugin.Log.LogInfo($"[Cidade] {tapadas} peca(s) assentada(s) sobre o terreno em volta de {centro:F0}.");
        }

        // ===== resolucao por PAPEL =====
        // O papel e gravado no ZDO na hora do spawn; a DIRECAO e constante de codigo
        // (igual em toda cidade), entao e resolvida sempre aqui, nunca gravada.
        static bool DirecaoDoPapel(string papel, out Vector3 dir)
        {
            // The directions are fixed world axes and are not rotated by the city's placement. An
            // unknown role returns false, and AlinhaMoradores then leaves that NPC where it is.
            switch (papel)
            {
                case "merchant":
                    dir = Vector3.right;   // mercador: direita da casa
                    return true;
                case "quests":
                    dir = Vector3.left;    // quest: esquerda, para nunca ficar em cima do mercador
                    return true;
                case "faction":
                    dir = Vector3.forward; // faccao: fundo da casa
                    return true;
            }
            dir = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Puts each tagged resident of a founded non-hub city within 60 m of the player at 4.5 m
        /// from the centre, in its role's direction, standing on the ground and facing the centre.
        /// </summary>
        private static void AlinhaMoradores(Player player)
        {
            if (player == null || ZNetScene.instance == null) return;
            foreach (var trader in Object.FindObjectsByType<Trader>(FindObjectsSortMode.None))
            {
                if (trader == null) continue;
                var view = trader.GetComponent<ZNetView>();
                var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo == null) continue;
                int tier = zdo.GetInt(ZdoCity, 0);
                if (tier <= 0 || tier == HubTier) continue;
                string papel = zdo.GetString(ZdoRole, "");
                if (!DirecaoDoPapel(papel, out Vector3 dir)) continue;
                if (!FoundedPos(tier, out var pos)) continue;
                if (Vector3.Distance(player.transform.position, pos) > 60f) continue;
                if (CityInterior.EhOficina(pos)) continue;

                // With centre (100, 30, 200), the merchant's target is (104.5, ground, 200) and
                // the quest NPC's is (95.5, ground, 200).
                Vector3 alvo = pos + dir * 4.5f;
                alvo.y = GroundY(alvo);
                var morador = trader.transform.position;
                Vector2 d = new Vector2(morador.x - alvo.x, morador.z - alvo.z);
                // Only horizontal drift counts, and it must be over 0.3 m. A height difference
                // alone does not move the NPC, which keeps small jitter from causing a move on
                // every tick.
                if (d.magnitude <= 0.3f) continue;

                view.ClaimOwnership();
                trader.transform.position = alvo;
                // The offset is 4.5 m, so the horizontal vector to the centre is never zero and
                // LookRotation always gets a usable direction.
                trader.transform.rotation = Quaternion.LookRotation(new Vector3(pos.x - alvo.x, 0f, pos.z - alvo.z));
                zdo.SetPosition(alvo);
                zdo.SetRotation(trader.transform.rotation);
                Plugin.Log.LogInfo($"[Cidade] morador '{papel}' realinhado para o raio {RaioMoradores:0.#} m em {alvo:F1}.");
            }
        }

        /// <summary>
        /// AlinhaMoradores only reports this value in its log, while its offset is the literal 4.5.
        /// The two must change together.
        /// </summary>
        internal const float RaioMoradores = 4.5f;
        static float _timer;
        static string _anchorsRaw;

        /// <summary>
        /// Keeps exactly one map pin per founded tier, the hub included, in _cityPins. When AddPin
        /// throws, no entry is stored, so the pin is tried again on the next tick.
        /// </summary>
        static void EnsureCityPins()
        {
            if (Minimap.instance == null) return;
            // Uma entrada por tier fundado; o pin sai quando a cidade deixa de estar fundada.
            foreach (var d in Defs)
            {
                if (!FoundedPos(d.Tier, out var p))
                {
                    if (_cityPins.TryGetValue(d.Tier, out var old))
                    {
                        try { Minimap.instance.RemovePin(old); } catch { }
                        _cityPins.Remove(d.Tier);
                    }
                    continue;
                }
                // A pin entry is removed as soon as its tier stops being founded, so a tier that
                // is unfounded and then founded again gets a new pin.
                if (!_cityPins.TryGetValue(d.Tier, out var pin) || pin == null)
                    try { _cityPins[d.Tier] = Minimap.instance.AddPin(p, Minimap.PinType.Icon1, d.Name, false, false); } catch { }
            }
        }

        /// <summary>
        /// After the key is removed, ServerTick treats the tier as unfounded. The cached anchor
        /// positions are also dropped, so they are searched again. The layout-version key and each
        /// player's discovered list are left as they are.
        /// </summary>
        internal static void ResetFounded(int tier)
        {
            // Sem a chave, a cidade volta a ser fundada na proxima passada do servidor.
            ZoneSystem.instance?.RemoveGlobalKey(GlobalKeyFor(tier));
            AnchorList.Remove(tier);
        }

        /// <summary>
        /// Tier to the pin added by EnsureCityPins, used to remove the pin later.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, Minimap.PinData> _cityPins = new System.Collections.Generic.Dictionary<int, Minimap.PinData>();
        /// <summary>
        /// Log ids already reported, so each message appears once: the tier for a missing altar,
        /// 1000+tier for a failed founding, and 2000+tier for "player nearby".
        /// </summary>
        static readonly System.Collections.Generic.HashSet<int> _loggedMissing = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Earliest Time.time for the next attempt. Tiers use their own number, and TiqueDaOficina
        /// uses -1 for the workshop and -2 for the spawn village.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, float> _nextTry = new System.Collections.Generic.Dictionary<int, float>();

        // Condicao de fundacao: um jogador chegar perto do altar da ancora.
        private const float FoundRadius = 90f;
        /// <summary>
        /// Kept apart from the client _timer, so a host running both ticks throttles each one on
        /// its own.
        /// </summary>
        static float _serverTimer;

        // ===== VERSIONAMENTO DO TRACADO =====
        // Gravado na chave mmo_city_build_<tier>; cidade com versao menor tem o cercado refeito.
        private const int TracadoVersion = 2;

        // Quanto uma peca pode ficar enterrada antes de ser assentada de novo.
        private const float FolgaChao = 0.15f;
        private const float TowerYMin = 2000f;

        // ===== SERVIDOR: passada periodica =====
        internal static void ServerTick(float dt)
        {
            if (!ModConfig.CitiesEnabled.Value) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            _serverTimer += dt;
            if (_serverTimer < 5f) return;
            _serverTimer = 0f;

            if (ZoneSystem.instance == null || ZNetScene.instance == null) return;

            var refs = new System.Collections.Generic.List<Vector3>();
            foreach (var peer in ZNet.instance.GetPeers()) refs.Add(peer.m_refPos);
            if (Player.m_localPlayer != null) refs.Add(Player.m_localPlayer.transform.position);
            if (refs.Count == 0) return;

            // TiqueDaOficina may return early, but founding below runs on every pass anyway.
            TiqueDaOficina();
            foreach (var def in Defs)
            {
                if (def.Tier == HubTier) continue;                  // a Vila do Vale e marcador, nao cidade
                if (IsFounded(def.Tier)) continue;

                var altars = AnchorPositionsFor(def.Tier, out var anchorNameId);
                if (altars == null)
                {
                    if (anchorNameId != null && _loggedMissing.Add(def.Tier))
                        Plugin.Log.LogWarning($"[Cidade] {def.Name}: altar '{anchorNameId}' nao existe neste mundo (ainda). Confira com mmo_city.");
                    continue;
                }

                // o altar mais proximo de qualquer jogador conectado ou de voce
                Vector3 altar = altars[0];
                float best = float.MaxValue;
                foreach (var ap in altars)
                    foreach (var rp in refs)
                    {
                        float d = Vector3.Distance(rp, ap);
                        if (d < best) { best = d; altar = ap; }
                    }

                bool near = best <= FoundRadius;
                // The notice is logged once per tier, the first time anyone comes within 200 m.
                if (best <= 200f && _loggedMissing.Add(2000 + def.Tier))
                    Plugin.Log.LogInfo($"[Cidade] {def.Name}: jogador a {best:0} m do altar '{anchorNameId}' em {altar} ({altars.Count} altar(es) no mundo); fundacao quando chegar a {FoundRadius:0} m.");
                if (!near) continue;
                float now = Time.time;
                if (_nextTry.TryGetValue(def.Tier, out float nt) && now < nt) continue;

                // dedicado nao consegue testar o terreno -- o cliente faz a fundacao.
                if (ZNet.instance.IsDedicated())
                {
                    _nextTry[def.Tier] = now + 30f;
                    FoundDelegate.SendCity(def.Tier, altar);
                    continue;
                }

                // On a host, the local player receives the founding message. When Found fails, the
                // 20 s retry below applies.
                if (Found(def, altar, Player.m_localPlayer, out string err)) continue;

                // se nao conseguiu fundar, daqui 20 s tenta de novo
                _nextTry[def.Tier] = Time.time + 20f;
                if (_loggedMissing.Add(1000 + def.Tier))
                    Plugin.Log.LogWarning($"[Cidade] {def.Name}: {err} -- vou tentar de novo enquanto alguem estiver perto.");
            }
        }

        // ===== TIQUE DO SERVIDOR: oficina, marcador da Vila do Vale, vila do spawn
        // e a chave que libera construir dentro de interior. Cada passo tem sua propria chave.
        private static void TiqueDaOficina()
        {
            // Steps run in this order. Until the workshop version reaches 3, every pass returns
            // after the workshop attempt, so the hub key, spawn village and merchant cleanup wait
            // for it.
            var v1 = ByTier(HubTier);
            if (v1 == null) return;

            if (CityInterior.Habilitado && CityInterior.VersaoNoMundo() < 3)
            {
                // 30s entre tentativas.
                if (_nextTry.TryGetValue(-1, out float nt) && Time.time < nt) return; // -1 = chave privada deste ramo
                _nextTry[-1] = Time.time + 30f;
                if (CityInterior.GaranteOficina(out _, out string err))
                {
                    CityInterior.MarcaVersao();
                    return;
                }
                Plugin.Log.LogWarning($"[Oficina] nao construida: {err} -- tento de novo.");
                return;
            }

            // The hub's founded key takes the start location's position, moved onto the terrain
            // when its height is known. It uses the "x,y,z" format that FoundedPos reads.
            if (!IsFounded(HubTier) && ZoneSystem.instance.GetLocationIcon("StartTemple", out var start))
            {
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                if (Ground.HeightTerreno(start, out float hg)) start.y = hg;
                ZoneSystem.instance.SetGlobalKey(
                    $"{GlobalKeyFor(HubTier)} {start.x.ToString("0.0", inv)},{start.y.ToString("0.0", inv)},{start.z.ToString("0.0", inv)}");
                Plugin.Log.LogInfo($"[Cidade] {v1.Name} marcada como fundada nas pedras iniciais {start:F0} (sem objeto nenhum colocado pelo mod).");
            }

            // Runs only when the spawn village has not been built, a "spawn" mold exists, and the
            // start location is known. Attempts are at least 20 s apart.
            if (!ZoneSystem.instance.GetGlobalKey(ChaveSpawnFeito) && CityMold.Existe("spawn") &&
                ZoneSystem.instance.GetLocationIcon("StartTemple", out var spawnPos))
            {
                if (_nextTry.TryGetValue(-2, out float snt) && Time.time < snt) return;
                _nextTry[-2] = Time.time + 20f;
                // When the terrain height is unavailable, a dedicated server asks a client to
                // build the village. The key stays unset either way, so the next pass checks
                // again.
                if (!Ground.HeightTerreno(spawnPos, out float shg))
                {
                    if (ZNet.instance.IsDedicated()) FoundDelegate.SendVilaSpawn(spawnPos); // cliente com a malha monta
                    return;
                }
                spawnPos.y = shg;
                int n = CityMold.Aplicar("spawn", null, spawnPos, Quaternion.identity, out string serror);
                // On a mold error the key is not set, so the build is tried again.
                if (serror != null) { Plugin.Log.LogWarning("[Cidade] vila do spawn nao construida: " + serror); return; }
                ZoneSystem.instance.SetGlobalKey(ChaveSpawnFeito);
                Plugin.Log.LogInfo($"[Cidade] vila do spawn construida pelo molde em {spawnPos:F0}: {n} objeto(s).");
            }

            // Runs on every pass that gets this far, so untagged merchants that load later are
            // also removed.
            RemoveMercadorDoSpawn();

            // Destranca a construcao dentro dos interiores (chave global DungeonBuild).
            if (CityInterior.Habilitado && ZoneSystem.instance != null && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.DungeonBuild))
            {
                ZoneSystem.instance.SetGlobalKey(GlobalKeys.DungeonBuild);
                Plugin.Log.LogInfo("[Oficina] chave global 'DungeonBuild' ligada: da para construir dentro de interior.");
            }
        }

        // Derruba os moradores e os guardas presos ao tier.
        internal static int RemoveTudoDoTier(int tier)
        {
            // Destroys every loaded object tagged with the tier, either as a resident or as a
            // guard, with no distance limit. Objects that are not loaded are untouched.
            if (ZNetScene.instance == null) return 0;
            int removidos = 0;
            foreach (var view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (view == null || !view.IsValid()) continue;
                var zdo = view.GetZDO();
                if (zdo.GetInt(ZdoCity, 0) != tier && zdo.GetInt("mmo_guard", 0) != tier) continue;
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
                removidos++;
            }
            return removidos;
        }

        // Remove o mercador avulso (fora de cidade); quem atende no spawn e a vila.
        internal static void RemoveMercadorDoSpawn()
        {
            // Destroys loaded traders flagged "mmo_merchant" that carry no city tier. When any are
            // removed, it sets the "mmo_merchant_spawned" global key.
            if (ZNetScene.instance == null || ZoneSystem.instance == null) return;
            int removidos = 0;
            foreach (var trader in Object.FindObjectsByType<Trader>(FindObjectsSortMode.None))
            {
                if (trader == null) continue;
                var view = trader.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                var zdo = view.GetZDO();
                if (!zdo.GetBool("mmo_merchant", false)) continue;
                if (zdo.GetInt(ZdoCity, 0) > 0) continue; // quem é da cidade fica
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(trader.gameObject);
                removidos++;
            }
            if (removidos > 0)
            {
                ZoneSystem.instance.SetGlobalKey("mmo_merchant_spawned");
                Plugin.Log.LogInfo($"[Cidade] {removidos} mercador(es) avulso(s) do spawn removido(s); quem atende ali e a vila.");
            }
        }

        // Remove peças do mod e portais, no raio, de qualquer tier (para reconstruir limpo).
        internal static int Demole(int tier, Vector3 centro, float raio)
        {
            if (ZNetScene.instance == null) return 0;
            int removidos = 0;
            foreach (var view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (view == null || !view.IsValid()) continue;
                var zdo = view.GetZDO();
                bool indal = zdo.GetBool(ZdoPiece, false) || (zdo.GetBool(ZdoPortal, false) || zdo.GetInt(ZdoCity, 0) == tier) || zdo.GetInt("mmo_guard", 0) == tier;
                if (!indal) continue;
                if (PlanoDist(view.transform.position, centro) > raio) continue;
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
                removidos++;
            }
            return removidos;
        }

        /// <summary>
        /// Writes the founded key with the room centre from Spawn, not the altar. Centre (512.34,
        /// 40.06, -87.21) is stored as "512.3,40.1,-87.2". Writing the current layout version stops
        /// AtualizaTracado from rebuilding a fresh city unless its piece count is off.
        /// </summary>
        internal static bool Found(CityDef def, Vector3 altar, Player messageTo, out string error)
        {
            if (Spawn(def, altar, out error, out var centerOut))
            {
                ZoneSystem.instance.SetGlobalKey(GlobalKeyFor(def.Tier) + " " + centerOut.x.ToString("0.0", CultureInfo.InvariantCulture) + "," + centerOut.y.ToString("0.0", CultureInfo.InvariantCulture) + "," + centerOut.z.ToString("0.0", CultureInfo.InvariantCulture));
                // registra o tracado versionado da cidade
                ZoneSystem.instance.SetGlobalKey(TracadoKeyFor(def.Tier) + " " + TracadoVersion);
                // A success clears the failure log id, so a later failure for this tier is
                // reported again.
                _loggedMissing.Remove(1000 + def.Tier);
                SpawnVillage.LiberaPortal(def);
                if (messageTo != null) messageTo.Message(MessageHud.MessageType.Center, def.Name + " foi fundada!");
                return true;
            }
            return false;
        }
        // True = montou. False = tentar de novo num proximo tick.
        static bool Spawn(CityDef def, Vector3 altar, out string error, out Vector3 centerOut)
        {
            // Each step that fails returns false with a reason, and ServerTick then retries after
            // 20 s. The hub tier is always refused.
            error = null;
            centerOut = Vector3.zero;

            if (def.Tier == 1)
            {
                error = "o tier 1 nao e cidade: o ponto de renascimento e a vila inicial";
                return false;
            }

            if (!CityInterior.BolsoDoAltar(altar, out var oficina))
            {
                error = $"altar do tier {def.Tier} invalido para ancorar a sala";
                return false;
            }
            // The room is built from the altar pocket. Its centre becomes the city centre and is
            // passed back through centerOut.
            if (!CityInterior.GaranteSala(oficina, out var center, out string eror))
            {
                error = "sala da cidade nao construida: " + eror;
                return false;
            }
            centerOut = center;
            // The "cidade" mold is applied at the room centre with the altar passed along. Without
            // the mold, the room stays empty but founding still succeeds.
            int mP = CityMold.Existe("cidade") ? CityMold.Aplicar("cidade", def, center, Quaternion.identity, out _, altar) : 0;
            if (!CityMold.Existe("cidade")) Plugin.Log.LogWarning($"[Cidade] {def.Name}: a sala nasceu VAZIA -- nao ha molde 'cidade' salvo.");
            // Guards are placed even when no mold was applied.
            CityGuards.EnsureGuards(center, def.Tier, def);
            Plugin.Log.LogInfo($"[Cidade] {def.Name} fundada na sala em {center:F0}: {mP} objeto(s) do molde.");
            return true;
        }

        /// <summary>
        /// Remove so a VEGETACAO natural do circulo (e as rochas, se pedido), deixando o resto intacto.
        /// </summary>
        internal static int ClearVegetation(Vector3 center, float radius, bool rocks)
        {
            // Within the horizontal radius, this skips mod pieces, characters, items, containers,
            // traders and portals. It destroys trees, logs, pickables and destructibles, and mine
            // rocks only when rocks is true.
            if (ZNetScene.instance == null) return 0;
            int removidos = 0;
            foreach (var view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (view == null || !view.IsValid()) continue;
                if (PlanoDist(view.transform.position, center) > radius) continue;
                if (view.GetZDO().GetBool(ZdoPiece, false)) continue;
                var go = view.gameObject;
                if (go.GetComponent<Character>() != null || go.GetComponent<ItemDrop>() != null ||
                    go.GetComponent<Container>() != null || go.GetComponent<Trader>() != null ||
                    go.GetComponent<TeleportWorld>() != null || go.GetComponent<Teleport>() != null) continue;
                bool tree = go.GetComponent<TreeBase>() != null || go.GetComponent<TreeLog>() != null ||
                            go.GetComponent<Pickable>() != null || go.GetComponent<Destructible>() != null;
                bool rock = rocks && (go.GetComponent<MineRock>() != null || go.GetComponent<MineRock5>() != null);
                if (!tree && !rock) continue;
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(go);
                removidos++;
            }
            return removidos;
        }

        // ===== ALTURA DO CHAO =====
        // Dentro da area nivelada vale a altura do centro; fora, a do terreno.
        internal static float GroundY(Vector3 pos, out bool ok)
        {
            // Within LevelRadius minus 1 m, horizontally, the centre's height is used. With radius
            // 20, a point 18 m away gets LevelCenter.y, while one 19.5 m away gets the terrain
            // height.
            if (LevelRadius > 0f && Vector2.Distance(new Vector2(pos.x, pos.z), new Vector2(LevelCenter.x, LevelCenter.z)) <= LevelRadius - 1f)
            {
                ok = true;
                return LevelCenter.y;
            }
            // ok is false when the terrain height is unavailable, and pos.y is returned unchanged.
            // Spawning callers then skip placement.
            ok = Ground.HeightTerreno(pos, out float h);
            return ok ? h : pos.y;
        }

        internal static float GroundY(Vector3 pos)
        {
            float y = GroundY(pos, out bool ok);
            if (ok) return y;
            // Never reports failure. It tries Ground.Height as a second source and keeps pos.y
            // only when both fail.
            return Ground.Height(pos, out float h) ? h : pos.y;
        }

        // ===== NPCS E PECAS =====
        internal static void SpawnCityNpc(GameObject prefab, Vector3 pos, Vector3 lookAt, int tier, string role, string name)
        {
            // The NPC faces lookAt on the horizontal plane. If the two points are less than about
            // 0.1 m apart, it keeps the identity rotation. No ground snapping is done here.
            Vector3 olhar = lookAt - pos;
            olhar.y = 0f;
            Quaternion rot = olhar.sqrMagnitude > 0.01f ? Quaternion.LookRotation(olhar.normalized) : Quaternion.identity;
            var go = Object.Instantiate(prefab, pos, rot);
            var view = go.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                Plugin.Log.LogWarning($"[Cidade] morador '{role}': '{prefab.name}' instanciado sem ZNetView valido.");
                return;
            }
            var zdo = view.GetZDO();
            // The tier and role tags are what CityTierOf, RoleOf, AlinhaMoradores and
            // DiscoverNearby later recognise. The Persistent flag keeps the NPC in the saved
            // world.
            zdo.Set(ZdoCity, tier);
            zdo.Set(ZdoRole, role);
            zdo.Persistent = true;
            var trader = go.GetComponent<Trader>();
            if (trader != null) trader.m_name = name;
        }

        /// <summary>
        /// Same as SpawnCityNpc, except the position is first moved to GroundY, and an invalid view
        /// returns without logging.
        /// </summary>
        private static void SpawnNpc(GameObject prefab, Vector3 pos, Vector3 lookAt, int tier, string role, string name)
        {
            pos.y = GroundY(pos);
            Vector3 olhar = lookAt - pos;
            olhar.y = 0f;
            Quaternion rot = olhar.sqrMagnitude > 0.01f ? Quaternion.LookRotation(olhar.normalized) : Quaternion.identity;
            var go = Object.Instantiate(prefab, pos, rot);
            var view = go.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            var zdo = view.GetZDO();
            zdo.Set(ZdoCity, tier);
            zdo.Set(ZdoRole, role);
            zdo.Persistent = true;
            var trader = go.GetComponent<Trader>();
            if (trader != null) trader.m_name = name;
        }

        /// <summary>
        /// Public entry point for SpawnPiece, with the same snapping behaviour.
        /// </summary>
        internal static void SpawnCityPiece(string prefabName, Vector3 pos, Quaternion rot, bool snapGround = true)
        {
            SpawnPiece(prefabName, pos, rot, snapGround);
        }

        private static void SpawnPiece(string prefabName, Vector3 pos, Quaternion rot, bool snapGround = true)
        {
            // An unknown prefab name is logged and nothing is placed.
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("[Cidade] peca '" + prefabName + "' nao encontrada.");
                return;
            }
            if (snapGround)
            {
                // With snapping on, a piece is placed only where GroundY reports a height.
                // Unloaded terrain means no piece rather than a piece at the wrong height.
                pos.y = GroundY(pos, out bool ok);
                if (!ok)
                {
                    Plugin.Log.LogWarning($"[Cidade] peca '{prefabName}' nao colocada em {pos:F1}: terreno ainda nao carregado.");
                    return;
                }
            }
            var view = Object.Instantiate(prefab, pos, rot).GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                view.GetZDO().Persistent = true;
                // Persistent keeps the piece in the save, and the ZdoPiece flag lets the ground
                // settling, demolition and city-piece checks find it.
                view.GetZDO().Set(ZdoPiece, true);
            }
        }

        // Procura em aneis em volta do altar o ponto mais plano e seco, longe do spawn.
        internal static Vector3? FindFlatSpot(Vector3 altar, float minR, float maxR)
        {
            // Searches 48 directions, 7.5° apart, on rings every 15 m from minR to maxR. With minR
            // 30 and maxR 60 that is rings at 30, 45 and 60 m, or 144 candidates. It returns null
            // when no candidate passes.
            Vector3? best = null;
            float bestScore = float.MaxValue;
            Vector3? spawn = null;
            if (ZoneSystem.instance.FindClosestLocation("StartTemple", altar, out var start)) spawn = start.m_position;
            // A negative keep-away distance is treated as 0.
            float longe = Mathf.Max(0f, ModConfig.CityKeepAwayFromSpawn.Value);
            for (int a = 0; a < 48; a++)
            {
                float ang = a / 48f * Mathf.PI * 2f;
                for (float r = minR; r <= maxR; r += 15f)
                {
                    Vector3 p = altar + new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r);
                    if (spawn.HasValue && Vector2.Distance(new Vector2(p.x, p.z), new Vector2(spawn.Value.x, spawn.Value.z)) < longe) continue;
                    // A candidate must have a known height of at least 31.5.
                    if (!Ground.Height(p, out float h) || h < 31.5f) continue;
                    float soma = 0f;
                    int amostras = 0, agua = 0;
                    bool falhou = false;
                    for (int dx = -1; dx <= 1 && !falhou; dx++)
                    {
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            // Samples a 3×3 grid 5 m apart, centre included. Any unknown height
                            // rejects the candidate, and samples below 31 count as water.
                            if (!Ground.Height(p + new Vector3(dx * 5f, 0f, dz * 5f), out float hh)) { falhou = true; break; }
                            if (hh < 31f) agua++;
                            soma += Mathf.Abs(hh - h);
                            amostras++;
                        }
                    }
                    if (falhou || amostras == 0 || agua > 2) continue;
                    // The score is the mean height deviation plus 1.5 per water sample, and the
                    // lowest wins. A deviation sum of 4.5 over 9 samples with one water sample
                    // scores 0.5 + 1.5 = 2.0. More than two water samples reject the candidate.
                    float score = soma / amostras + agua * 1.5f;
                    if (score < bestScore) { bestScore = score; best = p; }
                }
            }
            return best;
        }

        // ===== DESCOBERTA, ZONA SEGURA E PORTAIS =====
        private static void DiscoverNearby(Player player)
        {
            // Walks the list backwards so that RemoveAt drops destroyed traders without skipping
            // the next entry.
            Vector3 pos = player.transform.position;
            for (int i = LoadedMerchants.Count - 1; i >= 0; i--)
            {
                var t = LoadedMerchants[i];
                if (t == null) { LoadedMerchants.RemoveAt(i); continue; }
                // Traders within 120 m count. A city is discovered once per player, and this adds
                // a checked map pin and a centre-screen message.
                if (Vector3.Distance(pos, t.transform.position) > 120f) continue;
                int tier = CityTierOf(t);
                var def = ByTier(tier);
                if (def == null || IsDiscovered(player, tier)) continue;
                MarkDiscovered(player, tier);
                try { Minimap.instance?.AddPin(t.transform.position, Minimap.PinType.Icon1, def.Name, true, false); } catch { }
                player.Message(MessageHud.MessageType.Center, "Voce descobriu " + def.Name);
            }
        }

        /// <summary>
        /// Registers a trader once and gives it a safe zone. A repeat call for the same trader adds
        /// nothing to the list.
        /// </summary>
        internal static void OnMerchantLoaded(Trader t)
        {
            if (!LoadedMerchants.Contains(t)) LoadedMerchants.Add(t);
            CreateSafeZone(t);
        }

        private static void CreateSafeZone(Trader t)
        {
            // The child's name is the guard against duplicates, so calling this again for the same
            // trader adds no second zone.
            if (!ModConfig.CitySafeZone.Value || t.transform.Find("MMO_CitySafeZone") != null) return;
            var zona = new GameObject("MMO_CitySafeZone");
            // The object stays inactive while the trigger and effect area are added and set up,
            // and is then activated. The radius is never below 10.
            zona.SetActive(false);
            zona.transform.SetParent(t.transform, false);
            zona.transform.localPosition = Vector3.zero;
            var esfera = zona.AddComponent<SphereCollider>();
            esfera.isTrigger = true;
            esfera.radius = Mathf.Max(10f, ModConfig.CitySafeRadius.Value);
            zona.AddComponent<EffectArea>().m_type = EffectArea.Type.NoMonsters;
            zona.SetActive(true);
        }

        /// <summary>
        /// True only for tagged mod pieces outside the workshop, according to
        /// CityInterior.EhOficina.
        /// </summary>
        public static bool IsCityPiece(Component c)
        {
            var view = c?.GetComponent<ZNetView>();
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null || !zdo.GetBool(ZdoPiece, false)) return false;
            return !CityInterior.EhOficina(c.transform.position);
        }

        /// <summary>
        /// Portals are placed only when the config allows it. Each portal gets the tag
        /// "mmo_city_&lt;tier&gt;", so the hub's portal for a tier and that city's own portal share
        /// a tag.
        /// </summary>
        private static void SpawnPortals(CityDef def, Vector3 center)
        {
            if (!ModConfig.CityPortals.Value) return;
            var prefab = ZNetScene.instance.GetPrefab("portal_wood");
            if (prefab == null)
            {
                Plugin.Log.LogWarning("[Cidade] prefab 'portal_wood' nao encontrado.");
                return;
            }
            if (def.Tier == HubTier)
            {
                // Na vila: um portal para cada cidade, em leque atras do centro.
                int total = Defs.Length - 1;
                int i = 0;
                foreach (var d in Defs)
                {
                    if (d.Tier == HubTier) continue;
                    // The hub has a fan of portals behind its centre, one per city, 25° apart and
                    // 13 m out. With 7 cities, i runs from 0 to 6, giving angles 180 + (i − 3)·25,
                    // from 105° to 255°. LookRotation(-off) turns each portal to face the centre.
                    float ang = 180f + (i - (total - 1) / 2f) * 25f;
                    Vector3 off = Quaternion.Euler(0f, ang, 0f) * Vector3.forward * 13f;
                    SpawnPortal(prefab, center + off, Quaternion.LookRotation(-off), "mmo_city_" + d.Tier, "Portal: " + d.Name);
                    i++;
                }
                return;
            }
            // A city gets a single portal 10 m behind its centre, facing the centre and labelled
            // with the hub's name.
            Vector3 atras = Vector3.back * 10f;
            SpawnPortal(prefab, center + atras, Quaternion.LookRotation(-atras), "mmo_city_" + def.Tier, "Portal: " + ByTier(HubTier)?.Name);
        }

        /// <summary>
        /// Returns null only when ground snapping fails. If the view is invalid, the object is
        /// returned without tags.
        /// </summary>
        internal static GameObject SpawnPortal(GameObject prefab, Vector3 pos, Quaternion rot, string tag, string label, bool snapGround = true)
        {
            if (snapGround)
            {
                pos.y = GroundY(pos, out bool ok);
                if (!ok)
                {
                    Plugin.Log.LogWarning($"[Cidade] portal '{tag}' nao colocado em {pos:F1}: terreno ainda nao carregado.");
                    return null;
                }
            }
            var go = Object.Instantiate(prefab, pos, rot);
            var view = go.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return go;
            var zdo = view.GetZDO();
            zdo.Persistent = true;
            zdo.Set(ZdoPiece, true);
            // Besides the piece and portal flags, the game's tag field gets the pairing tag, and
            // the tag author is set to an empty string.
            zdo.Set(ZdoPortal, true);
            zdo.Set(ZDOVars.s_tag, tag);
            zdo.Set(ZDOVars.s_tagauthor, "");
            Plugin.Log.LogInfo($"[Cidade] {label} ({tag}) em {pos}.");
            return go;
        }
    }
}
