using System.Collections.Generic;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.World
{
    // runs on the boss's owner: publishes the arena, runs the boss's mechanics while players fight it,
    // and calls for adds each time its health falls past a threshold
    public class BossController : MonoBehaviour
    {
        /// <summary>
        /// Phase 0 waits for 70 % health, phase 1 for 40 %, and phase 2 has nothing left.
        /// </summary>
        static readonly float[] Thresholds = { 0.7f, 0.4f };   // health fractions that start the next phase
        const float FightRange = 50f;                          // from the boss
        Character _boss;
        string[] _adds;
        float _nextCheck;
        string _key;       // the boss's mechanics key
        Vector3 _home;     // where the fight started
        bool _homeSet;

        static readonly Dictionary<string, string[]> AddsByBoss = new Dictionary<string, string[]>
        {
            { "Eikthyr", new[] { "Boar", "Boar", "Neck" } },
            { "gd_king", new[] { "Greydwarf", "Greydwarf", "Greydwarf_Shaman" } },
            { "Bonemass", new[] { "Draugr", "Draugr", "Blob" } },
            { "Dragon", new[] { "Hatchling", "Hatchling", "Wolf" } },
        };

        void Start()
        {
            _boss = GetComponent<Character>();
            // Names missing from the table get no adds but still change phase and announce it.
            string name = gameObject.name.Replace("(Clone)", "").Trim();
            AddsByBoss.TryGetValue(name, out _adds);
        }

        void Update()
        {
            if (_boss == null || Time.time < _nextCheck) return;
            _nextCheck = Time.time + 0.5f;
            // Only the owner runs this, so adds spawn once.
            if (!_boss.IsOwner() || _boss.IsDead()) return;
            PublishArena();
            RunMechanics();
            int phase = MobLevels.BossPhase(_boss);
            if (phase >= Thresholds.Length) return;                 // every threshold already crossed
            float health = _boss.GetHealthPercentage();
            // One phase per check. A drop from full to 30 % gives phase 1 now and phase 2 half a
            // second later.
            if (health > Thresholds[phase]) return;

            phase++;
            MobLevels.SetBossPhase(_boss, phase);
            string bossName = Localization.instance.Localize(_boss.m_name);
            string header = phase == 1 ? bossName + " calls for aid!" : bossName + " is enraged!";
            Player.MessageAllInRange(transform.position, 60f, MessageHud.MessageType.Center, header, null);
            SpawnAdds();
        }

        readonly List<Player> _engaged = new List<Player>();

        // runs the boss's mechanics while it is in a fight and at least one living player is within range
        void RunMechanics()
        {
            if (_key == null) _key = "zone:" + gameObject.name.Replace("(Clone)", "").Trim();
            if (!BossMechanics.Has(_key)) return;
            // A boss counts as in a fight once it loses 0.1 % health or its AI is alerted.
            bool engaged = _boss.GetHealthPercentage() < 0.999f || _boss.GetBaseAI() != null && _boss.GetBaseAI().IsAlerted();
            // Full health and unalerted ends the fight.
            if (!engaged) { _homeSet = false; return; }     // the next fight gets a fresh home
            _engaged.Clear();
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && !p.IsDead() && !p.InGhostMode() && Vector3.Distance(p.transform.position, transform.position) <= FightRange) _engaged.Add(p);
            }
            // No living player within 50 m: mechanics pause and no home is taken.
            if (_engaged.Count == 0) return;
            if (!_homeSet) { _home = transform.position; _homeSet = true; }
            BossMechanics.Run(new BossContext
            {
                Key = _key,
                Boss = _boss,
                Engaged = _engaged,
                Home = _home,
                SpawnAdd = (prefab, at) => SpawnAdd(prefab, at, 0.2f, 1f),
            });
        }

        // while the boss is in a fight, keeps its arena published around the spot the fight started
        void PublishArena()
        {
            bool engaged = _boss.GetHealthPercentage() < 0.999f || _boss.GetBaseAI() != null && _boss.GetBaseAI().IsAlerted();
            if (!engaged) { _arenaSet = false; return; }
            // The arena's spot is kept apart from the mechanics home and is set even with nobody
            // in range.
            if (!_arenaSet) { _arenaAt = transform.position; _arenaSet = true; }
            BossArena.Publish(_boss, _arenaAt);
        }
        Vector3 _arenaAt;
        bool _arenaSet;

        void SpawnAdds()
        {
            if (_adds == null || ZNetScene.instance == null) return;
            foreach (string add in _adds) SpawnAdd(add, transform.position);
        }

        public static Character SpawnAdd(string addName, Vector3 center, float minRange = 5f, float maxRange = 8f)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(addName) : null;
            if (prefab == null) { Plugin.Log.LogWarning("Boss add '" + addName + "' not found"); return null; }

            // up to six tries for a free spot around the center; the last try is used either way
            Vector3 spot = center;
            Vector3 ground = center;
            for (int tries = 0; tries < 6; tries++)
            {
                Vector2 offset = Random.insideUnitCircle.normalized * Random.Range(minRange, maxRange);
                spot = center + new Vector3(offset.x, 0f, offset.y);
                // Indoors the centre's height is used, not terrain height.
                spot.y = Character.InInterior(center) ? center.y + 0.5f : ZoneSystem.instance.GetGroundHeight(spot) + 0.5f;
                ground = new Vector3(spot.x, spot.y - 0.5f, spot.z);
                if (BossMechanics.FreeSpot(ground, 0.6f, 1.8f)) break;
            }
            // If no try found a free spot, the last one is used anyway.
            GameObject obj = Object.Instantiate(prefab, spot, Quaternion.identity);
            Character character = obj.GetComponent<Character>();
            if (character == null) return null;
            // Marked summoned, so BossArena.Bystander leaves it alone.
            MobLevels.MarkSummoned(character);
            MobLevels.SetRank(character, MobRank.Normal);

            character.GetBaseAI()?.SetHuntPlayer(true);
            return character;
        }
    }
}
