using System.Collections.Generic;

namespace c
{
    /// <summary>
    /// Values kept in key order.
    /// </summary>
    public class SortedCollectionBase<TKey, TValue>
    {
        private readonly List<TKey> keys = new List<TKey>();
        private readonly List<TValue> values = new List<TValue>();

        public int Count => this.keys.Count;

        public IList<TValue> GetValues()
        {
            return this.values;
        }

        /// <summary>
        /// The index of the key, or the complement of its insertion point when absent.
        /// </summary>
        public int IndexOf(TKey key)
        {
            return this.keys.BinarySearch(key);
        }

        public void RemoveRange(int index, int count)
        {
            this.keys.RemoveRange(index, count);
            this.values.RemoveRange(index, count);
        }

        public void Add(TKey key, TValue value)
        {
            int index = this.IndexOf(key);
            if (index < 0) index = ~index;
            this.keys.Insert(index, key);
            this.values.Insert(index, value);
        }
    }
}
