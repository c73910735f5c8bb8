using System;
using System.Collections.Generic;
using UnityEngine;

namespace TalmeVik.API
{
    /// <summary>
    /// Lets an optional mod add HUD elements, offered to whichever provider is registered.
    /// </summary>
    public static class HudElements
    {
        /// <summary>
        /// The provider last given the elements; Feed compares against it so a registration that
        /// leaves the current provider unchanged re-offers nothing.
        /// </summary>
        private static HudProvider _fed;

        /// <summary>Who registered _fed, named when it fails after another provider took over.</summary>
        private static string _fedOwner;

        /// <summary>Whether any provider is registered.</summary>
        public static bool HasProvider
        {
            get
            {
                return Providers.Current != null;
            }
        }

        /// <summary>Registers a provider for owner.</summary>
        public static void Register(string owner, HudProvider provider, int priority = 0)
        {
            Providers.Set(owner, provider, priority);
            Feed();
        }

        /// <summary>True where owner had a provider registered.</summary>
        public static bool Unregister(string owner)
        {
            if (!Providers.Remove(owner))
            {
                return false;
            }

            Feed();
            return true;
        }

        /// <summary>Adds an element, replacing one with the same owner and id, and offers it to the provider.</summary>
        public static HudElement Add(string owner, string id, string title, RectTransform rect)
        {
            if (string.IsNullOrEmpty(owner))
            {
                throw new ArgumentException("owner is required", "owner");
            }

            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("id is required", "id");
            }

            if (rect == null)
            {
                throw new ArgumentNullException("rect");
            }

            // Dead elements are dropped first so the provider hears of their removal before any
            // replacement is added.
            Prune();
            for (int i = 0; i < Items.Count; i++)
            {
                if (Items[i].Owner == owner && Items[i].Id == id)
                {
                    // Drop removes at i, so the next item slides into i and is skipped; one match
                    // per key is all Add ever leaves behind.
                    Drop(i);
                }
            }

            var element = new HudElement(owner, id, title, rect);
            Items.Add(element);
            Notify(Providers.Current, element);
            return element;
        }

        /// <summary>True where it was added and not yet removed.</summary>
        public static bool Remove(HudElement element)
        {
            int i = Items.IndexOf(element);
            if (i < 0)
            {
                return false;
            }

            Drop(i);
            return true;
        }

        /// <summary>Removes every element of this owner; how many there were.</summary>
        public static int RemoveAll(string owner)
        {
            int n = 0;
            // Walks backwards so removing at i leaves the indices still to visit in place.
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                if (Items[i].Owner != owner)
                {
                    continue;
                }

                Drop(i);
                n++;
            }

            return n;
        }

        /// <summary>The element added under owner and id; null where none.</summary>
        public static HudElement Find(string owner, string id)
        {
            Prune();
            for (int i = 0; i < Items.Count; i++)
            {
                if (Items[i].Owner == owner && Items[i].Id == id)
                {
                    return Items[i];
                }
            }

            return null;
        }

        /// <summary>Every live element, in the order added; a copy.</summary>
        public static HudElement[] Snapshot()
        {
            Prune();
            return Items.ToArray();
        }

        internal static void Touch(HudElement e)
        {
            HudProvider p = Providers.Current;
            // Changes to an element already removed are not passed on, so a provider never hears
            // of an element after its Removed.
            if (p == null || !Items.Contains(e))
            {
                return;
            }

            try
            {
                p.Updated(e);
            }
            catch (Exception ex)
            {
                Plugin.Fail("HudProvider " + Providers.Owner, ex);
            }
        }

        /// <summary>
        /// The element leaves the list before the provider is told, so Removed sees it gone from
        /// Snapshot.
        /// </summary>
        private static void Drop(int i)
        {
            HudElement e = Items[i];
            Items.RemoveAt(i);
            Withdraw(Providers.Current, e, Providers.Owner);
        }

        private static void Prune()
        {
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                // A provider that reads the list in Removed prunes it again from inside Drop, so the
                // list may have shrunk below i.
                if (i < Items.Count && !Items[i].Alive)
                {
                    Drop(i);
                }
            }
        }

        private static void Feed()
        {
            HudProvider now = Providers.Current;
            // When the current provider is unchanged, nothing is re-offered, so a provider never
            // gets Added twice for the same element.
            if (now == _fed)
            {
                return;
            }

            HudProvider left = _fed;
            _fed = now;
            // As with gauges, the previous provider is told its elements are removed when it stops
            // being current, so one that is current again is not given them twice.
            for (int i = 0; left != null && i < Items.Count; i++)
            {
                Withdraw(left, Items[i], _fedOwner);
            }

            _fedOwner = Providers.Owner;
            if (now == null)
            {
                return;
            }

            Prune();
            for (int i = 0; i < Items.Count; i++)
            {
                Notify(now, Items[i]);
            }
        }

        /// <summary>Tells <paramref name="p"/> the element is removed; a failure names <paramref name="owner"/>.</summary>
        private static void Withdraw(HudProvider p, HudElement e, string owner)
        {
            if (p == null)
            {
                return;
            }

            try
            {
                p.Removed(e);
            }
            catch (Exception ex)
            {
                Plugin.Fail("HudProvider " + owner, ex);
            }
        }

        private static void Notify(HudProvider p, HudElement e)
        {
            if (p == null)
            {
                return;
            }

            try
            {
                p.Added(e);
            }
            catch (Exception ex)
            {
                Plugin.Fail("HudProvider " + Providers.Owner, ex);
            }
        }

        private static readonly Slot<HudProvider> Providers = new Slot<HudProvider>();

        private static readonly List<HudElement> Items = new List<HudElement>(8);
    }
}
