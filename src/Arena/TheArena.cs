/*
 * ArenaNpc keeps one herald trader near the tier-1 city centre, tagged in its ZDO with role
 * "arena". It prunes duplicates, and uses a global key and a 30-second lock to avoid spawning
 * repeatedly. ArenaClimate.ClientTick, called every client frame, runs ArenaBout's client tick.
 * Every 5 seconds it calls EnsureNpc, keeps one map pin at the tower, and forces the configured
 * environment while the local player is Dentro. When the arena is disabled, it removes the pin and
 * releases any environment it had forced.
 */
using Splatform;
using UnityEngine;
using ValheimMMO.Cities;
using ValheimMMO.Config;

namespace ValheimMMO.Arena
{
    // Arauto da torre: NPC de recepcao posto na cidade hub (tier 1).
    internal static class ArenaNpc
    {
        internal const string Papel = "arena";
        internal const string Nome = "Arauto da Torre";
        private const string KeySpawned = "mmo_arena_npc";
        /// <summary>
        /// Time.time before which EnsureNpc will not spawn again; set 30 seconds ahead after each
        /// spawn.
        /// </summary>
        private static float _travaAte;

        /// <summary>
        /// True only when ZoneSystem exists and the global key is set; EnsureNpc does nothing while
        /// this holds.
        /// </summary>
        private static bool Marcado()
        {
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(KeySpawned);
        }

        /// <summary>
        /// Destroys every herald with a valid view and removes the global key even when none were
        /// found, so EnsureNpc can place a new one. Returns how many were destroyed.
        /// </summary>
        internal static int Esquecer()
        {
            int removidos = 0;
            if (ZNetScene.instance != null)
            {
                foreach (Trader t in Object.FindObjectsByType<Trader>(FindObjectsSortMode.None))
                {
                    if (!EhArauto(t))
                        continue;
                    ZNetView nview = t.GetComponent<ZNetView>();
                    if (nview == null || !nview.IsValid())
                        continue;
                    nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(t.gameObject);
                    removidos++;
                }
            }
            ZoneSystem.instance?.RemoveGlobalKey(KeySpawned);
            if (removidos > 0)
                Plugin.Log.LogInfo(string.Format("[Arena] {0} arauto(s) removido(s).", removidos));
            return removidos;
        }

        internal static bool EhArauto(Trader t)
        {
            if (t == null)
                return false;
            ZNetView nview = t.GetComponent<ZNetView>();
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            // A missing or invalid view, or an absent role (read as the empty default), means the
            // trader is not a herald.
            return zdo != null && zdo.GetString("mmo_city_role", "") == Papel;
        }

        // Conta os arautos existentes e remove os duplicados.
        private static int ContaEPoda()
        {
            if (ZNetScene.instance == null)
                return 0;
            int total = 0;
            foreach (Trader t in Object.FindObjectsByType<Trader>(FindObjectsSortMode.None))
            {
                if (!EhArauto(t))
                    continue;
                total++;
                // The first herald found is kept. With three heralds, the second and third each
                // push total to 2, get destroyed, and drop it back to 1, so the method returns 1.
                if (total <= 1)
                    continue;
                ZNetView nview = t.GetComponent<ZNetView>();
                // A duplicate whose view is invalid is skipped but stays counted, so the result
                // can exceed 1.
                if (nview == null || !nview.IsValid())
                    continue;
                nview.ClaimOwnership();
                ZNetScene.instance.Destroy(t.gameObject);
                Plugin.Log.LogInfo("[Arena] arauto duplicado removido.");
                total--;
            }
            return total;
        }

