using System;
using System.Collections.Generic;
using UnityEngine;

namespace TalmeVik.API
{
    /// <summary>
    /// Equipment slots that other TalmeVik mods register instead of building their own window.
    /// See <see cref="SlotDef"/> for the two ways a slot exists. Linked slots are read back
    /// by polling, because nothing in the game announces an equipment change.
    /// </summary>
    public static class CustomSlots
    {
        /// <summary>A slot and the serial it was added at, so a sort can be stable.</summary>
        private sealed class Entry
        {
            /// <summary>
            /// Seen is the last item Poll saw in a Linked slot, compared by reference to spot a
            /// change.
            /// </summary>
            public SlotDef Def;
            public int Serial;
            public ItemDrop.ItemData Seen;
        }

        private static readonly Slot<SlotProvider> Providers = new Slot<SlotProvider>();

        private static readonly List<Entry> Items = new List<Entry>(8);

        /// <summary>The provider the slots were last announced to, so a provider registered late still learns of them.</summary>
        private static SlotProvider _fed;
        /// <summary>
        /// Only ever grows, so later additions always sort after earlier ones of equal Order.
        /// </summary>
        private static int _serial;
        /// <summary>Where the local player is read from.</summary>
        internal static Func<Player> LocalPlayer = () =>
        {
            return Player.m_localPlayer;
        };

        /// <summary>Whether someone owns <see cref="Providers"/> at the moment.</summary>
        public static bool HasProvider
        {
            get { return Providers.Current != null; }
        }

        /// <summary>
        /// Set while the slots are shown by AzuEPI's own screen; the AzuEPI bridge is then
        /// let go.
        /// </summary>
        public static bool AzuManaged { get; set; }

        public static event Action<SlotChange> Changed;

        /// <summary>
        /// Registers the provider that holds the Stored slots' items and announces the
        /// slots to it.
        /// </summary>
        public static void Register(string owner, SlotProvider provider, int priority = 0)
        {
            Providers.Set(owner, provider, priority);
            // Feed announces the slots only if the current provider differs from the last one fed.
            Feed();
        }

        public static bool Unregister(string owner)
        {
            if (!Providers.Remove(owner))
            {
                return false;
            }

            // Removing a non-current owner may leave the current provider unchanged, and Feed then
            // does nothing.
            Feed();
            return true;
        }

        public static SlotDef Add(string owner, SlotDef slot)
        {
            if (string.IsNullOrEmpty(owner)) { throw new ArgumentException("owner is required", nameof(owner)); }
            if (slot == null) { throw new ArgumentNullException(nameof(slot)); }

            // Re-adding the same owner and id replaces the slot; the old one is removed and
            // reported first, and this happens even when the check below then throws.
            Remove(owner, slot.Id);
            if (slot.Mode == SlotMode.Linked && slot.Source == null)
            {
                throw new ArgumentException("a Linked slot needs a Source", nameof(slot));
            }

            slot.Owner = owner;
            // The new serial puts a re-added slot after others of the same Order.
            Items.Add(new Entry { Def = slot, Serial = ++_serial });
            // Only the current provider hears of it; a provider registered later is told by Feed.
            Notify(Providers.Current, slot, true);
            return slot;
        }

        public static bool Remove(string owner, string id)
        {
            // Ids are unique per owner, so the first match is the only one.
            for (int i = 0; i < Items.Count; i++)
            {
                SlotDef d = Items[i].Def;
                if (d.Owner != owner || d.Id != id)
                {
                    continue;
                }

                Items.RemoveAt(i);
                Notify(Providers.Current, d, false);
                return true;
            }

            return false;
        }

        public static int RemoveAll(string owner)
        {
            int gone = 0;
            // Backwards so removing does not shift the items still to check.
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                if (Items[i].Def.Owner != owner)
                {
                    continue;
                }

                SlotDef d = Items[i].Def;
                Items.RemoveAt(i);
                Notify(Providers.Current, d, false);
                gone++;
            }

            return gone;
        }

        /// <summary>The mod a slot called <paramref name="slotName"/> belongs to, or null.</summary>
        public static string OriginOf(string slotName)
        {
            return SlotOrigins.Get(slotName);
        }

