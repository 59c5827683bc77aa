// Stand-in for the game's Game (the running game session: the player profile, difficulty
// settings, logout). Awake sets Game.instance.
using System.Collections.Generic;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    public static int m_worldLevel;
    public static float m_durabilityRate = 1f;
    public static float m_playerDamageRate = 1f;
    public static float m_localDamgeTakenRate = 1f;
    public static float m_enemyDamageRate = 1f;
    public static float m_enemySpeedSize = 1f;
    public static float m_enemyLevelUpRate = 1f;
    public static float m_staminaRate = 1f;
    public static float m_staminaRegenRate = 1f;
    public static PlayerProfile m_profile;

    public GameObject m_playerPrefab;
    public string m_StartLocation = "StartTemple";
    public int m_worldLevelEnemyBaseAC = 100;
    public float m_worldLevelMineHPMultiplier = 2f;
    public float m_difficultyScaleRange = 200f;
    public int m_difficultyScaleMaxPlayers = 5;
    public float m_damageScalePerPlayer = 0.04f;
    public float m_healthScalePerPlayer = 0.3f;
    public int m_forcePlayers;
    public PlayerProfile m_playerProfile;
    public bool m_requestRespawn;
    public float m_respawnWait;
    public bool m_firstSpawn = true;
    public bool m_queuedIntro;
    public bool m_sleeping;
    public bool m_shuttingDown;
    public HashSet<int> PortalPrefabHash = new HashSet<int>();

    public virtual void Awake()
    {
        instance = this;
        if (m_playerProfile == null) m_playerProfile = m_profile ?? new PlayerProfile("Player");
    }

    public virtual void Start()
    {
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public virtual void Update()
    {
        // A client whose connection failed or ended goes back to the main menu (which shows why).
        if (ZNet.instance != null && !ZNet.instance.IsServer() && ZNet.GetConnectionStatus() > ZNet.ConnectionStatus.Connected && !m_shuttingDown)
        {
            m_shuttingDown = true;
            ZLog.Log("Back to the main menu: " + ZNet.GetConnectionStatus());
            UnityEngine.SceneManagement.SceneManager.LoadScene("start");
            return;
        }
        UpdatePause();
        UpdateRespawn(Time.deltaTime);
        UpdateSleeping();
    }

    /// <summary>The profile the game plays (chosen at the main menu).</summary>
    public static void SetProfile(PlayerProfile profile)
    {
        m_profile = profile;
    }

    public void UpdatePause()
    {
    }

    /// <summary>A client's player is spawned once it is connected to its server (a world's own host spawns with the world).</summary>
    public void UpdateRespawn(float dt)
    {
        if (Player.m_localPlayer != null || ZNet.instance == null || ZNet.instance.IsServer()) return;
        if (ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected) return;
        SpawnPlayer(m_playerProfile.HaveLogoutPoint() ? m_playerProfile.GetLogoutPoint() : Vector3.zero);
    }

    /// <summary>The local player from the profile: an instance of the Player prefab at the point, with the profile's player data.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject prefab = m_playerPrefab != null ? m_playerPrefab : ZNetScene.instance?.GetPrefab("Player");
        GameObject go;
        if (prefab != null && prefab.GetComponent<Player>() != null)
        {
            go = Object.Instantiate(prefab, spawnPoint, Quaternion.identity);
        }
        else
        {
            go = new GameObject("Player");
            go.SetActive(false);
            go.transform.position = spawnPoint;
            go.AddComponent<ZNetView>();
            go.AddComponent<Player>();
            go.SetActive(true);
        }
        Player player = go.GetComponent<Player>();
        player.SetLocalPlayer();
        if (m_playerProfile.m_playerData != null) player.Load(new ZPackage(m_playerProfile.m_playerData));
        player.OnSpawned(m_firstSpawn);
        m_firstSpawn = false;
        ZLog.Log("Spawned " + player.GetPlayerName() + " at " + spawnPoint);
        return player;
    }

    public void UpdateSleeping()
    {
        if (!ZNet.instance || !ZNet.instance.IsServer()) return;
        if (EverybodyIsTryingToSleep()) SleepStart();
    }

    public bool EverybodyIsTryingToSleep()
    {
        List<Player> players = Player.GetAllPlayers();
        if (players.Count == 0) return false;
        foreach (Player player in players)
            if (!player.InBed()) return false;
        return true;
    }

    public void SleepStart()
    {
        m_sleeping = true;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void SavePlayerProfile(bool setLogoutPoint, bool upload = false)
    {
        m_playerProfile?.SavePlayerData(Player.m_localPlayer);
        m_playerProfile?.Save();
    }

    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        if (save) SavePlayerProfile(true);
    }

    public bool InIntro(bool includeQueued = false) => false;

    public bool WaitingForRespawn() => m_requestRespawn;

    public void SkipIntro()
    {
        m_queuedIntro = false;
    }

    public void SetForcePlayerDifficulty(int players)
    {
        m_forcePlayers = players;
    }

    public int GetPlayerDifficulty(Vector3 pos)
    {
        if (m_forcePlayers > 0) return m_forcePlayers;
        int count = Player.GetPlayersInRangeXZ(pos, m_difficultyScaleRange);
        return Mathf.Clamp(count, 1, m_difficultyScaleMaxPlayers);
    }

    public float GetDifficultyDamageScalePlayer(Vector3 pos)
    {
        int players = GetPlayerDifficulty(pos);
        return 1f + (players - 1) * m_damageScalePerPlayer;
    }

    public float GetDifficultyDamageScaleEnemy(Vector3 pos)
    {
        int players = GetPlayerDifficulty(pos);
        return 1f / (1f + (players - 1) * m_healthScalePerPlayer);
    }

    public int ScaleDrops(GameObject drop, int amount) => Mathf.Max(0, amount);

    public int ScaleDrops(GameObject drop, int amountMin, int amountMax) => ScaleDrops(drop, UnityEngine.Random.Range(amountMin, amountMax));

}
