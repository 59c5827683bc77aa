// Stand-in for the game's BinarySearchDictionary (sorted-array map that holds one ZDO's values of one type).
using System;
using System.Collections;
using System.Collections.Generic;

public class BinarySearchDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>, ICloneable where TKey : IComparable<TKey>
{
    public TKey[] m_keys;
    public TValue[] m_values;
    public ushort m_length;

    public BinarySearchDictionary() : this(4) { }

    public BinarySearchDictionary(int capacity)
    {
        m_keys = new TKey[Math.Max(1, capacity)];
        m_values = new TValue[Math.Max(1, capacity)];
    }

    public int Count => m_length;

    private int Find(TKey key)
    {
        int lo = 0, hi = m_length - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1;
            int c = m_keys[mid].CompareTo(key);
            if (c == 0) return mid;
            if (c < 0) lo = mid + 1; else hi = mid - 1;
        }
        return ~lo;
    }

    public bool ContainsKey(TKey key) => Find(key) >= 0;

    public bool TryGetValue(TKey key, out TValue value)
    {
        int i = Find(key);
        if (i >= 0) { value = m_values[i]; return true; }
        value = default;
        return false;
    }

    public TValue this[TKey key]
    {
        get
        {
            int i = Find(key);
            if (i < 0) throw new KeyNotFoundException(key.ToString());
            return m_values[i];
        }
        set => SetValue(key, value);
    }

    public void Add(TKey key, TValue value) => SetValue(key, value);

    /// <summary>Sets the value; returns true when the key was new.</summary>
    public bool SetValue(TKey key, TValue value)
    {
        int i = Find(key);
        if (i >= 0) { m_values[i] = value; return false; }
        i = ~i;
        if (m_length == m_keys.Length)
        {
            Array.Resize(ref m_keys, m_keys.Length * 2);
            Array.Resize(ref m_values, m_values.Length * 2);
        }
        Array.Copy(m_keys, i, m_keys, i + 1, m_length - i);
        Array.Copy(m_values, i, m_values, i + 1, m_length - i);
        m_keys[i] = key;
        m_values[i] = value;
        m_length++;
        return true;
    }

    public bool Remove(TKey key)
    {
        int i = Find(key);
        if (i < 0) return false;
        Array.Copy(m_keys, i + 1, m_keys, i, m_length - i - 1);
        Array.Copy(m_values, i + 1, m_values, i, m_length - i - 1);
        m_length--;
        m_keys[m_length] = default;
        m_values[m_length] = default;
        return true;
    }

    public void Clear()
    {
        Array.Clear(m_keys, 0, m_keys.Length);
        Array.Clear(m_values, 0, m_values.Length);
        m_length = 0;
    }

    public IEnumerable<TKey> Keys { get { for (int i = 0; i < m_length; i++) yield return m_keys[i]; } }
    public IEnumerable<TValue> Values { get { for (int i = 0; i < m_length; i++) yield return m_values[i]; } }

    public object Clone()
    {
        var c = new BinarySearchDictionary<TKey, TValue>(m_keys.Length);
        Array.Copy(m_keys, c.m_keys, m_length);
        Array.Copy(m_values, c.m_values, m_length);
        c.m_length = m_length;
        return c;
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
        for (int i = 0; i < m_length; i++) yield return new KeyValuePair<TKey, TValue>(m_keys[i], m_values[i]);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
