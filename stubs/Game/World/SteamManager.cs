// Stand-in for the game's SteamManager: Steam is never initialised here.
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    public static SteamManager instance;

    public static bool Initialized => false;

    public virtual void Awake()
    {
        instance = this;
    }
}
