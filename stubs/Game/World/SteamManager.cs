// Stand-in for the game's SteamManager: Steam is up once the game has created it (the host program
// does, at start), and each frame it runs Steam's callbacks.
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    public static SteamManager instance;

    public static bool Initialized => instance != null;

    public virtual void Awake()
    {
        instance = this;
    }

    public virtual void Update()
    {
        Steamworks.SteamAPI.RunCallbacks();
    }
}