        public static SlotDef Find(string owner, string id)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                SlotDef d = Items[i].Def;
                if (d.Owner == owner && d.Id == id)
                {
                    return d;
                }
            }

            return null;
        }

        /// <summary>
        /// Copy of every registered slot, sorted the way it should appear.
        /// </summary>
        public static SlotDef[] Snapshot()
        {
            var all = new List<Entry>(Items);
            // Sorted on a copy, so Items keeps registration order and Poll walks it unchanged.
            all.Sort(Compare);

            var arr = new SlotDef[all.Count];
            for (int i = 0; i < arr.Length; i++)
            {
                arr[i] = all[i].Def;
            }
            return arr;
        }

        public static ItemDrop.ItemData Get(string owner, string id)
        {
            SlotDef d = Find(owner, id);
            // A Linked slot is read from the player and needs no provider.
            var p = Providers.Current;
            if (d == null)
            {
                return null;
            }

            if (d.Mode == SlotMode.Linked)
            {
                // The read goes through Read, so a throwing Source gives null instead of an
                // exception.
                return Read(d, LocalPlayer());
            }

            if (p == null)
            {
                return null;
            }

            try { return p.Get(d); }
            catch (Exception e) { Plugin.Fail("SlotProvider " + Providers.Owner, e); return null; }
        }

        public static bool Set(string owner, string id, ItemDrop.ItemData item)
        {
            SlotDef d = Find(owner, id);
            var p = Providers.Current;
            if (d == null)
            {
                return false;
            }

            if (d.Mode == SlotMode.Linked)
            {
                // Linked slots change the player's equipment directly, never through the provider.
                return Wear(d, item);
            }

            if (p == null)
            {
                return false;
            }

            try { return p.Set(d, item); }
            catch (Exception e) { Plugin.Fail("SlotProvider " + Providers.Owner, e); return false; }
        }

        internal static ItemDrop.ItemData Read(SlotDef d, Player player)
        {
            try { return d.Source(player); }
            catch (Exception e) { Plugin.Fail("slot source " + d.Key, e); return null; }
        }

        /// <summary>
        /// Puts an item into a Linked slot, or takes the current one off for null: through
        /// the slot's own Put and Take if it has them, otherwise by unequipping the old
        /// item and equipping the new one.
        /// </summary>
        private static bool Wear(SlotDef d, ItemDrop.ItemData item)
        {
            Player p = LocalPlayer();
            // Unity's bool check also treats a destroyed player as absent.
            if (!p)
            {
                return false;
            }

            ItemDrop.ItemData old = Read(d, p);
            if (item == null)
            {
                if (old == null)
                {
                    // Emptying an empty slot succeeds without calling Take.
                    return true;
                }

                if (d.Take != null)
                {
                    return Hand(d, d.Take, p, old, "take");
                }

                p.UnequipItem(old, true);
                return true;
            }

            // Putting back the item already there succeeds at once, so Put is never called for it.
            if (ReferenceEquals(item, old))
            {
                return true;
            }

            // Checked before Put, so a custom Put never receives an item the slot rejects.
            if (!d.Allows(item))
            {
                return false;
            }

            if (d.Put != null)
            {
                return Hand(d, d.Put, p, item, "put");
            }

            // The old item is taken off before the new one goes on; the result is what EquipItem
            // returns.
            if (old != null)
            {
                p.UnequipItem(old, true);
            }
            return p.EquipItem(item, true);
        }

        private static bool Hand(SlotDef d, Func<Player, ItemDrop.ItemData, bool> f, Player player, ItemDrop.ItemData item, string what)
        {
            try { return f(player, item); }
            catch (Exception e) { Plugin.Fail("slot " + what + " " + d.Key, e); return false; }
        }

        /// <summary>
        /// Called regularly by the plugin; reports every Linked slot whose item has changed
        /// since the last call.
        /// </summary>
        internal static void Poll(Player player)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                Entry e = Items[i];
                if (e.Def.Mode != SlotMode.Linked)
                {
                    continue;
                }

                // A throwing Source reads as null, which reports the slot as emptied once.
                ItemDrop.ItemData item = Read(e.Def, player);
                if (ReferenceEquals(item, e.Seen))
                {
                    continue;
                }

                ItemDrop.ItemData old = e.Seen;
                e.Seen = item;
                // Seen is updated before reporting, so a handler calling Poll again sees no second
                // change.
                Report(new SlotChange(e.Def, old, item));
            }
        }

        /// <summary>
        /// Raised on the slot's own callback first and the bus after, so the mod that
        /// owns the slot is told before anything listening in does.
        /// </summary>
        public static void Report(SlotChange change)
        {
            if (change == null) { throw new ArgumentNullException(nameof(change)); }

            // The slot's own handler runs even when nobody listens on the bus.
            Call(change.Slot.Changed, change);

            Action<SlotChange> bus = Changed;
            if (bus == null)
            {
                return;
            }

            foreach (Delegate d in bus.GetInvocationList())
            {
                Call((Action<SlotChange>)d, change);
            }
        }

        private static void Call(Action<SlotChange> a, SlotChange c)
        {
            if (a == null)
            {
                return;
            }

            try { a(c); }
            catch (Exception e) { Plugin.Fail("slot callback " + c.Slot.Key, e); }
        }

        private static int Compare(Entry a, Entry b)
        {
            int by = a.Def.Order.CompareTo(b.Def.Order);
            // Equal Order falls back to serial, so the order is stable: Order 5 added third stays
            // after Order 5 added first.
            return by != 0 ? by : a.Serial.CompareTo(b.Serial);
        }

        private static void Feed()
        {
            var p = Providers.Current;
            // Compared by reference, so registering the same provider again does not repeat its
            // Added calls.
            if (ReferenceEquals(p, _fed))
            {
                return;
            }

            _fed = p;
            // Losing every provider only forgets the fed one; nothing is told Removed.
            if (p == null)
            {
                return;
            }

            // Announced in display order, sorted by Order and then by serial.
            foreach (SlotDef d in Snapshot())
            {
                Notify(p, d, true);
            }
        }

        private static void Notify(SlotProvider p, SlotDef d, bool added)
        {
            if (p == null)
            {
                return;
            }

            try
            {
                if (added)
                {
                    p.Added(d);
                }
                else
                {
                    p.Removed(d);
                }
            }
            catch (Exception e)
            {
                Plugin.Fail("SlotProvider " + Providers.Owner, e);
            }
        }
    }
}
