using System.Collections.Generic;
using System.Text;
using ValheimMMO.Cities;
using ValheimMMO.Config;
using UnityEngine;

namespace ValheimMMO.Raids
{
    /// <summary>
    /// Constrói o INTERIOR AUTORAL de uma masmorra a partir de pedra nua: código Valheim puro
    /// (ZNetScene + ZNetView + persistência), uma placa de pedra por piso ao longo de toda a galeria e
    /// paredes retas por cima, com portões entre as salas e portais de retorno nas pontas.
    /// Tudo federado à zona: restart recoloca no lugar e sai no mapa.
    /// </summary>
    internal static class RaidBuilder
    {
        /// <summary>Cota de altura do interior.</summary>
        public const float InteriorY = 2600f;

        /// <summary>Uma passagem da galeria.</summary>
        internal sealed class GateSpot
        {
            public Vector3 Pos;
            public char Kind;
            public int Ref;
            public float Yaw;
            public float Width;
        }

        internal sealed class Layout
        {
            public Vector3 Entry;          // spawn do jogador (salão da entrada)
            public Bounds Box;             // caixa que envolve o interior
            public int Pieces;
            public readonly List<Vector3> Packs = new List<Vector3>();
            public readonly List<Vector3> Bosses = new List<Vector3>();
            public readonly List<float> PackRadius = new List<float>();
            public readonly List<GateSpot> Gates = new List<GateSpot>();
        }

        private static int _pieces;

        /// <summary>
        /// Portão de passagem: duas folhas de portão de metal (ou de madeira escura), pilares de pedra com tocha
        /// acesa no topo e, com <paramref name="mouthWidth"/>, colunas de pedra 1x1 fechando a boca; sem ela,
        /// as frentes são seladas por <see cref="SealGateSides"/>. Devolve os ZDOs colocados.
        /// </summary>
        internal static List<ZDOID> BuildGateAt(RaidDef def, Vector3 anchor, int gateIx, char kind = 'b', float yaw = 0f, float mouthWidth = 0f)
        {
            List<ZDOID> ids = new List<ZDOID>();
            GameObject gate = ZNetScene.instance.GetPrefab("flametal_gate") ?? ZNetScene.instance.GetPrefab("darkwood_gate");
            if (gate == null) return ids;
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            Vector3 Side(float t) => anchor + rot * new Vector3(t, 0f, 0f);
            void Mark(GameObject go)
            {
                ZNetView nv = go.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return;
                ZDO z = nv.GetZDO();
                z.Persistent = true;
                z.Set("mmo_city_piece", true);
                z.Set("mmo_raid", def.Id);
                z.Set("mmo_raid_gate", gateIx + 1);
                ids.Add(z.m_uid);
            }

            // meia largura da folha medida no próprio prefab (2 m se não der para medir)
            HollowKit.Shape shape = HollowKit.Measure(gate.name);
            float gw = shape.Valid ? shape.Local.size.x : 2f;
            float gc = shape.Valid ? shape.Local.center.x : 0f;
            float half = Mathf.Clamp(gw * 0.5f - gc, 0.5f, 6f);
            Mark(UnityEngine.Object.Instantiate(gate, Side(-half), Quaternion.Euler(0f, yaw + 180f, 0f)));
            Mark(UnityEngine.Object.Instantiate(gate, Side(half), Quaternion.Euler(0f, yaw, 0f)));

            // pilares de 6 m nos dois lados, com tocha abastecida no topo
            GameObject pillar = ZNetScene.instance.GetPrefab("stone_pillar");
            GameObject torch = ZNetScene.instance.GetPrefab(def.Torch);
            if (pillar != null)
            {
                foreach (float side in new[] { -(half + 0.5f), half + 0.5f })
                {
                    for (int k = 0; k < 3; k++)
                        Mark(UnityEngine.Object.Instantiate(pillar, Side(side) + new Vector3(0f, k * 2f, 0f), rot));
                    if (torch != null)
                    {
                        GameObject t = UnityEngine.Object.Instantiate(torch, Side(side) + new Vector3(0f, 6f, 0f), rot);
                        ZNetView tnv = t.GetComponent<ZNetView>();
                        if (tnv != null && tnv.IsValid()) tnv.GetZDO().Set(ZDOVars.s_fuel, 9999f);
                        Mark(t);
                    }
                }
            }

            if (mouthWidth > 0.1f)
            {
                GameObject stone = ZNetScene.instance.GetPrefab("stone_wall_1x1");
                if (stone != null)
                {
                    int cols = Mathf.Clamp(Mathf.CeilToInt(mouthWidth / 2f) + 2, 3, 16);
                    float start = half + 1.5f;
                    for (int c = 0; c < cols; c++)
                        foreach (float dir in new[] { -1f, 1f })
                            for (int r = 0; r < 7; r++)
                                Mark(UnityEngine.Object.Instantiate(stone, Side(dir * (start + c)) + new Vector3(0f, r, 0f), rot));
                }
            }
            else
            {
                SealGateSides(def, anchor, gateIx, ids);
            }
            return ids;
        }

