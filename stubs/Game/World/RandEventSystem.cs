// Stand-ins for the game's RandEventSystem (random raid events: the event list and the event
// running now) and RandomEvent (one event definition). Events are not rolled here.
using System;
using System.Collections.Generic;
using UnityEngine;

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    public List<RandomEvent> m_events = new List<RandomEvent>();

    public virtual void Awake()
    {
        instance = this;
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool HaveGlobalKeys(RandomEvent ev)
    {
        if (ZoneSystem.instance == null) return true;
        foreach (string key in ev.m_requiredGlobalKeys)
            if (!ZoneSystem.instance.GetGlobalKey(key)) return false;
        foreach (string key in ev.m_notRequiredGlobalKeys)
            if (ZoneSystem.instance.GetGlobalKey(key)) return false;
        return true;
    }

    public bool PlayerIsReadyForEvent(Player player, RandomEvent ev)
    {
        foreach (string key in ev.m_altRequiredPlayerKeysAll)
            if (!player.HaveUniqueKey(key)) return false;
        foreach (string key in ev.m_altNotRequiredPlayerKeys)
            if (player.HaveUniqueKey(key)) return false;
        if (ev.m_altRequiredPlayerKeysAny.Count == 0) return true;
        foreach (string key in ev.m_altRequiredPlayerKeysAny)
            if (player.HaveUniqueKey(key)) return true;
        return false;
    }
}

[Serializable]
public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public bool m_devDisabled;
    public Heightmap.Biome m_biome;
    public List<string> m_requiredGlobalKeys = new List<string>();
    public List<string> m_notRequiredGlobalKeys = new List<string>();
    public List<string> m_altRequiredPlayerKeysAny = new List<string>();
    public List<string> m_altRequiredPlayerKeysAll = new List<string>();
    public List<string> m_altNotRequiredPlayerKeys = new List<string>();
    public List<string> m_altRequiredKnownItems = new List<string>();
    public List<string> m_altRequiredNotKnownItems = new List<string>();
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    public bool m_active;
    public float m_time;
    public Vector3 m_pos = Vector3.zero;

    public RandomEvent Clone()
    {
        var copy = (RandomEvent)MemberwiseClone();
        copy.m_spawn = new List<SpawnSystem.SpawnData>();
        foreach (SpawnSystem.SpawnData data in m_spawn) copy.m_spawn.Add(data.Clone());
        return copy;
    }

}
