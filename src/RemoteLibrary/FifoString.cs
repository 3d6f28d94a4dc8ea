using System.Collections.Generic;

namespace RemoteLibrary
{
    /// <summary>
    /// Thread-safe indexed list of strings. Indexed consume rather than a queue
    /// so specific entries can be taken without disturbing the rest.
    /// </summary>
    public sealed class FifoString
    {
        private readonly object _lock = new object();
        private readonly List<string> _items = new List<string>();

        public int Count { get { lock (_lock) return _items.Count; } }
        public void Clear() { lock (_lock) _items.Clear(); }
        public void Push(string value) { lock (_lock) _items.Add(value); }
        /// <summary>
        /// Returns null for an out-of-range index, so null cannot tell a stored null apart from a
        /// miss.
        /// </summary>
        public string? Pop(int index)
        {
            lock (_lock)
            {
                // The check and the removal share one lock, so the index stays valid in between.
                if (index < 0 || index >= _items.Count) return null;
                var v = _items[index];
                _items.RemoveAt(index);
                return v;
            }
        }
        /// <summary>
        /// Like Pop, but leaves the entry in place.
        /// </summary>
        public string? PeekAt(int index)
        {
            lock (_lock)
            {
                if (index < 0 || index >= _items.Count) return null;
                return _items[index];
            }
        }
    }
}
