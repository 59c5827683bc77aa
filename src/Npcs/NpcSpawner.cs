using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Quests;
using ValheimMMO.World;
using ValheimMMO.World.Builds;

namespace ValheimMMO.Npcs
{
    /// <summary>
    /// Raises the starter camp's quest NPCs once the local player comes within 150 units of the
    /// start temple and its zone is loaded. The camp is raised only as a whole: while any raised
    /// NPC still exists, nothing new is spawned.
    /// </summary>
    public static class NpcSpawner
    {
        private static Vector3? _campCenter;
        public static Vector3? CampCenter { get { return _campCenter; } }

        private static readonly List<GameObject> Spawned = new List<GameObject>();

        private static float _nextCheck;

        public static void Tick()
        {
            // Tick may be called every frame, but the real check runs at most once per second of
            // game time.
            if (Time.time < _nextCheck)
            {
                return;
            }
            _nextCheck = Time.time + 1f;

            Player player = Player.m_localPlayer;

            // Out of a world: the NPCs go and are raised again around the camp on the next load.
            if (ZoneSystem.instance == null || ZNetScene.instance == null)
            {
                foreach (GameObject gone in Spawned)
                {
                    if (gone != null)
                    {
                        Object.Destroy(gone);
                    }
                }
                // The centre is cleared too, so the next world looks up its own start temple.
                Spawned.Clear();
                _campCenter = null;
                if (ZoneSystem.instance == null)
                {
                    // Nothing of the old world may reach the next one.
                    WorldUtil.Reset();
                }
                return;
            }
            if (player == null)
            {
                return;
            }

            // Destroyed NPCs compare equal to null in Unity and drop out here. The camp is raised
            // again only when every one of them is gone.
            Spawned.RemoveAll(delegate (GameObject go) { return go == null; });
            if (Spawned.Count > 0)
            {
                return;
            }

            if (!_campCenter.HasValue)
            {
                Vector3 temple;
                // The temple may not be known yet. The lookup is retried on the next check and
                // cached once it succeeds.
                if (!WorldUtil.TryGetStartTemple(out temple))
                {
                    return;
                }
                _campCenter = temple;
            }

            Vector3 center = _campCenter.Value;
            // For example, a player 160 units from the centre gets nothing raised, and neither
            // does one standing near an unloaded zone.
            if (Vector3.Distance(player.transform.position, center) > 150f
                || !ZoneSystem.instance.IsZoneLoaded(center))
            {
                return;
            }

            // An NPC already in the scene under the same id is reused instead of raised twice.
            Dictionary<string, GameObject> saved = new Dictionary<string, GameObject>();
            // If several objects share an id, the last one found is kept.
            foreach (QuestNpc old in Object.FindObjectsOfType<QuestNpc>())
            {
                if (old != null && old.Def != null && old.Def.id != null)
                {
                    saved[old.Def.id] = old.gameObject;
                }
            }

            // The Start camp's people: only NPCs without a camp or of the starter camp are raised here.
            foreach (NpcDef def in QuestManager.Db.npcs)
            {
                if (!string.IsNullOrEmpty(def.camp) && def.camp != "starter")
                {
                    continue;
                }
                // Skipped here: NPCs whose role is off, NPCs with a key set, and NPCs that
                // RepeatableNpcs hides.
                if (!def.RoleOn || !string.IsNullOrEmpty(def.key) || RepeatableNpcs.Hidden(def))
                {
                    continue;
                }

                if (def.id != null && saved.ContainsKey(def.id))
                {
                    Spawned.Add(saved[def.id]);
                    continue;
                }

                GameObject npc = Spawn(def, center);
                if (npc != null)
                {
                    Spawned.Add(npc);
                }
            }
        }

        /// <summary>
        /// A staged spot from CampBuilder wins. Otherwise the offset is applied to the centre:
        /// centre (100, _, 200) with offset (3, -2) gives (103, ground, 198).
        /// </summary>
        public static Vector3 PositionOf(NpcDef def, Vector3 center)
        {
            Vector3 staged;
            float stagedYaw;
            if (CampBuilder.TrySpot(def, out staged, out stagedYaw))
            {
                return staged;
            }
            Vector3 pos = new Vector3(center.x + def.offsetX, 0f, center.z + def.offsetZ);
            float ground;
            // If the ground is not yet loaded under the spot, the world generator's height is used
            // instead.
            pos.y = ZoneSystem.instance.GetGroundHeight(pos, out ground) ? ground : WorldGenerator.instance.GetHeight(pos.x, pos.z);
            return pos;
        }

        public static GameObject SpawnNpc(NpcDef def, Vector3 center)
        {
            return Spawn(def, center);
        }

        /// <summary>Binds the spawner's own options, after those of <see cref="NpcLife.Bind"/>.</summary>
        public static void Bind(ConfigFile config)
        {
            NpcLife.Bind(config);
            PlayerModels = config.Bind("Npcs", "PlayerModels", true,
                "NPCs are Vikings: dressed player models with gear of their camp's biome and their trade (Npcs/NpcOutfits). " +
                "Off = the old vanilla trader copies");
        }

        internal static ConfigEntry<bool> PlayerModels;

