// Stand-in for the game's GameCamera (the player camera rig). Awake sets instance; no rendering.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public Camera m_camera;
    public Camera m_skyCamera;
    public float m_fov = 65f;
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public bool m_mouseCapture;
    public bool m_freeFly;
    public Vector3 m_smoothedCameraUp = Vector3.up;
    public Vector3 m_smoothedCameraUpVel;
    public float m_shakeIntensity;

    public virtual void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public virtual void LateUpdate()
    {
        float dt = Time.deltaTime;
        UpdateMouseCapture();
        UpdateCamera(dt);
    }

    /// <summary>The mouse is captured (mouse look) while the local player is in the world.</summary>
    public void UpdateMouseCapture()
    {
        m_mouseCapture = Player.m_localPlayer != null;
    }

    public void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_freeFly) return;
        GetCameraPosition(dt, out Vector3 pos, out Quaternion rot);
        transform.position = pos;
        transform.rotation = rot;
    }

    public void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        Vector3 eye = player != null ? player.GetEyePoint() : transform.position;
        rot = transform.rotation;
        pos = eye - rot * Vector3.forward * m_distance;
    }

    public static bool InFreeFly() => instance != null && instance.m_freeFly;

    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        m_shakeIntensity = Mathf.Max(m_shakeIntensity, strength);
    }
}