        /// <summary>Sela as frentes de um portão com pedra 1x1 onde a linha da parede não tem peça (grid 1 m).</summary>
        internal static int SealGateSides(RaidDef def, Vector3 anchor, int gateIx, List<ZDOID> ids)
        {
            GameObject wall = ZNetScene.instance.GetPrefab("stone_wall_1x1");
            if (wall == null || ZDOMan.instance == null) return 0;
            int rows = Mathf.Max(1, (def.WallRows - 1) * 2);
            const int halfX = 16;
            bool[,] cov = new bool[halfX * 2, rows];
            int lo = int.MaxValue;
            int hi = int.MinValue;

            List<ZDO> objs = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(anchor), new SimulationDistance(1, 0, true), objs, new List<ZDO>());
            StringBuilder peek = new StringBuilder();
            int hits = 0, unknown = 0;
            foreach (ZDO z in objs)
            {
                if (z == null) continue;
                Vector3 p = z.GetPosition();
                if (Mathf.Abs(p.z - anchor.z) > 0.6f) continue; // só a linha do portão
                float along = p.x - anchor.x;
                if (Mathf.Abs(along) > halfX - 1) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                if (prefab == null || !PieceSize(def, prefab.name, out float w, out float h, out bool isWall))
                {
                    if (prefab != null && z.GetBool("mmo_city_piece", false))
                    {
                        unknown++;
                        if (peek.Length < 600) peek.Append(" ?").Append(prefab.name).Append("@").Append(along.ToString("0.0"));
                    }
                    continue; // peça desconhecida não conta
                }
                float yaw = z.GetRotation().eulerAngles.y * Mathf.Deg2Rad;
                float across = Mathf.Abs(Mathf.Cos(yaw));
                float along2 = w * across + 0.5f * Mathf.Abs(Mathf.Sin(yaw)); // o 0,5 é a espessura da peça
                if (across < 0.7f) isWall = false; // peça girada não define a extensão da parede
                hits++;
                if (peek.Length < 600) peek.Append(" ").Append(prefab.name).Append("@").Append(along.ToString("0.0"))
                    .Append(",").Append((p.y - anchor.y).ToString("0.0")).Append(across < 0.7f ? "r" : "");
                float y = p.y - anchor.y;
                int a = Mathf.FloorToInt(along - along2 / 2f + 0.01f);
                int b = Mathf.CeilToInt(along + along2 / 2f - 0.01f) - 1;
                int r0 = Mathf.FloorToInt(y + 0.01f);
                int r1 = Mathf.CeilToInt(y + h - 0.01f) - 1;
                for (int c = a; c <= b; c++)
                    for (int rr = r0; rr <= r1; rr++)
                        if (c >= -halfX && c < halfX && rr >= 0 && rr < rows) cov[c + halfX, rr] = true;
                if (isWall)
                {
                    if (a < lo) lo = a;
                    if (b > hi) hi = b;
                }
            }
            if (lo == int.MaxValue)
            {
                // laudo: nenhuma parede reconhecida na linha
                Plugin.Log.LogWarning($"[Raid] {def.Name}: portao {gateIx + 1} em {anchor}: NENHUMA parede " + $"reconhecida na linha (|dz|<0,6 m); {unknown} peca(s) desconhecida(s):{peek}");
                return 0;
            }