        /// <summary>Why this NPC keeps the copied vanilla model; null = it gets the player model (Npcs/PlayerModelNpc).</summary>
        public static string LegacyReason(NpcDef def)
        {
            if (def.legacyModel)
            {
                return "legacyModel in data";
            }
            if (PlayerModels != null && !PlayerModels.Value)
            {
                return "config Npcs.PlayerModels off";
            }
            return null;
        }

        /// <summary>Creates the NPC: model, collider, identity and life wiring (Npcs/NpcLife).</summary>
        private static GameObject Spawn(NpcDef def, Vector3 center)
        {
            Vector3 pos = PositionOf(def, center);
            float yaw;
            Vector3 staged;
            // The staged yaw is used when there is one; otherwise the definition's own facing
            // applies.
            if (!CampBuilder.TrySpot(def, out staged, out yaw))
            {
                yaw = def.facing;
            }
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);

            string legacy = LegacyReason(def);
            if (legacy != null)
            {
                GameObject copy = LegacyCopy(def, pos, rot);
                if (copy == null)
                {
                    return null;
                }
                copy.AddComponent<QuestNpc>().Def = def;
                NpcModelInfo legacyInfo = copy.AddComponent<NpcModelInfo>();
                legacyInfo.Def = def;
                legacyInfo.Legacy = legacy; // asked for the copy: not a failure
                legacyInfo.Visual = copy;
                // The copy is planted on the ground at its spot.
                NpcGroundSettle.Attach(copy, def);
                Plugin.Log.LogInfo("Spawned NPC " + def.name + " (legacy model) at " + pos);
                return copy;
            }

            GameObject npc = new GameObject("ValheimMMO_NPC_" + def.id);
            npc.transform.SetPositionAndRotation(pos, rot);
            // NameToLayer returns -1 when the layer is missing, and the object then keeps the
            // default layer.
            int layer = LayerMask.NameToLayer("character");
            if (layer >= 0)
            {
                npc.layer = layer;
            }

            CapsuleCollider col = npc.AddComponent<CapsuleCollider>();
            // The centre sits at half the 1.9 height, so the capsule runs from the anchor's feet
            // to 1.9 above them.
            col.center = new Vector3(0f, 0.95f, 0f);
            col.height = 1.9f;
            col.radius = 0.4f;
            npc.AddComponent<QuestNpc>().Def = def;
            NpcModelInfo info = npc.AddComponent<NpcModelInfo>();
            info.Def = def;
            // Info is filled in before NpcLife and before the enqueue, so both see the same
            // identity object.
            npc.AddComponent<NpcLife>().Info = info;

            // The Player instantiate waits for a frame-budgeted queue (Npcs/PlayerModelNpc),
            // so a new world warming many camps never builds them all inside one frame.
            PlayerModelNpc.Enqueue(info);

            // Every NPC, copies included, is planted on the ground once.
            NpcGroundSettle.Attach(npc, def);

            Plugin.Log.LogInfo("Spawned NPC " + def.name + " (player model) at " + pos);
            return npc;
        }

        /// <summary>The old model: a copy of the vanilla NPC prefab, stripped of the game's behaviour.</summary>
        public static GameObject LegacyCopy(NpcDef def, Vector3 pos, Quaternion rot)
        {
            GameObject template = null;
            // The first name in def.prefabs that exists in the scene is used, in list order.
            foreach (string p in def.prefabs)
            {
                template = ZNetScene.instance.GetPrefab(p);
                if (template != null)
                {
                    break;
                }
            }
            if (template == null)
            {
                Plugin.Log.LogWarning("NPC " + def.id + ": none of the prefabs [" + string.Join(", ", def.prefabs.ToArray()) + "] exist");
                return null;
            }

            // The flag goes back to false in finally, so a throwing Instantiate never leaves it
            // set for the game's own spawns.
            ZNetView.m_forceDisableInit = true;
            GameObject npc;
            try
            {
                npc = Object.Instantiate(template, pos, rot);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
            npc.name = "ValheimMMO_NPC_" + def.id;

            // The copy is a finished creature prefab: the game's own components must not wake up here.
            // The dependents go with their component, deepest first, so none of their requirements is torn away under them.
            LocalPrefab.DestroyDependentsFirst(npc.GetComponentsInChildren<MonoBehaviour>(true).Where(
                delegate (MonoBehaviour mb) { return mb != null && mb.GetType().Assembly == typeof(ZNetView).Assembly; }));
            // Without rigidbodies the copy cannot fall or be pushed from its spot.
            foreach (Rigidbody rb in npc.GetComponentsInChildren<Rigidbody>(true))
            {
                Object.DestroyImmediate(rb);
            }
            // A copy without a collider gets a body of its own.
            if (npc.GetComponentInChildren<Collider>() == null)
            {
                CapsuleCollider col = npc.AddComponent<CapsuleCollider>();
                // This is the same feet-up layout as the player-model capsule: the centre is at 1,
                // half of the height of 2.
                col.center = new Vector3(0f, 1f, 0f);
                col.height = 2f;
                col.radius = 0.5f;
            }
            return npc;
        }
    }
}
