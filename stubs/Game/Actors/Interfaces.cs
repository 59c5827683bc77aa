// Stand-in for the game's object interfaces: Hoverable, Interactable, TextReceiver, IPlaced,
// IDestructible (with DestructibleType), and StaticTarget (a target AI can attack).
using System;
using System.Collections.Generic;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
    float GetHoverOffset() => 0f;
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public interface IPlaced
{
    void OnPlaced();
}

[Flags]
public enum DestructibleType
{
    None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7
}

public interface IDestructible
{
    DestructibleType GetDestructibleType();
    void Damage(HitData hit);
}

public class StaticTarget : MonoBehaviour
{
    public bool m_primaryTarget;
    public bool m_randomTarget = true;
    public List<Collider> m_colliders;
    public Vector3 m_localCenter;
    public bool m_haveCenter;

    public virtual bool IsPriorityTarget() => m_primaryTarget;
    public virtual bool IsRandomTarget() => m_randomTarget;

    public Vector3 GetCenter() => transform.position + m_localCenter;

    public List<Collider> GetAllColliders()
    {
        if (m_colliders == null) m_colliders = new List<Collider>(GetComponentsInChildren<Collider>());
        return m_colliders;
    }

    public Vector3 FindClosestPoint(Vector3 point) => GetCenter();
    public bool IsValidMonsterTarget() => true;
}
