// Stand-in for the game's EnvMan (time of day, weather environments, wind). The day and its
// fraction come from the network clock (ZNet time); nothing is rendered.
using System.Collections.Generic;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1200;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";
    public string m_forceEnv = "";
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();
    public EnvSetup m_currentEnv;
    public Vector4 m_wind = new Vector4(0f, 0f, 1f, 0.5f);

    public virtual void Awake()
    {
        instance = this;
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;

    public int GetDay() => GetDay(Now());

    public int GetDay(double time) => (int)(time / m_dayLengthSec);

    public float GetDayFraction()
    {
        if (m_debugTimeOfDay) return m_debugTime;
        double time = Now();
        return (float)(time % m_dayLengthSec / m_dayLengthSec);
    }

    public static bool IsNight()
    {
        if (instance == null) return false;
        float f = instance.GetDayFraction();
        return f <= 0.25f || f >= 0.75f;
    }

    public static bool IsWet() => instance?.m_currentEnv != null && instance.m_currentEnv.m_isWet;

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;

    public EnvSetup GetEnv(string name) => m_environments.Find(e => e != null && e.m_name == name);

    public void SetForceEnvironment(string env)
    {
        m_forceEnv = env ?? "";
        if (m_forceEnv.Length > 0) SetEnv(GetEnv(m_forceEnv), 1f, 0f, 0f, 0f, Time.deltaTime);
    }

    public void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        if (env != null) m_currentEnv = env;
    }

    public bool CheckInteriorBuildingOverride()
    {
        return false;
    }

    public Vector3 GetWindDir() => new Vector3(m_wind.x, m_wind.y, m_wind.z);

    public float GetWindIntensity() => m_wind.w;
}

/// <summary>Stand-in for the game's EnvSetup (one weather environment).</summary>
[System.Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public float m_fogDensityDay = 0.001f;
    public float m_fogDensityMorning = 0.001f;
    public float m_fogDensityEvening = 0.001f;
    public float m_sunAngle = 60f;

    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

/// <summary>Stand-in for the game's BiomeEnvSetup (the environments a biome draws from).</summary>
[System.Serializable]
public class BiomeEnvSetup
{
    public string m_name = "";
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}

/// <summary>Stand-in for the game's EnvEntry (an environment with its weight).</summary>
[System.Serializable]
public class EnvEntry
{
    public string m_environment = "";
    public float m_weight = 1f;
}