            int closed = 0;
            for (int x = Mathf.Max(lo, -halfX); x <= Mathf.Min(hi, halfX - 1); x++)
            {
                float ox = x + 0.5f;
                if (Mathf.Abs(ox) < 2f) continue; // no vão do portão não vai pedra
                for (int ry = 0; ry < rows; ry++)
                {
                    if (cov[x + halfX, ry]) continue;
                    Vector3 sp = anchor + new Vector3(ox, ry, 0f);
                    GameObject go = UnityEngine.Object.Instantiate(wall, sp, Quaternion.identity);
                    ZNetView nv = go.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid()) continue;
                    ZDO zz = nv.GetZDO();
                    zz.Persistent = true;
                    zz.Set("mmo_city_piece", true);
                    zz.Set("mmo_raid", def.Id);
                    zz.Set("mmo_raid_gate", gateIx + 1);
                    ids.Add(zz.m_uid);
                    closed++;
                }
            }
            // laudo: quantas peças a linha tinha e até onde a parede ia
            Plugin.Log.LogInfo($"[Raid] {def.Name}: portao {gateIx + 1} em {anchor}: {hits} peca(s) na linha, " + $"parede de {lo} a {hi + 1} m, {unknown} desconhecida(s), {closed} pedra(s) 1x1 colocada(s).{peek}");
            return closed;
        }

        private static bool PieceSize(RaidDef def, string prefab, out float w, out float h, out bool isWall)
        {
            isWall = true;
            if (prefab == def.WallPiece) { w = def.WallStep; h = 2f; return true; }
            switch (prefab)
            {
                case "stone_wall_4x2": w = 4f; h = 2f; return true;
                case "stone_wall_2x1": w = 2f; h = 1f; return true;
                case "stone_wall_1x1": w = 1f; h = 1f; return true;
                case "woodwall": case "blackmarble_2x2x2": case "Piece_grausten_wall_2x2":
                    w = 2f; h = 2f; return true;
                case "stone_pillar": w = 1f; h = 2f; isWall = false; return true;
                case "flametal_gate": case "darkwood_gate": w = 2f; h = 4f; isWall = false; return true;
                default: w = h = 0f; isWall = false; return false;
            }
        }

        /// <summary>Peça federada à zona.</summary>
        private static void P(string prefab, Vector3 pos, float rotY)
        {
            CitySystem.SpawnCityPiece(prefab, pos, Quaternion.Euler(0f, rotY, 0f), false);
            _pieces++;
        }

        // ------------------- pórtico de retorno no mundo ------------------------
        /// <summary>
        /// Pórtico da masmorra no chão do mundo: piso 3x3 de pedra, dois pilares com arco, estandarte do tier,
        /// duas tochas e o portal de retorno no centro, virado para <paramref name="yaw"/>.
        /// </summary>
        internal static void BuildGate(RaidDef def, Vector3 center, float yaw)
        {
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            Vector3 R(Vector3 local) => center + rot * local;
            center.y = CitySystem.GroundY(center);
            _pieces = 0;

            for (int sx = -1; sx <= 1; sx++)
                for (int sz = -1; sz <= 1; sz++)
                    P("stone_floor", R(new Vector3(sx * 4f, -0.4f, sz * 4f)), yaw);

            foreach (float side in new[] { -3.5f, 3.5f })
            {
                P("stone_pillar", R(new Vector3(side, 0f, 0f)), yaw);
                P("stone_pillar", R(new Vector3(side, 2f, 0f)), yaw);
                P("stone_arch", R(new Vector3(side * 0.5f, 4f, 0f)), yaw + 90f);
            }

            // estandarte tier em frente + tochas junto dos pilares
            P(CitySystem.ByTier(def.Tier)?.Banner ?? "piece_banner01", R(new Vector3(0f, 0f, 2.6f)), yaw + 180f);
            P(def.Torch, R(new Vector3(-3.5f, 0f, -2.5f)), yaw);
            P(def.Torch, R(new Vector3(3.5f, 0f, -2.5f)), yaw);

            // portal de retorno
            GameObject portal = ZNetScene.instance.GetPrefab("portal_wood");
            if (portal != null)
                CitySystem.SpawnPortal(portal, R(new Vector3(0f, 0.1f, 0f)), rot, PortalTag(def), "Portal: " + def.Name, false);

            Plugin.Log.LogInfo($"[Raid] {def.Name}: portico construido em {center} ({_pieces} pecas).");
        }

        internal static string PortalTag(RaidDef def) { return "mmo_raid_" + def.Id; }

        // ------------------- INTERIOR AUTORAL: salas + entrada e saída ------------------
        /// <summary>Constrói o interior no <paramref name="origin"/> e devolve o mapa (entrada, caixa, pacotes e chefes).</summary>
        internal static Layout BuildInterior(RaidDef def, Vector3 origin)
        {
            // andares de parede por tipo de sala
            static int RowsFor(char kind) => kind switch
            {
                'p' => 8,
                'e' => 3,
                'b' => 20,
                _ => 25,
            };

            // kit OdinsHollow primeiro; se falhar, construtor de peças vanilla
            if (ModConfig.RaidUseHollowKit.Value && HollowKit.Installed())
            {
                Layout kit = HollowKit.BuildInterior(def, origin, 0f, false);
                if (kit != null) return kit;
                Plugin.Log.LogWarning($"[Raid] {def.Name}: kit OdinsHollow indisponivel; caindo para o construtor de pecas vanilla.");
            }

            _pieces = 0;
            Layout l = new Layout();
            // entrada 16 m, sala de pacotes 44 m, sala de chefe 56 m, sala do último chefe 68 m
            List<float> mw = new List<float>();
            List<float> mn = new List<float>();
            List<char> mk = new List<char>();
            mw.Add(16f);
            mn.Add(16f); mk.Add('e');
            for (int i = 0; i < def.Bosses.Length; i++)
            {
                bool last = i == def.Bosses.Length - 1;
                mw.Add(44f);
                mn.Add(44f);
                mk.Add('p'); // sala de pacotes
                mw.Add(last ? 68f : 56f);
                mn.Add(last ? 68f : 56f);
                mk.Add(last ? 'f' : 'b');   // sala de chefe; 'f' é a do último
            }
            string banner = CitySystem.ByTier(def.Tier)?.Banner ?? "piece_banner01";
            float cz = 0f;
            float maxW = 0f;
            for (int i = 0; i < mw.Count; i++)
            {
                float rw = mw[i];
                float rl = mn[i];
                maxW = Mathf.Max(maxW, rw);
                float mc = cz + rl / 2f;
                Vector3 rc = origin + new Vector3(0f, 0f, mc);
                int rows = RowsFor(mk[i]);
                float step = def.FloorStep;
                float top = rows * 2f;

                // UMA placa por piso sob a sala inteira
                for (float px = -rw / 2f + step / 2f; px <= rw / 2f - step / 2f + 0.01f; px += step)
                    for (float pz = cz + step / 2f; pz <= cz + rl - step / 2f + 0.01f; pz += step)
                        P(def.FloorPiece, origin + new Vector3(px, 0f, pz), 0f);
                // teto
                for (float tx = -rw / 2f + 2f; tx <= rw / 2f - 2f + 0.01f; tx += 4f)
                    for (float tz = cz + 2f; tz <= cz + rl - 2f + 0.01f; tz += 4f)
                        P("stone_floor", origin + new Vector3(tx, top, tz), 0f);
                // paredes laterais retas até WallRows
                for (float ix = cz + def.WallStep / 2f; ix <= cz + rl - def.WallStep / 2f + 0.01f; ix += def.WallStep)
                    for (int row = 0; row < Mathf.Min(def.WallRows, rows); row++)
                    {
                        P(def.WallPiece, origin + new Vector3(-rw / 2f, row * 2f, ix), 90f);
                        P(def.WallPiece, origin + new Vector3(rw / 2f, row * 2f, ix), 90f);
                    }
                // acima disso, stone_wall_4x2 até o teto
                for (float ix = cz + 2f; ix <= cz + rl - 2f + 0.01f; ix += 4f)
                    for (int row = def.WallRows; row < rows; row++)
                    {
                        P("stone_wall_4x2", origin + new Vector3(-rw / 2f, row * 2f, ix), 90f);
                        P("stone_wall_4x2", origin + new Vector3(rw / 2f, row * 2f, ix), 90f);
                    }

                // parede travessa: fechada no início da galeria, com vão entre salas, fechada no fim
                if (i == 0) BuildCrossWall(def, origin, cz, rw, rows, false);
                bool lastMon = i == mw.Count - 1;
                int nextRows = lastMon ? rows : Mathf.Max(rows, RowsFor(mk[i + 1]));
                BuildCrossWall(def, origin, cz + rl, Mathf.Max(rw, lastMon ? rw : mw[i + 1]), nextRows, !lastMon, 2f);

                // 4 tochas de chão nos cantos de cada sala; salas de 24 m ou mais ganham tocha no MEIO.
                foreach (float tx in new[] { -rw / 2f + 1.2f, rw / 2f - 1.2f })
                {
                    P(def.Torch, origin + new Vector3(tx, 0f, cz + 1.2f), 0f);
                    P(def.Torch, origin + new Vector3(tx, 0f, cz + rl - 1.2f), 0f);
                    if (rl >= 24f) P(def.Torch, origin + new Vector3(tx, 0f, cz + rl / 2f), 0f);
                }

                switch (mk[i])
                {
                    case 'e': // entrada com o portal de saída
                        l.Entry = rc + Vector3.up * 0.4f;
                        GameObject exitPortal = ZNetScene.instance.GetPrefab("portal_wood");
                        if (exitPortal != null)
                            CitySystem.SpawnPortal(exitPortal, origin + new Vector3(0f, 0.2f, cz + 3f), Quaternion.LookRotation(Vector3.forward), PortalTag(def), "Portal: saida de " + def.Name, false);
                        l.Gates.Add(new GateSpot { Pos = origin + new Vector3(0f, 0f, cz + rl), Kind = 'e' });
                        break;
                    case 'p':
                        l.Packs.Add(rc + Vector3.up * 0.4f);
                        l.Gates.Add(new GateSpot { Pos = origin + new Vector3(0f, 0f, cz + rl), Kind = 'p', Ref = l.Packs.Count - 1 });
                        break;
                    case 'b':
                    case 'f':
                        // a sala do último chefe fecha a galeria: sem portão depois dela
                        if (mk[i] == 'b')
                            l.Gates.Add(new GateSpot { Pos = origin + new Vector3(0f, 0f, cz + rl), Kind = 'b', Ref = l.Bosses.Count });
                        l.Bosses.Add(rc + Vector3.up * 0.4f);
                        // estandartes tier e tochas de chão
                        P(banner, origin + new Vector3(-rw / 2f + 0.4f, 0.2f, mc), 90f);
                        P(banner, origin + new Vector3(rw / 2f - 0.4f, 0.2f, mc), -90f);
                        P("piece_groundtorch", origin + new Vector3(-rw / 2f + 3f, 0f, mc), 0f);
                        P("piece_groundtorch", origin + new Vector3(rw / 2f - 3f, 0f, mc), 0f);
                        break;
                }
                cz += rl;
            }
            // caixa que envolve o interior
            l.Box = new Bounds(origin + new Vector3(0f, 26f, cz / 2f), new Vector3(maxW + 8f, 68f, cz + 8f));
            l.Pieces = _pieces;
            Plugin.Log.LogInfo($"[Raid] {def.Name}: interior autoral construido em {origin} ({mw.Count} salas, {_pieces} pecas, {cz:0} m).");
            return l;
        }

        private static void BuildCrossWall(RaidDef def, Vector3 origin, float z, float w, int rows, bool doorway, float halfGap = 4f)
        {
            float step = def.WallStep;
            float gap = halfGap;
            for (float px = -w / 2f + step / 2f; px <= w / 2f - step / 2f + 0.01f; px += step)
                for (int row = 0; row < Mathf.Min(def.WallRows, rows); row++)
                {
                    if (doorway && row < def.WallRows - 1 && Mathf.Abs(px) < halfGap + step / 2f - 0.01f)
                        gap = Mathf.Max(gap, Mathf.Abs(px) + step / 2f); // o vão real segue o passo da parede
                    else
                        P(def.WallPiece, origin + new Vector3(px, row * 2f, z), 0f);
                }
            if (doorway && gap > halfGap + 0.01f)
            {
                // preenche com pedra 1x1 o que o vão abriu além de halfGap
                int h = (Mathf.Min(def.WallRows, rows) - 1) * 2;
                for (int px = Mathf.CeilToInt(gap - halfGap), c = 0; c < px; c++)
                    foreach (float dx in new[] { -1f, 1f })
                        for (int r = 0; r < h; r++)
                            P("stone_wall_1x1", origin + new Vector3(dx * (halfGap + 0.5f + c), r * 1f, z), 0f);
            }
            for (float px = -w / 2f + 2f; px <= w / 2f - 2f + 0.01f; px += 4f)
                for (int row = def.WallRows; row < rows; row++)
                    P("stone_wall_4x2", origin + new Vector3(px, row * 2f, z), 0f);
        }
    }
}
