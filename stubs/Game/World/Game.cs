// Stand-in for the game's Game (the running game session: the player profile, difficulty
// settings, the local player's spawn and respawn at the world's start location, the intro of a
// fresh character, logout). Awake sets Game.instance.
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
    /// <summary>Seconds between the local player's death and its respawn.</summary>
    public float m_respawnAfterDeath = 3f;
    /// <summary>Seconds a requested respawn waits (m_respawnWait counts the time waited).</summary>
    public float m_respawnDelay;
    /// <summary>How long a fresh character's arrival (the intro) lasts, unless skipped.</summary>
    public float m_introDuration = 10f;
    public float m_introTimer;
    public HashSet<int> PortalPrefabHash = new HashSet<int>();

    public virtual void Awake()
    {
        instance = this;
        if (m_playerProfile == null) m_playerProfile = m_profile ?? new PlayerProfile("Player");
        // The portals of the world are the objects whose prefab is a teleport (ZDOMan.GetPortalList).
        if (ZNetScene.instance != null)
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                if (prefab != null && prefab.GetComponent<TeleportWorld>() != null) PortalPrefabHash.Add(prefab.name.GetStableHashCode());
    }

    public virtual void Start()
    {
        // A character that never entered a world gets the intro on its first spawn.
        if (m_playerProfile != null && m_playerProfile.m_firstSpawn) m_queuedIntro = true;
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
        UpdateIntro(Time.deltaTime);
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

    /// <summary>Asks for the local player to be (re)spawned after the given delay.</summary>
    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        m_requestRespawn = true;
        m_respawnDelay = delay;
        m_respawnWait = 0f;
    }

    public void UpdateRespawn(float dt)
    {
        if (m_shuttingDown || ZNet.instance == null) return;
        // A client's player is spawned once it is connected to its server (a world's own host asks
        // for its spawn with the world).
        if (!m_requestRespawn && Player.m_localPlayer == null && !ZNet.instance.IsServer()
            && ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected) RequestRespawn(0f);
        if (!m_requestRespawn) return;
        m_respawnWait += dt;
        if (m_respawnWait < m_respawnDelay) return;
        // Waits until the world knows its spawn point.
        if (!FindSpawnPoint(out Vector3 point)) return;
        // The body it replaces (dead or alive) is saved and leaves; the world around the spawn
        // point loads, then the new body is spawned there.
        Player old = Player.m_localPlayer;
        if (old != null)
        {
            m_playerProfile?.SavePlayerData(old);
            Player.m_localPlayer = null;
            if (ZNetScene.instance != null && old.m_nview != null && old.m_nview.IsValid()) ZNetScene.instance.Destroy(old.gameObject);
            else Destroy(old.gameObject);
        }
        ZNet.instance.SetReferencePosition(point);
        if (ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(point)) return;
        SpawnPlayer(point);
    }

    /// <summary>Where the local player spawns, on the ground: the logout point on the session's first
    /// spawn, else the bed's spawn point, else the world's start location.</summary>
    public bool FindSpawnPoint(out Vector3 point)
    {
        point = Vector3.zero;
        PlayerProfile profile = m_playerProfile;
        if (m_firstSpawn && profile != null && profile.HaveLogoutPoint()) point = profile.GetLogoutPoint();
        else if (profile != null && profile.HaveCustomSpawnPoint()) point = profile.GetCustomSpawnPoint();
        else if (ZoneSystem.instance == null || !ZoneSystem.instance.GetLocationIcon(m_StartLocation, out point))
        {
            // A client that was sent no start location spawns in the world's middle after a while.
            if (ZNet.instance.IsServer() || m_respawnWait < 10f) return false;
            point = Vector3.zero;
        }
        if (ZoneSystem.instance != null) point.y = Mathf.Max(point.y, ZoneSystem.instance.GetGroundHeight(point));
        return true;
    }

    /// <summary>The local player: a new instance of the player prefab at the spawn point, with the
    /// profile's character data.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        m_requestRespawn = false;
        m_respawnWait = 0f;
        GameObject prefab = m_playerPrefab != null ? m_playerPrefab : ZNetScene.instance?.GetPrefab("Player");
        GameObject go;
        if (prefab != null && prefab.GetComponent<Player>() != null)
        {
            go = Instantiate(prefab, spawnPoint, Quaternion.identity);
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
        m_playerProfile?.LoadPlayerData(player);
        // A body spawned after a death starts whole.
        if (player.GetHealth() <= 0f) player.SetHealth(player.GetMaxHealth());
        bool firstSpawn = m_playerProfile != null && m_playerProfile.m_firstSpawn;
        if (m_playerProfile != null) m_playerProfile.m_firstSpawn = false;
        m_firstSpawn = false;
        if (m_queuedIntro)
        {
            m_queuedIntro = false;
            player.SetIntro(true);
            m_introTimer = m_introDuration;
        }
        player.OnSpawned(firstSpawn);
        ZLog.Log("Spawned " + player.GetPlayerName() + " at " + spawnPoint);
        return player;
    }

    /// <summary>The intro ends by itself once its time is up.</summary>
    public void UpdateIntro(float dt)
    {
        if (m_introTimer <= 0f) return;
        m_introTimer -= dt;
        if (m_introTimer <= 0f && Player.m_localPlayer != null) Player.m_localPlayer.SetIntro(false);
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
        // The character leaves the world and the session ends.
        m_requestRespawn = false;
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            if (ZNetScene.instance != null && player.m_nview != null && player.m_nview.IsValid()) ZNetScene.instance.Destroy(player.gameObject);
            else Destroy(player.gameObject);
        }
        if (ZNet.instance != null) ZNet.instance.Shutdown(save);
        // Back to the main menu (the start scene), where the player may join again.
        if (changeToStartScene) UnityEngine.SceneManagement.SceneManager.LoadScene("start");
    }

    public bool InIntro(bool includeQueued = false)
        => (includeQueued && m_queuedIntro) || (m_introTimer > 0f && Player.m_localPlayer != null && Player.m_localPlayer.InIntro());

    public bool WaitingForRespawn() => m_requestRespawn;

    public void SkipIntro()
    {
        m_queuedIntro = false;
        if (m_introTimer > 0f && Player.m_localPlayer != null) Player.m_localPlayer.SetIntro(false);
        m_introTimer = 0f;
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
