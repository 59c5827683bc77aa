// Stand-ins for the game's RandEventSystem (random raid events: the event list and the event
// running now) and RandomEvent (one event definition). Events are not rolled here.
using System;
using System.Collections.Generic;
using UnityEngine;

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    public float m_eventIntervalMin = 1f;
    public float m_eventChance = 25f;
    public float m_randomEventRange = 200f;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    public RandomEvent m_randomEvent;
    public RandomEvent m_forcedEvent;
    public RandomEvent m_activeEvent;

    public virtual void Awake()
    {
        instance = this;
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;

    public RandomEvent GetActiveEvent() => m_activeEvent;

    public void ResetRandomEvent()
    {
        m_randomEvent = null;
        m_activeEvent = null;
    }

    public void SetRandomEventByName(string name, Vector3 pos)
    {
        RandomEvent ev = GetEvent(name);
        if (ev == null) return;
        SetRandomEvent(ev.Clone(), pos);
    }

    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        if (ev != null)
        {
            ev.m_pos = pos;
            ev.m_time = 0f;
        }
        m_randomEvent = ev;
        m_activeEvent = ev;
    }

    public RandomEvent GetEvent(string name) => m_events.Find(e => e != null && e.m_name == name);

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
    public bool m_random = true;
    public float m_duration = 60f;
    public bool m_nearBaseOnly = true;
    public bool m_pauseIfNoPlayerInArea = true;
    public float m_eventRange = 60f;
    public float m_standaloneInterval;
    public float m_standaloneChance;
    public float m_spawnerDelay;
    public Heightmap.Biome m_biome;
    public List<string> m_requiredGlobalKeys = new List<string>();
    public List<string> m_notRequiredGlobalKeys = new List<string>();
    public List<string> m_altRequiredPlayerKeysAny = new List<string>();
    public List<string> m_altRequiredPlayerKeysAll = new List<string>();
    public List<string> m_altNotRequiredPlayerKeys = new List<string>();
    public List<string> m_altRequiredKnownItems = new List<string>();
    public List<string> m_altRequiredNotKnownItems = new List<string>();
    public string m_startMessage = "";
    public string m_endMessage = "";
    public string m_forceMusic = "";
    public string m_forceEnvironment = "";
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    public bool m_firstActivation = true;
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

    public string GetHudText() => m_startMessage;

    public bool IsActive() => m_active;
}
