/*
 * Chooses where a dungeon boss stands, keeps it near that spot, and hooks generation and loading
 * so bosses are created once and set up again. Pick gathers candidate points inside the placed
 * rooms, sorts them by type and by distance from the entrance, and tests each with raycasts and a
 * capsule check to find a free floor. BossAnchor periodically sends a boss back to its stored home
 * if it falls, climbs, loses the floor or wanders while not alerted. The Generate patch sets a
 * flag and mode that the Save patch reads, so spawning happens only when a full generation reaches
 * Save. Awake patches reapply the boss name, event and anchor, then queue its items for Start.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Cities;
using ValheimMMO.Config;
using ValheimMMO.Merchant;
using ValheimMMO.WorldBosses;

namespace ValheimMMO.Dungeons
{
    // Posicao do chefe dentro das salas geradas da dungeon.
    internal static class DungeonAnchors
    {
        private static int _mask;
        /// <summary>
        /// Computed on first use and cached; a zero result would simply be computed again on the
        /// next read.
        /// </summary>
        internal static int Mask => _mask == 0 ? _mask = LayerMask.GetMask("piece", "terrain", "static_solid", "Default") : _mask;

        // Candidatos, em ordem de preferencia: (1) pontos de spawn vanilla dentro das salas,
        // (2) baus do tesouro dentro das salas, (3) o centro das salas que nao sao entrada
        // nem fim. Em cada grupo, o mais longe da entrada vem primeiro.
        // Com `attempt` (a tentativa anterior falhou), toma o candidato seguinte.
        internal static Vector3? Pick(DungeonGenerator gen, List<Room> rooms, int attempt, out string how)
        {
            how = "";
            Room entrance = null;
            foreach (var r in rooms)
            {
                if (r != null && r.m_entrance)
                {
                    entrance = r;
                    break;
                }
            }
            // Distances are measured from the entrance room, or from the first room if none is
            // marked as entrance.
            Vector3 link = entrance != null ? entrance.transform.position : rooms[0].transform.position;

            // Priority 0 spawner points, 1 treasure chests, 2 room centres; all kept with their
            // squared distance from the entrance.
            var raw = new List<Cand>();
            foreach (var s in UnityEngine.Object.FindObjectsByType<CreatureSpawner>(FindObjectsSortMode.None))
            {
                if (s == null) continue;
                Vector3 p = s.transform.position;
                if (InRooms(rooms, p)) raw.Add(new Cand { Pos = p, D = (p - link).sqrMagnitude, Prio = 0, Kind = "ponto de spawn" });
            }
            foreach (var c in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                // Only containers whose object name starts with "TreasureChest" count as chests.
                if (c == null || !c.gameObject.name.StartsWith("TreasureChest", StringComparison.Ordinal)) continue;
                Vector3 p = c.transform.position;
                if (InRooms(rooms, p)) raw.Add(new Cand { Pos = p, D = (p - link).sqrMagnitude, Prio = 1, Kind = "ao lado do bau" });
            }
            foreach (var r in rooms)
            {
                // Entrance and end-cap rooms never supply a room-centre candidate.
                if (r == null || r.m_entrance || r.m_endCap) continue;
                Vector3 p = r.transform.position;
                raw.Add(new Cand { Pos = p, D = (p - link).sqrMagnitude, Prio = 2, Kind = "chao da sala" });
            }
            if (raw.Count == 0) return null;
            // Lower priority first; within one priority the greater distance first, so index 0 is
            // the deepest point of the best kind.
            raw.Sort((a, b) => a.Prio != b.Prio ? a.Prio.CompareTo(b.Prio) : b.D.CompareTo(a.D));

            // Rooms placed this frame may not yet be known to physics; syncing makes the following
            // raycasts see them.
            Physics.SyncTransforms();
            var valid = new List<Cand>();
            foreach (var c in raw)
            {
                // Room centres get a long downward probe; spawner and chest points get a short one
                // plus a line-of-sight check.
                Vector3? stand = Stand(c.Pos, c.Prio == 2);
                if (!stand.HasValue) continue;
                valid.Add(new Cand { Pos = stand.Value, Kind = c.Kind, Prio = c.Prio, D = c.D });
                // At most 10 valid points are kept, so attempts cycle through no more than 10
                // options.
                if (valid.Count >= 10) break;
            }
            if (valid.Count == 0) return null;

            // Cada tentativa toma a opcao SEGUINTE, nao a mesma outra vez.
            int idx = Mathf.Abs(attempt) % valid.Count;
            Cand best = valid[idx];
            // Text used only in the log, e.g. "chao da sala (opcao 2/4)".
            how = best.Kind + (best.Prio == 0 ? " vanilla" : "") + (idx == 0 ? " mais fundo" : $" (opcao {idx + 1}/{valid.Count})");
            return best.Pos;
        }

        /// <summary>
        /// Tests p in each room's local space against a box of half its size plus 0.5 horizontally
        /// and 1 vertically: a room of width 8 accepts |x| up to 4.5.
        /// </summary>
        internal static bool InRooms(List<Room> rooms, Vector3 p)
        {
            foreach (var r in rooms)
            {
                if (r == null) continue;
                Vector3 l = r.transform.InverseTransformPoint(p);
                Vector3Int s = r.m_size;
                if (Mathf.Abs(l.x) <= s.x * 0.5f + 0.5f && Mathf.Abs(l.y) <= s.y * 0.5f + 1f && Mathf.Abs(l.z) <= s.z * 0.5f + 0.5f) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first nearby spot with floor below, headroom above and, for non-centre
        /// points, a clear line from the original point; null if none of the offsets works.
        /// </summary>
        internal static Vector3? Stand(Vector3 p, bool fromRoomCenter)
        {
            float start = fromRoomCenter ? 0.5f : 1.5f;
            float len = fromRoomCenter ? 12f : 4f;
            foreach (var off in Offsets())
            {
                // Centre probes start 0.5 above and reach 12 down; other probes start 1.5 above
                // and reach 4 down.
                if (!Physics.Raycast(p + off + Vector3.up * start, Vector3.down, out var hit, len, Mask))
                    continue;
                // Lifted 0.15 above the hit so the capsule test and the spawn do not start in the
                // floor.
                Vector3 pos = hit.point + Vector3.up * 0.15f;
                // A 0.35 radius capsule from 0.5 to 1.5 above the spot must be free of geometry.
                if (Physics.CheckCapsule(pos + Vector3.up * 0.5f, pos + Vector3.up * 1.5f, 0.35f, Mask))
                    continue;
                // Rejects spots behind a wall from the chest or spawner, e.g. on the far side of a
                // partition.
                if (!fromRoomCenter && Physics.Linecast(p + Vector3.up, pos + Vector3.up, Mask))
                    continue;
                return pos;
            }
            return null;
        }

        /// <summary>
        /// Yields the point itself, then 8 directions 45 degrees apart at 1 m and at 2 m: 17
        /// offsets tried in that order.
        /// </summary>
        private static IEnumerable<Vector3> Offsets()
        {
            yield return Vector3.zero;
            for (int ring = 1; ring <= 2; ring++)
                for (int i = 0; i < 8; i++)
                {
                    float a = i * 45f * Mathf.Deg2Rad;
                    yield return new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * ring;
                }
        }

        private struct Cand
        {
            public Vector3 Pos;
            public float D;
            public int Prio;
            public string Kind;
        }
    }

    // Devolve o chefe a posicao de origem se ele cair, subir, ficar sem chao ou, sem estar
    // alertado, se afastar mais de 35 m. So roda no dono, fora do servidor dedicado.
    internal sealed class BossAnchor : MonoBehaviour
    {
        private Character _c;
        private BaseAI _ai;
        private SpawnFreeze _freeze;
        /// <summary>
        /// Fixed-time accumulator, so checks run once every 2 seconds.
        /// </summary>
        private float _t;
        private int _returns;
        /// <summary>
        /// Starts far in the past so the first return is logged at once.
        /// </summary>
        private float _lastLog = -999f;

        private void Awake()
        {
            _c = GetComponent<Character>();
            _ai = GetComponent<BaseAI>();
            _freeze = GetComponent<SpawnFreeze>();
        }

        private void FixedUpdate()
        {
            // Only the ZDO owner moves the boss, so clients do not fight over its position.
            if (_c == null || _c.m_nview == null || !_c.m_nview.IsValid() || !_c.m_nview.IsOwner()) return;
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            if (_freeze == null) _freeze = GetComponent<SpawnFreeze>();
            // No checks while SpawnFreeze holds the boss, so the spawn position is not judged
            // before it settles.
            if (_freeze != null && _freeze.Frozen) return;
            _t += Time.fixedDeltaTime;
            if (_t < 2f) return;
            _t = 0f;

            // A creature without a stored home is never moved.
            if (!_c.m_nview.GetZDO().GetVec3(DungeonBosses.ZdoHome, out Vector3 home)) return;
            Vector3 cur = transform.position;
            string why = null;
            // Checks run in order and the first match is the reason: vertical drift over 4 m, then
            // no floor within 6 m, then a wander over 35 m.
            if (cur.y < home.y - 4f) why = "caiu";
            else if (cur.y > home.y + 4f) why = "subiu";
            else if (!Physics.Raycast(cur + Vector3.up * 0.5f, Vector3.down, 6f, DungeonAnchors.Mask)) why = "sem chao";
            // Alertado, o chefe pode perseguir a vontade.
            else if ((_ai == null || !_ai.IsAlerted()) && Vector2.Distance(new Vector2(cur.x, cur.z), new Vector2(home.x, home.z)) > 35f) why = "vagou";
            if (why == null) return;

            transform.position = home;
            if (_c.m_body != null)
            {
                // The rigidbody is moved and stopped too; otherwise physics could pull the boss
                // back or keep its fall speed.
                _c.m_body.position = home;
                _c.m_body.linearVelocity = Vector3.zero;
            }
            _returns++;
            // Logs at most once every 30 seconds; the counter still counts every return.
            if (Time.time - _lastLog > 30f)
            {
                _lastLog = Time.time;
                Plugin.Log.LogWarning($"[Dungeon] chefe '{_c.m_name}' fora do lugar ({why}: {cur}); devolvido a {home} ({_returns}x).");
            }
        }
    }

    /// <summary>
    /// Targets the Generate overload taking a seed and a spawn mode.
    /// </summary>
    [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.Generate), new[] { typeof(int), typeof(ZoneSystem.SpawnMode) })]
    internal static class DungeonGenerator_Generate_Patch
    {
        internal static ZoneSystem.SpawnMode CurrentMode;
        internal static bool Generating;
        // The mode and flag are stored for the Save patch, which runs during Generate.
        private static void Prefix(ZoneSystem.SpawnMode mode) { CurrentMode = mode; Generating = true; }
        private static void Postfix() => Generating = false;
    }

    // Fim do gerador: o Save() roda depois de todas as salas montadas.
    [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.Save))]
    internal static class DungeonGenerator_Save_Patch
    {
        private static void Postfix(DungeonGenerator __instance)
        {
            // Save outside Generate (e.g. on other saves) never spawns a boss.
            if (!DungeonGenerator_Generate_Patch.Generating) return;
            // A construcao de um interior de cidade tambem passa pelo gerador.
            if (CityInterior.Construindo) return;
            // So a geracao completa.
            if (DungeonGenerator_Generate_Patch.CurrentMode != ZoneSystem.SpawnMode.Full) return;
            // Passes a copy of the placed rooms; any exception is logged so generation carries on.
            try { DungeonBosses.SpawnFor(__instance, new List<Room>(DungeonGenerator.m_placedRooms)); }
            catch (Exception e) { Plugin.Log.LogError($"[Dungeon] Falha ao spawnar boss: {e}"); }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
    internal static class Character_Awake_DungeonBossPatch
    {
        /// <summary>
        /// Reapplies the name, boss flag and event and adds the anchor each time a boss loads,
        /// since those live only on the component.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            if (!DungeonBosses.IsDungeonBoss(__instance, out var tier)) return;
            DungeonBosses.ApplyPresentation(__instance, tier);
            // The home position is kept in the ZDO, so the new anchor returns the boss to its
            // original spot.
            if (__instance.GetComponent<BossAnchor>() == null) __instance.gameObject.AddComponent<BossAnchor>();
            Plugin.Log.LogInfo($"[Dungeon] chefe presente: '{tier.Title}' (tier {tier.Id}, {__instance.name.Replace("(Clone)", "")}) em {__instance.transform.position}.");
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Awake))]
    internal static class Humanoid_Awake_DungeonBossPatch
    {
        private static void Postfix(Humanoid __instance)
        {
            if (!DungeonBosses.IsDungeonBoss(__instance, out var tier)) return;
            // Items are read from the boss ZDO and given in Start through DeferredEquip rather
            // than in Awake.
            string items = __instance.m_nview.GetZDO().GetString(DungeonBosses.ZdoItems, "");
            DungeonBosses.GiveItemsDeferred(__instance, items);
        }
    }
}
