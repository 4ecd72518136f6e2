// Stand-in for Valheim's BinarySearchDictionary (a small map over sorted keys); not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;

public class BinarySearchDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
{
    readonly List<TKey> m_keys = new List<TKey>();
    readonly List<TValue> m_values = new List<TValue>();
    static readonly IComparer<TKey> s_comparer = Comparer<TKey>.Default;

    public int Count => m_keys.Count;

    public TValue this[TKey key]
    {
        get
        {
            int index = m_keys.BinarySearch(key, s_comparer);
            if (index < 0) throw new KeyNotFoundException(key.ToString());
            return m_values[index];
        }
        set
        {
            int index = m_keys.BinarySearch(key, s_comparer);
            if (index >= 0) { m_values[index] = value; return; }
            m_keys.Insert(~index, key);
            m_values.Insert(~index, value);
        }
    }

    public void Add(TKey key, TValue value)
    {
        int index = m_keys.BinarySearch(key, s_comparer);
        if (index >= 0) throw new ArgumentException("An element with the same key already exists: " + key);
        m_keys.Insert(~index, key);
        m_values.Insert(~index, value);
    }

    public bool ContainsKey(TKey key) => m_keys.BinarySearch(key, s_comparer) >= 0;

    public bool TryGetValue(TKey key, out TValue value)
    {
        int index = m_keys.BinarySearch(key, s_comparer);
        if (index < 0) { value = default(TValue); return false; }
        value = m_values[index];
        return true;
    }

    public bool Remove(TKey key)
    {
        int index = m_keys.BinarySearch(key, s_comparer);
        if (index < 0) return false;
        m_keys.RemoveAt(index);
        m_values.RemoveAt(index);
        return true;
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
        for (int i = 0; i < m_keys.Count; i++)
            yield return new KeyValuePair<TKey, TValue>(m_keys[i], m_values[i]);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
