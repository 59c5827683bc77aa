/*
 * Keeps a tower arena's layout and each player's arena record in world global keys, and checks
 * positions against the stored box. It also computes floor, block and prize progression and, on
 * the server, founds the tower near city 1 when the layout is missing or out of date. StoreLayout
 * writes the layout keys; Founded, Entrada, EntradaB and Galeria read them back, reject
 * implausible values and log each distinct bad value once. Caixa caches the parsed box by its raw
 * string. Player records (Ficha) are stored as pipe-separated keys; the server mirrors them in
 * memory through SemeiaFichas, FichaDe and GravaFicha. A Harmony postfix on ZNet.Update calls
 * ServerTick every frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Cities;
using ValheimMMO.Config;

namespace ValheimMMO.Arena
{
    internal static class ArenaSystem
    {
        const string KeyPos = "mmo_arena_pos";
        const string KeyBox = "mmo_arena_box";
        const string KeyA = "mmo_arena_a";
        const string KeyB = "mmo_arena_b";
        const string KeySpec = "mmo_arena_spec";
        const string KeyBuild = "mmo_arena_build";
        /// <summary>
        /// Written under KeyBuild by StoreLayout; ServerTick founds the tower again while the
        /// stored number is below this one.
        /// </summary>
        const int BuilderVersion = 5;

        internal const string ZdoArena = "mmo_arena";

        /// <summary>
        /// Holds the last rejected formatted value per key, so Recusa warns once per distinct bad
        /// value instead of on every read.
        /// </summary>
        static readonly Dictionary<string, string> _recusados = new Dictionary<string, string>();

        /// <summary>
        /// A player's arena record. V200 and D200 count wins and losses taken at or above
        /// AndarDasRegrasNovas, and both reset whenever the floor changes.
        /// </summary>
        internal sealed class Ficha
        {
            public int Andar = 1;
            public int Vitorias;
            public int Derrotas;
            public int V200;
            public int D200;

            public string Serialize()
            {
                // Field order and invariant culture must match Parse; a fresh record serializes as
                // 1|0|0|0|0.
                return string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}|{4}", Andar, Vitorias, Derrotas, V200, D200);
            }

            public static Ficha Parse(string raw)
            {
                // Missing trailing fields keep their defaults. A field that fails TryParse becomes
                // 0, so a bad Andar ends up as 0 and is then lifted to 1.
                Ficha f = new Ficha();
                if (string.IsNullOrEmpty(raw))
                    return f;
                string[] p = raw.Split('|');
                if (p.Length > 0) int.TryParse(p[0], out f.Andar);
                if (p.Length > 1) int.TryParse(p[1], out f.Vitorias);
                if (p.Length > 2) int.TryParse(p[2], out f.Derrotas);
                if (p.Length > 3) int.TryParse(p[3], out f.V200);
                if (p.Length > 4) int.TryParse(p[4], out f.D200);
                if (f.Andar < 1) f.Andar = 1;
                return f;
            }
        }

        /// <summary>
        /// Cache of records used only on the server; clients re-read the global key on each FichaDe
        /// call.
        /// </summary>
        static readonly Dictionary<long, Ficha> _fichas = new Dictionary<long, Ficha>();

        static string KeyFicha(long uid)
        {
            return "mmo_arena_f_" + uid;
        }

        internal static bool Enabled
        {
            get { return ModConfig.ArenaEnabled.Value; }
        }

        static void SetKey(string key, string val)
        {
            // The value is appended to the key after a space; the readers here get it back through
            // GetGlobalKey(key, out raw).
            ZoneSystem.instance?.SetGlobalKey(key + " " + val);
        }

        static void DelKey(string key)
        {
            ZoneSystem.instance?.RemoveGlobalKey(key);
        }

        static string Fmt(Vector3 v)
        {
            // Writes up to two decimals, comma-separated, in invariant culture; for example
            // (1.234, 30, -5.5) becomes 1.23,30,-5.5, which ReadVec parses back.
            return string.Format(CultureInfo.InvariantCulture, "{0:0.##},{1:0.##},{2:0.##}", v.x, v.y, v.z);
        }

        static bool ReadVec(string key, out Vector3 v)
        {
            // Returns false when the key is absent, when it does not have exactly three parts, or
            // when any part fails to parse.
            v = Vector3.zero;
            string raw;
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(key, out raw))
                return false;
            string[] p = raw.Split(',');
            if (p.Length != 3)
                return false;
            return float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out v.x)
                && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v.y)
                && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out v.z);
        }

        static int ReadInt(string key, int padrao)
        {
            // Falls back to padrao when the key is absent or is not an integer.
            string raw;
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(key, out raw))
                return padrao;
            int n;
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                return padrao;
            return n;
        }

        internal static bool Founded(out Vector3 pos)
        {
            if (!ReadVec(KeyPos, out pos))
                return false;

            // Accepts only |x| and |z| below 25000 and y between -200 and 1000; anything else is
            // logged through Recusa and reported as not founded.
            if (Mathf.Abs(pos.x) < 25000f && Mathf.Abs(pos.z) < 25000f && pos.y > -200f && pos.y < 1000f)
                return true;

            Recusa(KeyPos, pos);
            pos = Vector3.zero;
            return false;
        }

        internal static bool Entrada(out Vector3 pos)
        {
            return PontoDaSala(KeyA, out pos);
        }

        internal static bool EntradaB(out Vector3 pos)
        {
            return PontoDaSala(KeyB, out pos);
        }

        internal static bool Galeria(out Vector3 pos)
        {
            return PontoDaSala(KeySpec, out pos);
        }

        static bool PontoDaSala(string key, out Vector3 pos)
        {
            // A stored point is accepted only if there is a valid box and the point lies inside it
            // after Expand(8), which grows the size by 8, so 4 m per side.
            if (!ReadVec(key, out pos))
                return false;

            Bounds b;
            if (Caixa(out b))
            {
                b.Expand(8f);
                if (b.Contains(pos))
                    return true;
            }

            Recusa(key, pos);
            pos = Vector3.zero;
            return false;
        }

        static void Recusa(string key, Vector3 pos)
        {
            // Compares the formatted text, so the same bad value read again stays silent, while a
            // different one warns again.
            string atual = Fmt(pos);
            string ja;
            if (_recusados.TryGetValue(key, out ja) && ja == atual)
                return;
            _recusados[key] = atual;
            Plugin.Log.LogWarning("[Arena] ponto '" + key + "' recusado por estar fora da geometria da torre: " + atual + ". Use 'mmo_arena rebuild' para regravar.");
        }

        /// <summary>
        /// Last accepted raw box string and its parsed bounds; a matching raw string skips parsing.
        /// </summary>
        static string _caixaRaw;
        static Bounds _caixaCache;
        /// <summary>
        /// Last rejected raw box string, so its warning appears only once.
        /// </summary>
        static string _caixaRuim;

        internal static bool Caixa(out Bounds b)
        {
            b = default(Bounds);
            string raw;
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(KeyBox, out raw))
                return false;
            if (raw == _caixaRaw)
            {
                b = _caixaCache;
                return true;
            }

            // Six numbers: center x, y, z, then extents x, y, z, in the order StoreLayout writes
            // them.
            string[] p = raw.Split(',');
            if (p.Length != 6)
                return false;
            Vector3 c = default(Vector3);
            Vector3 e = default(Vector3);
            if (!float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out c.x)) return false;
            if (!float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out c.y)) return false;
            if (!float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out c.z)) return false;
            if (!float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out e.x)) return false;
            if (!float.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out e.y)) return false;
            if (!float.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out e.z)) return false;

            b = new Bounds(c, e * 2f);
            // Rejects a center more than 400 m from height 3200 or any extent over 60. For
            // example, center y 3500 with extents of 30 passes, while y 2700 fails. Rejected boxes
            // are never cached, so they are parsed again on each call.
            if (Mathf.Abs(c.y - 3200f) > 400f || e.x > 60f || e.y > 60f || e.z > 60f)
            {
                if (raw != _caixaRuim)
                {
                    _caixaRuim = raw;
                    Plugin.Log.LogWarning("[Arena] caixa da arena recusada por tamanho/altura implausiveis: '" + raw + "'. A arena fica DESLIGADA ate um 'mmo_arena rebuild' regravar a chave.");
                }
                b = default(Bounds);
                return false;
            }
            _caixaRaw = raw;
            _caixaCache = b;
            return true;
        }

        internal static bool Dentro(Vector3 p)
        {
            Bounds b;
            // Returns false when the arena is disabled or there is no valid box. Expand(6) adds 3
            // m on each side.
            if (!Enabled || !Caixa(out b))
                return false;
            b.Expand(6f);
            return b.Contains(p);
        }

        internal static bool Dentro(Player p)
        {
            return p != null && Dentro(p.transform.position);
        }

        internal static bool SemPenalidade(Player p)
        {
            // A player is free of penalty only when inside and either a bout is running or the
            // debug-solo option is on.
            return Dentro(p) && (ArenaBout.Atual() != null || ModConfig.ArenaDebugSolo.Value);
        }

        internal static void StoreLayout(Vector3 torre, Vector3 a, Vector3 b, Vector3 galeria, Bounds caixa)
        {
            SetKey(KeyPos, Fmt(torre));
            SetKey(KeyA, Fmt(a));
            SetKey(KeyB, Fmt(b));
            SetKey(KeySpec, Fmt(galeria));
            SetKey(KeyBox, string.Format(CultureInfo.InvariantCulture, "{0:0.##},{1:0.##},{2:0.##},{3:0.##},{4:0.##},{5:0.##}",
                caixa.center.x, caixa.center.y, caixa.center.z,
                caixa.extents.x, caixa.extents.y, caixa.extents.z));
            // Writing BuilderVersion marks the layout as current, which stops ServerTick from
            // founding the tower again.
            SetKey(KeyBuild, BuilderVersion.ToString(CultureInfo.InvariantCulture));
            Plugin.Log.LogInfo(string.Format("[Arena] torre gravada em {0:F1}; caixa {1:0}x{2:0}x{3:0} m.", torre, caixa.size.x, caixa.size.y, caixa.size.z));
        }

        internal static void Esquecer()
        {
            // Removes only the layout keys, not the player records; ServerTick then founds the
            // tower again on a later check.
            string[] keys = { KeyPos, KeyBox, KeyA, KeyB, KeySpec, KeyBuild };
            for (int i = 0; i < keys.Length; i++)
                DelKey(keys[i]);
            Plugin.Log.LogInfo("[Arena] chaves da torre apagadas; ela sera fundada de novo.");
        }

        internal static void LimpaFichas()
        {
            _fichas.Clear();
        }

        internal static void SemeiaFichas()
        {
            if (ZoneSystem.instance == null)
                return;

            // Rebuilds the server cache from scratch out of every global key that carries the
            // record prefix.
            _fichas.Clear();
            int n = 0;
            foreach (string raw in ZoneSystem.instance.GetGlobalKeys())
            {
                if (string.IsNullOrEmpty(raw) || !raw.StartsWith("mmo_arena_f_", StringComparison.Ordinal))
                    continue;
                int sp = raw.IndexOf(' ');
                // A space at or before the prefix end means the uid is empty or the value is
                // missing.
                if (sp <= "mmo_arena_f_".Length)
                    continue;
                long uid;
                if (!long.TryParse(raw.Substring("mmo_arena_f_".Length, sp - "mmo_arena_f_".Length), out uid) || uid == 0)
                    continue;
                Ficha f = Ficha.Parse(raw.Substring(sp + 1));
                // Clamping guards against records saved while ArenaFloors was higher than it is
                // now.
                f.Andar = Mathf.Clamp(f.Andar, 1, Andares);
                _fichas[uid] = f;
                n++;
            }
            Plugin.Log.LogInfo(string.Format("[Arena] {0} ficha(s) carregada(s) do mundo para a memoria do servidor.", n));
        }

        internal static Ficha FichaDe(long uid)
        {
            ZNet net = ZNet.instance;
            bool servidor = net != null && net.IsServer();
            Ficha cached;

            // On the server this returns the cached object itself, so changes the caller makes
            // show up in the cache even before GravaFicha.
            if (servidor && _fichas.TryGetValue(uid, out cached))
                return cached;

            Ficha f;
            string raw;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(KeyFicha(uid), out raw))
                f = Ficha.Parse(raw);
            else
                f = new Ficha();
            // Clamped to 1..Andares before caching, so a lowered floor setting cannot leave a
            // record above the top floor.
            f.Andar = Mathf.Clamp(f.Andar, 1, Andares);

            if (servidor)
                _fichas[uid] = f;
            return f;
        }

        internal static void GravaFicha(long uid, Ficha f)
        {
            ZNet net = ZNet.instance;
            // Updates the server cache before writing the key, so a FichaDe call on the server
            // sees the new record at once.
            if (net != null && net.IsServer())
                _fichas[uid] = f;
            SetKey(KeyFicha(uid), f.Serialize());
        }

        internal static int Andares
        {
            // The configured floor count is clamped to 10..999.
            get { return Mathf.Clamp(ModConfig.ArenaFloors.Value, 10, 999); }
        }

        internal static int Bloco
        {
            // The number of floors per block is clamped to 1..50.
            get { return Mathf.Clamp(ModConfig.ArenaBlockSize.Value, 1, 50); }
        }

        internal static int BlocoDe(int andar)
        {
            // Gives the 1-based block; with Bloco 10, floors 1 to 10 are block 1 and floor 11 is
            // block 2. Floors of 0 or below count as floor 1.
            return (Mathf.Max(1, andar) - 1) / Bloco + 1;
        }

        internal static int AndarDasRegrasNovas
        {
            // The floor from which AplicaVitoria and AplicaDerrota switch to counted wins and
            // losses, and at which Premio drops to zero.
            get { return Mathf.Min(Andares, 200); }
        }

        internal static int PrimeiroMestre
        {
            get { return Mathf.Min(Andares, 230); }
        }

        internal static int Premio(int andar)
        {
            // Floors at or above AndarDasRegrasNovas pay nothing. Below that, the prize is base
            // times step^(block-1), capped at TetoPremio and at least 1. For example, base 10,
            // step 2, Bloco 10 and floor 25 give block 3, so 10*4 = 40.
            if (andar >= AndarDasRegrasNovas)
                return 0;
            int bloco = BlocoDe(andar);
            float passo = Mathf.Clamp(ModConfig.ArenaPrizeStep.Value, 1f, 3f);
            return Mathf.Clamp(Mathf.RoundToInt(Mathf.Min(Mathf.Max(1, ModConfig.ArenaPrizeBase.Value) * Mathf.Pow(passo, bloco - 1), TetoPremio)), 1, TetoPremio);
        }

        internal static int TotalDeBlocos
        {
            get { return BlocoDe(Andares); }
        }

        const int TetoPremio = 100000;

        /// <summary>
        /// Seconds accumulated since the last check in ServerTick.
        /// </summary>
        static float _t;

        internal static void ServerTick(float dt)
        {
            // Runs only on an enabled server that has its zone system and scene, and checks once
            // every 10 s.
            if (!Enabled)
                return;
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || ZoneSystem.instance == null || ZNetScene.instance == null)
                return;

            _t += dt;
            if (_t < 10f)
                return;
            _t = 0f;

            Vector3 torre;
            // Nothing to do when the stored position is valid and the build version is current; an
            // invalid position or an older build sends the tower to be founded again.
            if (Founded(out torre) && ReadInt(KeyBuild, 0) >= BuilderVersion)
                return;

            Vector3 cNav;
            if (!CitySystem.FoundedPos(1, out cNav))
                return;
            // The tower goes 60 m along x and z from city 1, and only once that city has been
            // founded.
            Vector3 suja = cNav + new Vector3(60f, 0f, 60f);

            bool peto = false;
            foreach (ZNetPeer peer in net.GetPeers())
            {
                if (peer == null || !peer.IsReady())
                    continue;
                Vector3 q = peer.m_refPos;
                // Founding waits until a ready peer is within 300 m horizontally of that point; a
                // non-dedicated host also counts when it has a local player.
                if (Vector2.Distance(new Vector2(q.x, q.z), new Vector2(suja.x, suja.z)) <= 300f)
                {
                    peto = true;
                    break;
                }
            }
            if (!peto && !net.IsDedicated())
                peto = Player.m_localPlayer != null;
            if (!peto)
                return;

            // A dedicated server hands the point to Network.FoundDelegate.SendArena, while a
            // hosting client builds the tower itself through ArenaTower.FoundNow.
            if (net.IsDedicated())
            {
                Network.FoundDelegate.SendArena(suja);
                return;
            }

            ArenaTower.FoundNow(suja);
        }

        internal static bool LutaLibera(Character vitima, Character atacante)
        {
            if (!Enabled || vitima == null || atacante == null)
                return false;
            // Both characters must be fighters in the bout and both must stand inside the arena
            // box.
            if (!ArenaBout.EhLutador(vitima) || !ArenaBout.EhLutador(atacante))
                return false;
            return Dentro(vitima.transform.position) && Dentro(atacante.transform.position);
        }

        internal static bool Espectador(Character c)
        {
            Player p = c as Player;
            // A spectator is a player inside the arena box who is not a fighter.
            return Enabled && p != null && Dentro(p) && !ArenaBout.EhLutador(c);
        }

        internal static void AplicaVitoria(Ficha f)
        {
            f.Vitorias++;
            int teto = AndarDasRegrasNovas;
            // Below the threshold floor, each win climbs a whole block, capped at the threshold.
            // With Bloco 10, a win on floor 195 lands on 200.
            if (f.Andar < teto)
            {
                f.Andar = Mathf.Min(teto, f.Andar + Bloco);
                f.V200 = 0; f.D200 = 0;
                return;
            }

            // At or above the threshold, wins count up and the player climbs a block after
            // ArenaWinsToAdvance of them (at least 1); losses in between do not reset this count.
            f.V200++;
            if (f.V200 >= Mathf.Max(1, ModConfig.ArenaWinsToAdvance.Value))
            {
                f.Andar = Mathf.Min(Andares, f.Andar + Bloco);
                f.V200 = 0; f.D200 = 0;
            }
        }

        internal static void AplicaDerrota(Ficha f)
        {
            f.Derrotas++;
            int teto = AndarDasRegrasNovas;
            // Below the threshold floor, each loss drops a whole block, never below floor 1.
            if (f.Andar < teto)
            {
                f.Andar = Mathf.Max(1, f.Andar - Bloco);
                f.V200 = 0; f.D200 = 0;
                return;
            }

            f.D200++;
            if (f.D200 >= Mathf.Max(1, ModConfig.ArenaLossesToFall.Value))
            {
                // After ArenaLossesToFall losses at or above the threshold, the player falls to
                // the threshold minus one block, however high they were; with Bloco 10 and
                // threshold 200 that is floor 190.
                f.Andar = Mathf.Max(1, teto - Bloco);
                f.V200 = 0; f.D200 = 0;
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "Update")]
    static class ZNet_Update_ArenaPatch
    {
        /// <summary>
        /// ServerTick runs every frame with the frame's delta time; it does its own server and
        /// interval checks.
        /// </summary>
        static void Postfix(ZNet __instance)
        {
            if (__instance == null)
                return;
            ArenaSystem.ServerTick(Time.deltaTime);
        }
    }
}
