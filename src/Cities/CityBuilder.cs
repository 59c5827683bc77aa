/*
 * Builds settlements out of in-game build pieces, following a text plan of named templates and
 * layouts. Reload parses the built-in plan and then the optional config file into the static
 * template and layout dictionaries, and Ensure runs it lazily on first use. BuildVillage picks the
 * layout for a tier (falling back to "all"), places each building through BuildTemplate and then
 * the fence ring through BuildFence, with PaletteFor turning generic tokens into tier-specific
 * prefabs. Every piece goes through Place, which marks its ZDO so the counting, cleanup and
 * test-clear methods can later find pieces by scanning loaded ZNetView objects. Measured pivot
 * heights and widths are cached per prefab name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;
using ValheimMMO.Config;

namespace ValheimMMO.Cities
{
    /// <summary>
    /// Ferramenta para gerar a cidade com pecas de construcao do jogo.
    ///
    /// Modelo em tres camadas:
    ///
    ///  1. PROTOTIPO (template) &mdash; a casa eh UM objeto, uma lista de pecas com
    ///     deslocamentos em metros e angulo em grau.
    ///  2. LAYOUT   &mdash; quais prototipos vao na cidade, onde, e o raio do cercado.
    ///  3. PALETA POR TIER &mdash; os mesmos prototipos saem de madeira no tier 1, de
    ///     pedra nos tiers 2 e 4, e de blackmarble no 6.
    ///
    /// Cada peca nasce com o ZDO persistente e marcada como peca da cidade.
    /// </summary>
    internal static class CityBuilder
    {
        /// <summary>
        /// ZDO key set only when Place runs with test true; ClearTest removes only pieces carrying
        /// it, whatever their kind.
        /// </summary>
        public const string ZdoTest = "mmo_city_test";

        // Um prototipo = lista de linhas: <peca> <dx> <dy> <dz> [girodeg]
        // dx/dy/dz em metros, a partir da origem do proprio prototipo.
        private const string BuiltinPlans = @"
# ---------- template casa (4x4, porta na frente = -z) ----------
template casa
floor  -1 0 -1 0
floor   1 0 -1 0
floor  -1 0  1 0
floor   1 0  1 0
wall   -1 0 -2 0
door    1 0 -2 0
wall   -1 0  2 180
wall    1 0  2 180
wall   -2 0 -1 90
wall   -2 0  1 90
wall    2 0 -1 270
wall    2 0  1 270
roof    2 2 -1 270
roof    2 2  1 270
roof   -2 2 -1 90
roof   -2 2  1 90
ridge   0 4  0 0
gable  -1 2 -2 0
gable   1 2 -2 180
gable  -1 2  2 180
gable   1 2  2 0
chest   1 0.1  1 180
rug    -1 0.1  0 0
torch  -1.6 0 -2.6 0

# ---------- template salao (8x6, porta na frente) ----------
template salao
floor  -3 0 -2 0
floor  -1 0 -2 0
floor   1 0 -2 0
floor   3 0 -2 0
floor  -3 0  0 0
floor  -1 0  0 0
floor   1 0  0 0
floor   3 0  0 0
floor  -3 0  2 0
floor  -1 0  2 0
floor   1 0  2 0
floor   3 0  2 0
wall   -3 0 -3 0
wall   -1 0 -3 0
door    1 0 -3 0
wall    3 0 -3 0
wall   -3 0  3 180
wall   -1 0  3 180
wall    1 0  3 180
wall    3 0  3 180
wall   -4 0 -2 90
wall   -4 0  0 90
wall   -4 0  2 90
wall    4 0 -2 270
wall    4 0  0 270
wall    4 0  2 270
roof    4 2 -2 270
roof    4 2  0 270
roof    4 2  2 270
roof    2 4 -2 270
roof    2 4  0 270
roof    2 4  2 270
roof   -4 2 -2 90
roof   -4 2  0 90
roof   -4 2  2 90
roof   -2 4 -2 90
roof   -2 4  0 90
roof   -2 4  2 90
ridge   0 6  0 0
gable  -3 2 -3 0
wall   -1 2 -3 0
wall    1 2 -3 0
gable   3 2 -3 180
gable  -1 4 -3 0
gable   1 4 -3 180
gable  -3 2  3 180
wall   -1 2  3 180
wall    1 2  3 180
gable   3 2  3 0
gable  -1 4  3 180
gable   1 4  3 0
chest   3 0.1  2 180
chest  -3 0.1  2 180
rug     0 0.1  0 0
torch  -1.6 0 -3.6 0
torch   3.6 0 -3.6 0

# ---------- layout padrao (todas as cidades): so o cercado, portao a leste ----------
# Decisao do Meldara (07/09): casas ficam de fora, o cercado ja basta.
# Para ter casas, descomente as linhas 'building' (ou use mmo_cityplan export).
layout all
# building casa   0  11   180
# building casa  -9   6.5 125
# building casa   9   6.5 235
# building salao -11 -2   90
fence 15 90
";

        // --- FORMATO: templates com nome ---
        //
        // template <nome>        # um PROTOTIPO
        // ... pecas em metros: <token> <dx> <dy> <dz> [girodeg] ...
        // layout <nome>          # quais prototipos vao na cidade, e onde
        // building <tpl> <x> <z> <girodeg>
        // fence <raio> [giroportao] # cercado + portao ao redor da cidade

        static Dictionary<string, List<Placement>> _templates;
        /// <summary>
        /// Keyed by layout name; BuildVillage, RefazCercado and RaioDoCercado try the tier number
        /// as text first (e.g. "2") and then "all". Both dictionaries stay null until the first
        /// Reload, and Ensure checks only _templates.
        /// </summary>
        static Dictionary<string, Layout> _layouts;
        /// <summary>
        /// Source label that Reload reports: "embutido" for the built-in plan alone, or the plan
        /// file path once that file parsed without error.
        /// </summary>
        static string _loadedFrom;

        /// <summary>Maior caixa LOCAL (relativa ao pivô da raiz) dos colliders do
        /// prefab. Ignora triggers. Aproxima MeshCollider pelo bounds do sharedMesh.</summary>
        internal static bool CaixaLocalDoPrefab(GameObject prefab, out Bounds caixa)
        {
            // On a false return the out box is the default, zero-size box at the origin.
            caixa = default;
            if (prefab == null) return false;
            var colliders = prefab.GetComponentsInChildren<Collider>(true);
            // Becomes true at the first recorded corner; if no collider qualifies it stays false,
            // and that is the method's result.
            bool inicio = false;
            for (int ci = 0; ci < colliders.Length; ci++)
            {
                var col = colliders[ci];
                // Trigger colliders never widen the box, so a prefab with only triggers returns
                // false.
                if (col == null || col.isTrigger) continue;
                Bounds local;
                // BoxCollider.size is the full extent, so it maps directly; a sphere becomes a
                // cube of side 2r.
                if (col is BoxCollider box) local = new Bounds(box.center, box.size);
                else if (col is SphereCollider sph) local = new Bounds(sph.center, Vector3.one * (sph.radius * 2f));
                else if (col is CapsuleCollider cap)
                {
                    // Caixa que cobre a cápsula inteira, ao longo de direction (0=X,1=Y,2=Z).
                    var s = Vector3.one * (cap.radius * 2f);
                    // Example: radius 0.5, height 3, direction 1 gives a size of (1, 3, 1). Max
                    // keeps the diameter when the height is shorter than it, since the capsule is
                    // then just a sphere.
                    if (cap.direction == 0) s.x = Mathf.Max(s.x, cap.height);
                    else if (cap.direction == 1) s.y = Mathf.Max(s.y, cap.height);
                    else s.z = Mathf.Max(s.z, cap.height);
                    local = new Bounds(cap.center, s);
                }
                else if (col is MeshCollider mesh && mesh.sharedMesh != null) local = mesh.sharedMesh.bounds;
                else continue;
                // Os 8 cantos do bounds LOCAL do colisor, via localToWorldMatrix do
                // próprio colisor e worldToLocal da raiz, em vez de transformar o
                // bounds por outro eixo-alinhado.
                var m = prefab.transform.worldToLocalMatrix * col.transform.localToWorldMatrix;
                for (int k = 0; k < 8; k++)
                {
                    // Bits 0, 1 and 2 of k choose min or max for X, Y and Z: k = 0 is the min
                    // corner, k = 7 the max corner, and k = 5 (binary 101) is (max.x, min.y,
                    // max.z).
                    var c = new Vector3(
                        (k & 1) == 0 ? local.min.x : local.max.x,
                        (k & 2) == 0 ? local.min.y : local.max.y,
                        (k & 4) == 0 ? local.min.z : local.max.z);
                    // MultiplyPoint3x4 is enough here because transform matrices are affine, with
                    // no projective row.
                    var p = m.MultiplyPoint3x4(c);
                    if (!inicio)
                    {
                        // The first corner seeds a zero-size box at that point; encapsulating into
                        // the default box instead would always pull the origin into the result.
                        caixa = new Bounds(p, Vector3.zero);
                        inicio = true;
                    }
                    else caixa.Encapsulate(p);
                }
            }
            return inicio;
        }
        /// <summary>
        /// Cache for PivoAcimaDaBase. It also stores fallback values, so a prefab queried while
        /// ZNetScene.instance is null keeps its table value (or 0) for later calls.
        /// </summary>
        private static readonly Dictionary<string, float> _pivoMedido = new Dictionary<string, float>();

        /// <summary>Distancia no PLANO do chao, ignorando a altura.</summary>
        internal static float PlanoDist(Vector3 a, Vector3 b)
        {
            // Example: (0, 5, 0) and (3, 100, 4) are 5 m apart; the Y values play no part.
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        // ------------------------------------------------------------------ palette

        static Dictionary<string, Part[]> PaletteFor(int tier)
        {
            // token generico -> pecas por tier.
            var p = new Dictionary<string, Part[]>
            {
                ["wall"] = new[] { new Part("woodwall") },
                ["door"] = new[] { new Part("wood_door") },
                ["floor"] = new[] { new Part("wood_floor") },
                ["roof"] = new[] { new Part("wood_roof_45") },
                ["ridge"] = new[] { new Part("wood_roof_top_45") },
                ["gable"] = new[] { new Part("wood_wall_roof_45") },
                ["fence"] = new[] { new Part("wood_fence") },
                ["gate"] = new[] { new Part("wood_gate") },
                ["torch"] = new[] { new Part("piece_groundtorch_wood") },
                ["chest"] = new[] { new Part("piece_chest_wood") },
                ["rug"] = new[] { new Part("rug_deer") },
                ["pole"] = new[] { new Part("wood_pole2") },
            };

            // Each call builds a fresh dictionary, starting from the wood set, and the switch
            // overrides single tokens. Tier 1 and any tier not listed (0, 9, ...) stay all wood,
            // and tier 3 changes only fence and rug.
            switch (tier)
            {
                case 2: // pedra
                    // BuildTemplate places every Part in the array at the same placement, so a
                    // wall here becomes two stone pieces, the second raised 1 m by its Dy.
                    p["wall"] = new[] { new Part("stone_wall_2x1"), new Part("stone_wall_2x1", 1f) };
                    // Dy -1 puts this floor 1 m lower than the wood floor would sit at the same
                    // offset.
                    p["floor"] = new[] { new Part("stone_floor_2x2", -1f) };
                    p["fence"] = new[] { new Part("piece_sharpstakes") };
                    break;
                case 3: // estacas e palha
                    p["fence"] = new[] { new Part("piece_sharpstakes") };
                    p["rug"] = new[] { new Part("rug_straw") };
                    break;
                case 4: // pedra pura
                    p["wall"] = new[] { new Part("stone_wall_2x1"), new Part("stone_wall_2x1", 1f) };
                    p["floor"] = new[] { new Part("stone_floor_2x2", -1f) };
                    p["fence"] = new[] { new Part("stone_wall_1x1") };
                    p["torch"] = new[] { new Part("piece_groundtorch") };
                    p["rug"] = new[] { new Part("rug_wolf") };
                    break;
                case 5: // madeira escura
                    p["roof"] = new[] { new Part("darkwood_roof_45") };
                    p["ridge"] = new[] { new Part("darkwood_roof_top_45") };
                    p["gate"] = new[] { new Part("darkwood_gate") };
                    p["torch"] = new[] { new Part("piece_groundtorch") };
                    p["rug"] = new[] { new Part("rug_fur") };
                    p["pole"] = new[] { new Part("darkwood_pole") };
                    break;
                case 6: // blackmarble
                    p["wall"] = new[] { new Part("blackmarble_2x2x1") };
                    p["floor"] = new[] { new Part("blackmarble_floor", -1.1f) };
                    p["roof"] = new[] { new Part("darkwood_roof_45") };
                    p["ridge"] = new[] { new Part("darkwood_roof_top_45") };
                    p["fence"] = new[] { new Part("piece_dvergr_stake_wall") };
                    p["gate"] = new[] { new Part("darkwood_gate") };
                    p["torch"] = new[] { new Part("piece_groundtorch_blue") };
                    p["chest"] = new[] { new Part("piece_chest_blackmetal") };
                    p["rug"] = new[] { new Part("rug_fur") };
                    break;
                // Tiers 7 and 8 share one palette.
                case 7:
                case 8: // ashwood
                    p["wall"] = new[] { new Part("ashwood_wall_2x2") };
                    p["floor"] = new[] { new Part("ashwood_floor_2x2") };
                    p["roof"] = new[] { new Part("darkwood_roof_45") };
                    p["ridge"] = new[] { new Part("darkwood_roof_top_45") };
                    p["gable"] = new[] { new Part("ashwood_wall_roof_45") };
                    p["fence"] = new[] { new Part("ashwood_halfwall_1x2") };
                    p["gate"] = new[] { new Part("darkwood_gate") };
                    p["torch"] = new[] { new Part("piece_groundtorch") };
                    p["chest"] = new[] { new Part("piece_chest_blackmetal") };
                    p["rug"] = new[] { new Part("rug_fur") };
                    break;
            }
            // BuildFence reads only the first element of "fence" and "gate", so extra Parts there
            // are never placed in a ring.
            return p;
        }

        // ----------------------------------------------------------------- plano

        static string PlanPath => Path.Combine(Paths.ConfigPath, "ValheimMMO_cityplan.txt");

        /// <summary>Carrega o plano interno e sobrescreve com o do disco, se houver.</summary>
        internal static string Reload()
        {
            // Fresh dictionaries rather than cleared ones, with case-insensitive keys, so "Casa"
            // and "casa" name the same template and nothing from an earlier file survives a
            // reload.
            _templates = new Dictionary<string, List<Placement>>(StringComparer.OrdinalIgnoreCase);
            _layouts = new Dictionary<string, Layout>(StringComparer.OrdinalIgnoreCase);

            // The built-in plan is parsed first, so the disk file adds entries or replaces them by
            // name; a file line "template casa" replaces the built-in casa entirely, because Parse
            // assigns a new list.
            Parse(BuiltinPlans);
            _loadedFrom = "embutido";

            if (File.Exists(PlanPath))
            {
                try
                {
                    // A parse error partway through the file drops the entries already read from
                    // it and reloads the built-in plans alone, so _loadedFrom stays built-in.
                    Parse(File.ReadAllText(PlanPath));
                    _loadedFrom = PlanPath;
                }
                catch (Exception ex)
                {
                    // Parse throws on a header or piece line with missing fields (index out of
                    // range) or on a number float.Parse rejects; the exception message is logged
                    // before the built-in plans are reloaded.
                    Plugin.Log.LogWarning($"[Cidade] plano '{PlanPath}': {ex.Message}");
                    _templates = new Dictionary<string, List<Placement>>(StringComparer.OrdinalIgnoreCase);
                    _layouts = new Dictionary<string, Layout>(StringComparer.OrdinalIgnoreCase);
                    Parse(BuiltinPlans);
                }
            }
            // Example: the built-in plan alone gives "2 template(s), 1 layout(s) de embutido".
            return $"{_templates.Count} template(s), {_layouts.Count} layout(s) de {_loadedFrom}";
        }

        internal static string ExportBuiltin()
        {
            // Never overwrites an existing file, and it does not reload, so the written plan takes
            // effect only on the next Reload.
            if (File.Exists(PlanPath)) return "ja existe: " + PlanPath;
            // The verbatim literal opens with a line break, which TrimStart removes so the file
            // starts at its first comment line.
            File.WriteAllText(PlanPath, BuiltinPlans.TrimStart('\r', '\n'));
            return "gravado: " + PlanPath;
        }

        static void Ensure()
        {
            // Only the first call parses; after that the loaded plan stays until Reload is called
            // again.
            if (_templates == null) Reload();
        }

        /// <summary>
        /// Invariant culture makes "6.5" parse the same on systems whose decimal separator is a
        /// comma; unparsable text throws.
        /// </summary>
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        static void Parse(string text)
        {
            // Parser state: the section being filled, at most one of tpl and lay non-null. Lines
            // before any header fall into neither and are dropped.
            List<Placement> tpl = null;
            Layout lay = null;
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                // Only whole-line comments are skipped; a '#' later on a line stays as an ordinary
                // token.
                if (line.Length == 0 || line[0] == '#') continue;
                // Trim above has already removed a trailing '\r', so files with CRLF line endings
                // parse the same as LF files.
                var t = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Keywords match in any case; the piece tokens in the default branch keep their
                // original spelling here.
                switch (t[0].ToLowerInvariant())
                {
                    case "template":
                        tpl = new List<Placement>();
                        lay = null;
                        // A second header with the same name replaces the earlier section.
                        _templates[t[1]] = tpl;
                        break;
                    case "layout":
                        lay = new Layout();
                        tpl = null;
                        _layouts[t[1]] = lay;
                        break;
                    case "building":
                        // Building lines outside a layout are ignored; yaw is optional and
                        // defaults to 0.
                        if (lay != null)
                            lay.Buildings.Add((t[1], F(t[2]), F(t[3]), t.Length > 4 ? F(t[4]) : 0f));
                        break;
                    case "fence":
                        if (lay != null)
                        {
                            // A repeated fence line overrides the radius; GateAngle changes only
                            // when given, otherwise it stays NaN and the ring gets no gate.
                            lay.FenceRadius = F(t[1]);
                            if (t.Length > 2) lay.GateAngle = F(t[2]);
                        }
                        break;
                    default:
                        // Any other first token is a piece; lines with fewer than four fields, or
                        // pieces outside a template, are skipped silently.
                        if (tpl != null && t.Length >= 4)
                            tpl.Add(new Placement
                            {
                                Token = t[0],
                                X = F(t[1]), Y = F(t[2]), Z = F(t[3]),
                                Rot = t.Length > 4 ? F(t[4]) : 0f
                            });
                        break;
                }
            }
        }

        // -------------------------------------------------- colocar uma cidade tier
        internal static int BuildVillage(Vector3 center, int tier, bool test = false)
        {
            // Returns the number of pieces placed, or 0 when neither the tier's layout nor "all"
            // exists.
            Ensure();
            if (!_layouts.TryGetValue(tier.ToString(), out var lay) &&
                !_layouts.TryGetValue("all", out lay))
                return 0;

            // One palette serves every building and the fence of this village.
            var pal = PaletteFor(tier);
            int placed = 0;
            foreach (var b in lay.Buildings) // tupla (template, x, z, yawdeg)
            {
                // Building offsets are in world axes around the center and are not rotated by
                // anything. Example: center (100, 30, 200) and "building casa 0 11 180" give
                // origin (100, 30, 211) with yaw 180.
                var o = center + new Vector3(b.Item2, 0f, b.Item3);
                // center.y is passed as the ground height, so every building sits at the center's
                // height rather than the terrain under it.
                placed += BuildTemplate(b.Item1, o, b.Item4, tier, pal, test, center.y);
            }
            // A radius of 0 or less skips the ring; the built-in "all" layout has radius 15 and
            // gate angle 90.
            if (lay.FenceRadius > 0f)
                placed += BuildFence(center, lay.FenceRadius, lay.GateAngle, pal, test);
            return placed;
        }

        /// <summary>
        /// Public overload: builds the tier palette itself and uses the origin's own height as
        /// ground.
        /// </summary>
        internal static int BuildTemplate(string template, Vector3 origin, float yaw, int tier, bool test)
            => BuildTemplate(template, origin, yaw, tier, PaletteFor(tier), test, origin.y);

        static int BuildTemplate(string template, Vector3 origin, float yaw, int tier, Dictionary<string, Part[]> pal, bool test, float groundY)
        {
            Ensure();
            // An unknown template name logs a warning and places nothing.
            if (!_templates.TryGetValue(template, out var tpl))
            {
                Plugin.Log.LogWarning($"[Cidade] template '{template}' nao existe.");
                return 0;
            }
            // Rotates template offsets about Y; yaw 90 turns the offset (0, 0, -2) into (-2, 0,
            // 0).
            var basis = Quaternion.Euler(0f, yaw, 0f);
            int placed = 0;
            foreach (var pl in tpl)
            {
                var tok = pl.Token.ToLowerInvariant();
                var rel = new Vector3(pl.X, pl.Y, pl.Z);
                float rot = pl.Rot;
                // Telhado: desloca 1 m no sentido da inclinacao e 1 m para cima, e
                // soma a correcao de giro configurada.
                if (tok == "roof")
                {
                    // Example: roof at (2, 2, -1) with rot 270 has slope (-1, 0, 0), so rel
                    // becomes (1, 3, -1).
                    var slope = Quaternion.Euler(0f, rot, 0f) * Vector3.forward;
                    rel += slope * 1f + Vector3.up * 1f;
                    // The configured correction is added only to roof, gable and ridge tokens.
                    rot += ModConfig.CityRoofYawFix.Value;
                }
                else if (tok == "gable" || tok == "ridge")
                {
                    rot += ModConfig.CityRoofYawFix.Value;
                }
                // A token missing from the palette is used directly as a prefab name, in its
                // original spelling, with Dy 0.
                foreach (var part in pal.TryGetValue(tok, out var opts) ? opts : new[] { new Part(pl.Token) })
                {
                    // Uses the static table only, not the measured PivoAcimaDaBase; a prefab
                    // absent from the table gets pivot 0.
                    float pivo = PivotAboveBottom.TryGetValue(part.Prefab, out float tabela) ? tabela : 0f;
                    // Roof pieces take only their Dy, since the table pivot is not added for them.
                    float altura = tok == "roof" ? part.Dy : part.Dy + pivo;
                    // Rotating about Y leaves heights unchanged, and the next line sets Y outright
                    // anyway. Example for tier 2 walls at rel.y 0: the first stone sits at groundY
                    // + 0.6, the second at groundY + 1.6.
                    var pos = origin + basis * (rel + Vector3.up * altura);
                    pos.y = groundY + rel.y + altura;
                    // The piece's final yaw is the template yaw plus its own angle, plus the roof
                    // correction where applied.
                    bool ok = Place(part.Prefab, pos, Quaternion.Euler(0f, yaw + rot, 0f), test);
                    if (ok) placed++;
                }
            }
            return placed;
        }

        /// <summary>Gera um cercado com o raio e o portao dados, na paleta do tier.</summary>
        internal static int BuildFenceRing(Vector3 center, float radius, float gateAngle, int tier)
            => BuildFence(center, radius, gateAngle, PaletteFor(tier), test: false);

        /// <summary>Refaz o cercado de UM assentamento, pelo layout do tier.</summary>
        internal static int RefazCercado(Vector3 center, int tier)
        {
            // Same layout lookup as BuildVillage. It places a new ring without removing existing
            // pieces; removal is LimpaCerca's job.
            Ensure();
            if (!_layouts.TryGetValue(tier.ToString(), out var lay) &&
                !_layouts.TryGetValue("all", out lay))
                return 0;
            // No fence in the layout means nothing to rebuild.
            if (lay.FenceRadius <= 0f) return 0;
            return BuildFence(center, lay.FenceRadius, lay.GateAngle, PaletteFor(tier), test: false);
        }

        /// <summary>Altura do pivô acima da base da peça: medida nos colliders do prefab,
        /// com a tabela <c>PivotAboveBottom</c> como reserva. Fica guardada por prefab.</summary>
        internal static float PivoAcimaDaBase(string prefabName)
        {
            // The first result for each name, measured or not, is reused from then on.
            if (_pivoMedido.TryGetValue(prefabName, out float medido)) return medido;
            float chute = PivotAboveBottom.TryGetValue(prefabName, out var tabela) ? tabela : 0f;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            // Measured colliders override the table: a box spanning Y -1 to 1 gives a pivot of 1 m
            // above the base.
            if (prefab != null && CaixaLocalDoPrefab(prefab, out var caixa)) chute = -caixa.min.y;
            _pivoMedido[prefabName] = chute;
            return chute;
        }

        /// <summary>
        /// Cache for LarguraDaPeca, so each prefab is measured and logged once.
        /// </summary>
        private static readonly Dictionary<string, float> _larguraMedida =
            new Dictionary<string, float>();

        // Largura da peca no plano (maior de X e Z), medida nos colliders do prefab.
        private static float LarguraDaPeca(string prefabName, float padrao = 2f)
        {
            if (_larguraMedida.TryGetValue(prefabName, out float medida)) return medida;
            float largura = padrao;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab != null && CaixaLocalDoPrefab(prefab, out var caixa))
            {
                // Takes the larger of X and Z; a box 2 x 1 x 0.2 gives 2 m. A box 0.05 m or less
                // in X keeps the default.
                if (caixa.size.x > 0.05f) largura = Mathf.Max(caixa.size.x, caixa.size.z);
            }
            _larguraMedida[prefabName] = largura;
            Plugin.Log.LogInfo($"[Cidade] largura medida de '{prefabName}': {largura:0.##} m.");
            return largura;
        }

        static int BuildFence(Vector3 center, float radius, float gateAngle,
            Dictionary<string, Part[]> pal, bool test)
        {
            // O passo do anel segue a largura medida da peca de cercado.
            var fence = pal["fence"][0];
            var gate = pal["gate"][0];
            // The 0.5 m floor keeps a very thin measured piece from producing a huge ring.
            float passo = Mathf.Max(0.5f, LarguraDaPeca(fence.Prefab, padrao: 2f));

            // Example: radius 15 and width 2 give 2π·15/2 ≈ 47.1, rounded to 47.
            int n = Mathf.RoundToInt(2f * Mathf.PI * radius / passo);
            // Continuing: 47 / 4 = 11.75, rounded to 12, times 4 gives 48 pieces and a 7.5 degree
            // step; at least 8 pieces are always used.
            n = Mathf.Max(8, Mathf.RoundToInt(n / 4f) * 4); // multiplo de 4
            float step = 360f / n;
            // The gate takes the segment nearest gateAngle; NaN (no angle in the layout) gives -1,
            // which no k matches, so the ring has no gate. With gateAngle 90 and step 7.5 the gate
            // is segment 12. A negative angle wraps around, so -90 gives the same segment as 270.
            int gateSeg = float.IsNaN(gateAngle) ? -1 : ((Mathf.RoundToInt(gateAngle / step) % n) + n) % n;

            int placed = 0, semChao = 0;
            for (int k = 0; k < n; k++)
            {
                float ang = k * step;
                // Angle 0 points along +Z and angle 90 along +X, since positive Y rotation turns
                // +Z toward +X.
                var d = Quaternion.Euler(0f, ang, 0f) * Vector3.forward;
                var pos = center + d * radius;
                // The gate takes that segment's place, so the ring still has n positions.
                var part = (k == gateSeg) ? gate : fence;
                // Sem altura de terreno legivel, a peca fica de fora.
                if (ZoneSystem.instance == null ||
                    !ZoneSystem.instance.GetGroundHeight(pos, out float gy))
                {
                    semChao++;
                    continue;
                }
                // Each ring piece follows the terrain under it, unlike buildings, which all use
                // one ground height.
                pos.y = gy;
                // Adds the measured pivot (table value as fallback) and the part's Dy, so the
                // piece's base rests on the ground.
                pos.y += PivoAcimaDaBase(part.Prefab) + part.Dy;
                // Rotating by the same angle as its position makes each piece's local +Z point
                // away from the center.
                bool ok = Place(part.Prefab, pos, Quaternion.Euler(0f, ang, 0f), test);
                if (ok) placed++;
            }
            if (semChao > 0)
                Plugin.Log.LogWarning($"[Cidade] cercado: {semChao} de {n} peca(s) sem chao " +
                    "legivel; o terreno ainda nao carregou ali. O cercado sera refeito pela " +
                    "passada de tracado quando carregar.");
            return placed;
        }

        /// <summary>Coloca uma peca com ZDO persistente e marcada como peca da cidade.</summary>
        static bool Place(string prefabName, Vector3 pos, Quaternion rot, bool test)
        {
            // Prefab lookup by name; an unknown name logs a warning and counts as not placed.
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning($"[Cidade] peca '{prefabName}' nao encontrada.");
                return false;
            }
            var go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            var nview = go.GetComponent<ZNetView>();
            // Sem ZNetView valido, o objeto local basta e nao da pra marcar.
            if (nview == null || !nview.IsValid()) return true;

            var zdo = nview.GetZDO();
            // Persistent ZDO plus the "mmo_city_piece" flag; LimpaCerca and ContaCercado select
            // pieces by that flag.
            zdo.Persistent = true;
            zdo.Set("mmo_city_piece", true);
            if (test) zdo.Set(ZdoTest, true);

            var wnt = go.GetComponent<WearNTear>();
            // Sets WearNTear's m_supports flag on the new instance whenever the component exists.
            if (wnt != null) wnt.m_supports = true;
            return true;
        }

        // ------------------------------------------------------ limpeza / contagem
        /// <summary>Remove as peças de cercado geradas por esta ferramenta dentro do raio.</summary>
        internal static int LimpaCerca(Vector3 center, float radius)
        {
            // Scans only ZNetView objects present in the loaded scene, so pieces in areas not
            // currently loaded are neither removed nor counted.
            if (ZNetScene.instance == null) return 0;
            var killed = 0;
            foreach (var nv in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (nv == null || !nv.IsValid()) continue;
                var z = nv.GetZDO();
                if (z == null || !z.GetBool("mmo_city_piece")) continue;
                var root = nv.gameObject;
                // Planar distance, so height differences never exclude a piece.
                if (PlanoDist(root.transform.position, center) > radius) continue;
                // The name tested is the instance name, which Unity gives a "(Clone)" suffix; only
                // names CitySystem.EhPecaDeCercado accepts are removed.
                if (!CitySystem.EhPecaDeCercado(root.name)) continue;
                // Ownership is claimed first, then the object is removed through ZNetScene rather
                // than a plain Unity Destroy.
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(root);
                killed++;
            }
            if (killed > 0)
                Plugin.Log.LogInfo($"[Cidade] {killed} peca(s) de cercado removida(s) " +
                    $"em volta de {center:F0}.");
            return killed;
        }

        /// <summary>Peças que o cercado da aldeia <paramref name="tier"/> deve ter com o raio dado.</summary>
        internal static int ContagemEsperada(int tier, float radius)
        {
            // Repeats BuildFence's count formula for the tier's first fence part, so with radius
            // 15 and a 2 m piece it returns 48, the gate position included.
            Ensure();
            if (!PaletteFor(tier).TryGetValue("fence", out var partes) || partes.Length == 0)
                return 0;
            float passo = Mathf.Max(0.5f, LarguraDaPeca(partes[0].Prefab, padrao: 2f));
            int n = Mathf.RoundToInt(2f * Mathf.PI * radius / passo);
            return Mathf.Max(8, Mathf.RoundToInt(n / 4f) * 4);
        }

        /// <summary>Raio do cercado da aldeia <paramref name="tier"/>, do mesmo layout que o
        /// gera.</summary>
        internal static float RaioDoCercado(int tier)
        {
            Ensure();
            if (!_layouts.TryGetValue(tier.ToString(), out var lay) &&
                !_layouts.TryGetValue("all", out lay))
                return 0f;
            // Returns 0 when no layout exists, the same value that means "no fence".
            return lay.FenceRadius;
        }

        /// <summary>
        /// Counts with the same filters LimpaCerca uses to remove: the city flag, planar radius and
        /// fence-name test.
        /// </summary>
        internal static int ContaCercado(Vector3 center, float radius)
        {
            if (ZNetScene.instance == null) return 0;
            int kept = 0;
            foreach (var nv in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (nv == null || !nv.IsValid()) continue;
                var z = nv.GetZDO();
                if (z == null || !z.GetBool("mmo_city_piece")) continue;
                if (PlanoDist(nv.transform.position, center) > radius) continue;
                if (CitySystem.EhPecaDeCercado(nv.gameObject.name)) kept++;
            }
            return kept;
        }

        // -------------------------------------------------------- limpeza de teste
        internal static int ClearTest(Vector3 center, float radius)
        {
            // Removes every piece marked by a test build within the planar radius, fence or not.
            int killed = 0;
            foreach (var nv in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (!nv.IsValid()) continue;
                var z = nv.GetZDO();
                // Pieces built without test lack this key and are left alone.
                if (!z.GetBool(ZdoTest)) continue;
                if (PlanoDist(nv.transform.position, center) > radius) continue;
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(nv.gameObject);
                killed++;
            }
            return killed;
        }

        // ------------------------------------------------------------------ tipos

        // Distancia do pivo da peca ate a BASE do modelo, em metros.
        static readonly Dictionary<string, float> PivotAboveBottom =
            new Dictionary<string, float>
            {
                ["woodwall"] = 1,
                ["wood_door"] = 1,
                ["wood_floor"] = 0,
                ["wood_wall_half"] = 0.5f,
                ["wood_roof_45"] = 1.6f,
                ["wood_roof_top_45"] = 0.15f,
                ["wood_wall_roof_45"] = 0.2f,
                ["wood_wall_roof_top_45"] = 0.25f,
                ["wood_fence"] = 0.15f,
                ["wood_gate"] = 1f,
                ["wood_pole2"] = 1f,
                ["wood_beam"] = 0.2f,
                ["stone_wall_2x1"] = 0.6f,
                ["stone_wall_1x1"] = 0.6f,
                ["stone_floor_2x2"] = 0.5f,
                ["stone_pillar"] = 1f,
                ["piece_sharpstakes"] = 0.4f,
                ["darkwood_roof_45"] = 1.35f,
                ["darkwood_roof_top_45"] = 0.5f,
                ["darkwood_gate"] = 0f,
                ["darkwood_pole"] = 1,
                ["blackmarble_2x2x1"] = 1.05f,
                ["blackmarble_floor"] = 0.55f,
                ["blackmarble_1x1"] = 0.5f,
                ["piece_dvergr_stake_wall"] = 0.6f,
                ["ashwood_wall_2x2"] = 1f,
                ["ashwood_floor_2x2"] = 0.1f,
                ["ashwood_wall_roof_45"] = 0.25f,
                ["ashwood_halfwall_1x2"] = 0f,
                ["piece_groundtorch_wood"] = 0.7f,
                ["piece_groundtorch"] = 0.65f,
                ["piece_groundtorch_blue"] = 0.65f,
                ["piece_chest_wood"] = 0f,
                ["piece_chest_blackmetal"] = 0f,
                ["piece_chest"] = 0f,
                ["rug_deer"] = 0.05f,
                ["rug_straw"] = 0.05f,
                ["rug_wolf"] = 0.05f,
                ["rug_fur"] = 0.05f,
                ["piece_table"] = 0,
                ["piece_chair"] = 0,
                ["piece_stool"] = 0,
                ["piece_bench"] = 0,
            };

        /// <summary>
        /// One parsed piece line: token, offsets in metres from the template origin, and yaw in
        /// degrees.
        /// </summary>
        sealed class Placement
        {
            public string Token;
            public float X, Y, Z, Rot;
        }

        /// <summary>
        /// A concrete prefab for a token, plus Dy, an extra vertical offset in metres added to its
        /// height.
        /// </summary>
        sealed class Part
        {
            public string Prefab;
            public float Dy;
            public Part(string p, float dy = 0f) { Prefab = p; Dy = dy; }
        }

        sealed class Layout
        {
            /// <summary>
            /// Zero, the default when a layout has no fence line, means no ring is built.
            /// </summary>
            public float FenceRadius;
            // tupla (template, x, z, yawdeg) na cidade
            public List<(string, float, float, float)> Buildings = new List<(string, float, float, float)>();
            /// <summary>
            /// NaN until a fence line supplies a gate angle; BuildFence then places no gate.
            /// </summary>
            public float GateAngle = float.NaN;
        }
    }
}
