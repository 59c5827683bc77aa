// Stand-in for the game's ZSyncTransform and ZSyncAnimation (keep an object's transform and animator in step with its ZDO).
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;

    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>The owner writes its transform into the ZDO; others take it from there.</summary>
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner())
        {
            if (m_syncPosition) zdo.SetPosition(transform.position);
            if (m_syncRotation) zdo.SetRotation(transform.rotation);
        }
        else
        {
            if (m_syncPosition) transform.position = zdo.GetPosition();
            if (m_syncRotation) transform.rotation = zdo.GetRotation();
        }
    }

    public void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);
}

public class ZSyncAnimation : MonoBehaviour
{
    public Animator m_animator;
    public ZNetView m_nview;

    public static int GetHash(string name) => Animator.StringToHash(name);

    public void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
        m_nview = GetComponent<ZNetView>();
    }

    public void CustomFixedUpdate(float fixedDeltaTime) { }

    public void SetTrigger(string name) => m_animator?.SetTrigger(name);

    public void SetBool(string name, bool value) => m_animator?.SetBool(name, value);

    public void SetBool(int hash, bool value) => m_animator?.SetBool(hash, value);

    public void SetFloat(string name, float value) => m_animator?.SetFloat(name, value);

    public void SetFloat(int hash, float value) => m_animator?.SetFloat(hash, value);

    public void SetInt(string name, int value) => m_animator?.SetInteger(name, value);

    public void SetSpeed(float speed)
    {
        if (m_animator != null) m_animator.speed = speed;
    }
}
