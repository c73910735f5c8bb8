using System;
using System.Collections.Generic;

namespace TalmeVik.API
{
    // A value with one answer to "which provider speaks now".
    //
    // The provider with the highest priority owns the seat; on tied priority
    // the one set last wins.
    internal sealed class Slot<T> where T : class
    {
        public event Action<T> Changed;

        public T Current { get; private set; }
        public string Owner { get; private set; }
        public int Count => _items.Count;

        // Serial is never reused, so a tie always goes to the latest Set.
        private readonly List<Entry> _items = new List<Entry>(2);
        /// <summary>
        /// Starts at 0 and is pre-incremented, so the first entry gets 1 and later sets always
        /// carry higher serials.
        /// </summary>
        private int _serial;

        public void Set(string owner, T provider, int priority)
        {
            if (string.IsNullOrEmpty(owner)) throw new ArgumentException("owner is required", nameof(owner));
            if (provider == null) throw new ArgumentNullException(nameof(provider));

            // Drop then Add puts a re-set owner at a fresh serial, so it wins ties again even if
            // it was already present.
            Drop(owner);
            _items.Add(new Entry { Owner = owner, Provider = provider, Priority = priority, Serial = ++_serial });
            Pick();
        }

        public T Get(string owner)
        {
            for (int i = 0; i < _items.Count; i++)
                if (_items[i].Owner == owner) return _items[i].Provider;
            // An owner with no entry gives null, which is the only "none" answer because T is a
            // class.
            return default;
        }

        public bool Remove(string owner)
        {
            if (!Drop(owner)) return false;
            Pick();
            return true;
        }

        private bool Drop(string owner)
        {
            for (int i = 0; i < _items.Count; i++)
                if (_items[i].Owner == owner) { _items.RemoveAt(i); return true; }
            return false;
        }

        private void Pick()
        {
            Entry best = null;
            for (int i = 0; i < _items.Count; i++)
            {
                var e = _items[i];
                // Example: A priority 0 serial 1, B priority 5 serial 2, C priority 5 serial 3. C
                // wins: B and C tie on priority and C has the higher serial.
                if (best == null || e.Priority > best.Priority || (e.Priority == best.Priority && e.Serial > best.Serial))
                    best = e;
            }

            T next = best != null ? best.Provider : default;
            // Owner follows the winning entry even when the provider object is the same, so it
            // always names an owner that has an entry.
            Owner = best?.Owner;
            // Comparing by reference means a re-Set of the same provider object, even with a new
            // priority or owner, raises nothing.
            if (next == Current) return; // the speaker did not move

            Current = next;
            Changed?.Invoke(next);
        }

        private sealed class Entry
        {
            public string Owner;
            public T Provider;
            public int Priority;
            public int Serial;
        }
    }
}
