// Stand-ins for the game's rendering and audio managers: ClutterSystem (grass), CameraEffects
// (post-processing), MaterialMan (per-object material values), MusicMan (music),
// CinematicsManager (the intro), DLCMan (installed DLCs) and the IMonoUpdater interface. Nothing
// is rendered or played.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    public float m_grassPatchSize = 10f;
    public float m_distance = 40f;
    public float m_amountScale = 1f;
    public bool m_menuHack;
    public Dictionary<Vector2Int, GameObject> m_patches = new Dictionary<Vector2Int, GameObject>();

    public virtual void Awake()
    {
        instance = this;
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public Vector2Int GetVegPatch(Vector3 point)
    {
        int x = Mathf.FloorToInt((point.x + m_grassPatchSize / 2f) / m_grassPatchSize);
        int y = Mathf.FloorToInt((point.z + m_grassPatchSize / 2f) / m_grassPatchSize);
        return new Vector2Int(x, y);
    }

    public void GeneratePatches(bool rebuildAll, Vector3 center)
    {
        bool generated = false;
        GeneratePatch(center, GetVegPatch(center), ref generated, rebuildAll);
    }

    public void GeneratePatch(Vector3 camPos, Vector2Int p, ref bool generated, bool rebuildAll)
    {
    }

    public void ResetGrass(Vector3 center, float radius)
    {
    }

    public void ClearAll()
    {
        m_patches.Clear();
    }
}

public class CameraEffects : MonoBehaviour
{
    public static CameraEffects instance;

    public AmplifyOcclusionEffect m_amplifyOcclusion;
    public MonoBehaviour m_postProcessing;

    public virtual void Awake()
    {
        instance = this;
        m_amplifyOcclusion = GetComponent<AmplifyOcclusionEffect>();
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ApplySettings()
    {
    }
}

public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;

    public Dictionary<int, Dictionary<int, object>> m_values = new Dictionary<int, Dictionary<int, object>>();

    public virtual void Awake()
    {
        instance = this;
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void SetValue<T>(GameObject go, int nameID, T value)
    {
        if (go == null) return;
        if (!m_values.TryGetValue(go.GetInstanceID(), out var values)) m_values[go.GetInstanceID()] = values = new Dictionary<int, object>();
        values[nameID] = value;
    }

    public void ResetValue(GameObject go, int nameID)
    {
        if (go != null && m_values.TryGetValue(go.GetInstanceID(), out var values)) values.Remove(nameID);
    }
}

public class MusicMan : MonoBehaviour
{
    [Serializable]
    public class NamedMusic
    {
        public string m_name = "";
        public AudioClip[] m_clips = new AudioClip[0];
    }

    public static MusicMan instance;

    public List<NamedMusic> m_music = new List<NamedMusic>();
    public AudioSource m_musicSource;

    public virtual void Awake()
    {
        instance = this;
        m_musicSource = GetComponent<AudioSource>();
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class CinematicsManager : MonoBehaviour
{
    public static CinematicsManager instance;

    public bool m_introOnStartup = true;

    public virtual void Awake()
    {
        instance = this;
    }
}

public class DLCMan : MonoBehaviour
{
    public static DLCMan instance;

    public virtual void Awake()
    {
        instance = this;
    }

    public bool IsDLCInstalled(string name) => string.IsNullOrEmpty(name);
}

/// <summary>Stand-in for the game's IMonoUpdater (components updated by a manager instead of Unity).</summary>
public interface IMonoUpdater
{
}