        internal static void EnsureNpc()
        {
            if (Marcado() || ZNetScene.instance == null || Player.m_localPlayer == null)
                return;
            if (!CitySystem.FoundedPos(1, out Vector3 centro))
                return;
            if (Time.time < _travaAte)
                return;
            // Spawning only happens with the local player within 64 metres of the tier-1 centre,
            // where the area is loaded and an existing herald would be found.
            if (Vector3.Distance(Player.m_localPlayer.transform.position, centro) > 64f)
                return;
            // An already existing herald only sets the key, so a reloaded world does not get a
            // second one.
            if (ContaEPoda() > 0)
            {
                ZoneSystem.instance?.SetGlobalKey("mmo_arena_npc 1");
                return;
            }
            // Uses the tier-1 city's QuestPrefab, or "Hildir" when there is none; the prefab must
            // carry a Trader or no herald is made.
            string prefabName = CitySystem.ByTier(1)?.QuestPrefab ?? "Hildir";
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null || prefab.GetComponent<Trader>() == null)
            {
                Plugin.Log.LogWarning("[Arena] prefab de NPC '" + prefabName + "' nao serve como arauto; sem recepcao.");
                return;
            }
            // Places the herald 4.5 metres toward -z from the centre, on the ground, facing the
            // centre.
            Vector3 pos = centro + new Vector3(0f, 0f, -4.5f);
            pos.y = CitySystem.GroundY(pos);
            GameObject go = Object.Instantiate(prefab, pos, Quaternion.LookRotation(centro - pos));
            ZNetView nview = go.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
                return;
            ZDO zdo = nview.GetZDO();
            // Persistent keeps the herald saved, and the role tag is what EhArauto and the Trader
            // patches look for.
            zdo.Persistent = true;
            zdo.Set("mmo_city", 1);
            zdo.Set("mmo_city_role", Papel);
            Trader trader = go.GetComponent<Trader>();
            if (trader != null)
                trader.m_name = Nome;
            _travaAte = Time.time + 30f;
            ZoneSystem.instance?.SetGlobalKey("mmo_arena_npc 1");
            Plugin.Log.LogInfo(string.Format("[Arena] {0} posto na cidade hub em {1:F1}.", Nome, pos));
        }
    }

    // Clima forcado dentro da arena, pino no mapa e ticks de cliente.
    internal static class ArenaClimate
    {
        /// <summary>
        /// Tracks whether this code forced the environment, so it only ever clears an environment
        /// it set itself.
        /// </summary>
        private static bool _forcado;
        private static float _t;
        /// <summary>
        /// Handle of the pin this code added; null means no pin is on the map.
        /// </summary>
        private static Minimap.PinData _pino;

        private static void MarcaNoMapa()
        {
            if (Minimap.instance == null)
                return;
            if (!ArenaSystem.Enabled || !ArenaSystem.Founded(out Vector3 pos))
            {
                // Errors from RemovePin are swallowed, and the handle is dropped either way.
                if (_pino != null)
                {
                    try
                    {
                        Minimap.instance.RemovePin(_pino);
                    }
                    catch
                    {
                    }
                    _pino = null;
                }
                return;
            }
            // At most one pin is added; later calls return until the pin is removed.
            if (_pino != null)
                return;
            try
            {
                _pino = Minimap.instance.AddPin(pos, Minimap.PinType.Icon3, "Torre Celestial", false, false, 0L, default(PlatformUserID));
            }
            catch
            {
            }
        }

        internal static void ClientTick(float dt)
        {
            // While disabled this path runs every frame, unthrottled, releasing the pin and any
            // forced environment.
            if (!ArenaSystem.Enabled)
            {
                MarcaNoMapa();
                if (_forcado && EnvMan.instance != null)
                {
                    EnvMan.instance.SetForceEnvironment("");
                    _forcado = false;
                }
                return;
            }
            if (EnvMan.instance == null)
                return;
            ArenaBout.ClientTickVolta(dt);
            Player p = Player.m_localPlayer;
            if (p == null)
                return;
            _t += dt;
            // _t accumulates frame deltas: at 60 fps about 300 frames pass before the 5-second
            // work runs, then _t restarts at zero.
            if (_t < 5f)
                return;
            _t = 0f;
            ArenaNpc.EnsureNpc();
            MarcaNoMapa();
            if (ArenaSystem.Dentro(p))
            {
                string env = ModConfig.ArenaEnvironment.Value;
                // An empty ArenaEnvironment setting means no environment is forced inside the
                // arena.
                if (!string.IsNullOrEmpty(env))
                {
                    EnvMan.instance.SetForceEnvironment(env);
                    _forcado = true;
                }
            }
            else if (_forcado)
            {
                // Leaving the arena clears the forced environment with an empty name, returning
                // weather control to the game.
                EnvMan.instance.SetForceEnvironment("");
                _forcado = false;
            }
        }
    }
}
