using System;
using System.Collections.Generic;

namespace SelraNia.Common.Meeting.MeetingsPublish
{
    /// <summary>
    /// Pairs of keys and values that can be looked up both ways. Keys and Values are parallel lists
    /// (the i-th key goes with the i-th value), which is how a meeting document stores them.
    /// </summary>
    public class BidirectionalDictionary<TKey, TValue>
    {
        private List<TKey> m_keys = new List<TKey>();
        private List<TValue> m_values = new List<TValue>();

        public List<TKey> Keys
        {
            get { return m_keys; }
            set { m_keys = value ?? new List<TKey>(); }
        }

        public List<TValue> Values
        {
            get { return m_values; }
            set { m_values = value ?? new List<TValue>(); }
        }

        public int Count
        {
            get { return Math.Min(m_keys.Count, m_values.Count); }
        }

        /// <summary>The value of a key; setting it adds the pair when the key is new.</summary>
        public TValue this[TKey key]
        {
            get
            {
                int index = IndexOfKey(key);
                if (index < 0)
                {
                    throw new KeyNotFoundException(string.Format("Key '{0}' not found.", key));
                }

                return m_values[index];
            }
            set
            {
                int index = IndexOfKey(key);
                if (index < 0)
                {
                    Add(key, value);
                }
                else
                {
                    m_values[index] = value;
                }
            }
        }

        /// <summary>The key of a value.</summary>
        public TKey this[TValue value]
        {
            get
            {
                int index = IndexOfValue(value);
                if (index < 0)
                {
                    throw new KeyNotFoundException(string.Format("Value '{0}' not found.", value));
                }

                return m_keys[index];
            }
        }

        public void Add(TKey key, TValue value)
        {
            if (IndexOfKey(key) >= 0)
            {
                throw new ArgumentException(string.Format("Key '{0}' already exists.", key), "key");
            }

            m_keys.Add(key);
            m_values.Add(value);
        }

        public bool ContainsKey(TKey key)
        {
            return IndexOfKey(key) >= 0;
        }

        public bool ContainsValue(TValue value)
        {
            return IndexOfValue(value) >= 0;
        }

        private int IndexOfKey(TKey key)
        {
            int index = m_keys.IndexOf(key);
            return index < Count ? index : -1;
        }

        private int IndexOfValue(TValue value)
        {
            int index = m_values.IndexOf(value);
            return index < Count ? index : -1;
        }
    }
}
