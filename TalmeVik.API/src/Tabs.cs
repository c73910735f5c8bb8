using System;
using System.Collections.Generic;
using UnityEngine;

namespace TalmeVik.API
{
    /// <summary>
    /// A tab other mods put on the character screen. The installed UI mod draws it.
    /// </summary>
    public sealed class CharacterTab
    {
        /// <summary>The mod that added the tab.</summary>
        public string Owner { get; }
        /// <summary>Which tab of that mod this is; several may be registered at once.</summary>
        public string Id { get; }
        public Func<string> Title { get; set; }
        public Func<string> Tip { get; set; }

        /// <summary>Whether the tab's page is the one open right now.</summary>
        public Func<bool> Active { get; set; }

        /// <summary>Picture of the tab. May be left null and given a little later.</summary>
        public Sprite Icon { get; set; }

        /// <summary>Unity sprite name the UI mod resolves when Icon stays null on its side.</summary>
        public string IconName { get; set; }

        /// <summary>Sort order among the tabs.</summary>
        public int Order { get; set; }

        /// <summary>
        /// Hide the tab while this says false.
        /// </summary>
        public Func<bool> Visible { get; set; }

        /// <summary>Small number drawn on the tab, an outstanding count for example. Null or 0 draws none.</summary>
        public Func<int> Badge { get; set; }

        /// <summary>
        /// Open the tab.
        /// </summary>
        public Action Open { get; set; }

        internal CharacterTab(string owner, string id)
        {
            Owner = owner;
            Id = id;
        }

        public string Text
        {
            get
            {
                try
                {
                    string s = Title != null ? Title() : null;
                    // An empty title shows the id instead.
                    return s == null || s.Length == 0 ? Id : s;
                }
                catch (Exception e)
                {
                    Plugin.Fail("CharacterTab title " + Owner + "/" + Id, e);
                    return Id;
                }
            }
        }

        public string TipText
        {
            get
            {
                try { return Tip != null ? Tip() : null; }
                catch (Exception e) { Plugin.Fail("CharacterTab tip " + Owner + "/" + Id, e); return null; }
            }
        }

        public bool Shown
        {
            get
            {
                // Unlike a setting, a tab whose check throws is hidden.
                try { return Visible == null || Visible(); }
                catch (Exception e) { Plugin.Fail("CharacterTab visible " + Owner + "/" + Id, e); return false; }
            }
        }

        public bool On
        {
            get
            {
                try { return Active != null && Active(); }
                catch (Exception e) { Plugin.Fail("CharacterTab active " + Owner + "/" + Id, e); return false; }
            }
        }

        public int Count
        {
            get
            {
                try { return Badge != null ? Badge() : 0; }
                catch (Exception e) { Plugin.Fail("CharacterTab badge " + Owner + "/" + Id, e); return 0; }
            }
        }

        public void Click()
        {
            try { if (Open != null) { Open(); } }
            catch (Exception e) { Plugin.Fail("CharacterTab open " + Owner + "/" + Id, e); }
        }
    }

    /// <summary>
    /// Tabs of the character screen. <see cref="Host"/> names the UI mod that currently
    /// draws them.
    /// </summary>
    public static class CharacterTabs
    {
        private static readonly List<CharacterTab> Items = new List<CharacterTab>(8);

        /// <summary>How many tabs Add has made; gives each a default order of its own.</summary>
        private static int _added;

        private static readonly Comparison<CharacterTab> ByOrder =
            (a, b) => a.Order.CompareTo(b.Order);

        /// <summary>Every tab, sorted by order. The UI mod reads this when it draws.</summary>
        public static IReadOnlyList<CharacterTab> All => Items;

        /// <summary>Goes up on every change, so the UI mod can be told.</summary>
        public static int Version { get; private set; }

        public static event Action Changed;

        /// <summary>Who currently owns the screen, or null.</summary>
        public static string Host { get; private set; }

        public static bool Hosted
        {
            get { return Host != null; }
        }

        public static CharacterTab Add(string owner, string id, Func<string> title, Action open)
        {
            if (string.IsNullOrEmpty(owner)) { throw new ArgumentException("owner is required", nameof(owner)); }
            if (string.IsNullOrEmpty(id)) { throw new ArgumentException("id is required", nameof(id)); }

            Drop(owner, id);
            // The default order is 100 plus the number of tabs ever added, never reused after a
            // removal, so tabs added later sort after earlier ones unless Order is changed.
            var tab = new CharacterTab(owner, id) { Title = title, Open = open, Order = 100 + _added++ };
            Items.Add(tab);
            // List.Sort is not stable, so tabs of equal Order may swap places on any sort.
            Items.Sort(ByOrder);
            Raise();
            return tab;
        }

        public static CharacterTab Get(string owner, string id)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                if (Items[i].Owner == owner && Items[i].Id == id)
                {
                    return Items[i];
                }
            }

            return null;
        }

        public static bool Remove(string owner, string id)
        {
            if (!Drop(owner, id))
            {
                return false;
            }

            Raise();
            return true;
        }

        public static int RemoveAll(string owner)
        {
            int gone = Items.RemoveAll(t => t.Owner == owner);
            if (gone > 0)
            {
                Raise();
            }
            return gone;
        }

        /// <summary>For when a tab's title or visibility changes while the game is running.</summary>
        public static void Refresh()
        {
            // Sorted again here because a caller may have changed Order after adding.
            Items.Sort(ByOrder);
            Raise();
        }

        /// <summary>Only the UI mod calls these.</summary>
        public static void Claim(string owner)
        {
            // Any non-empty owner takes the screen over from the current host; claiming again as
            // the host raises nothing.
            if (string.IsNullOrEmpty(owner) || Host == owner)
            {
                return;
            }

            Host = owner;
            Raise();
        }

        public static void Release(string owner)
        {
            // Only the current host can release; a stale owner's release does nothing.
            if (Host != owner)
            {
                return;
            }

            Host = null;
            Raise();
        }

        private static bool Drop(string owner, string id)
        {
            // Owner and id are unique together because Add drops the old tab first, so the first
            // match is the only one.
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                if (Items[i].Owner == owner && Items[i].Id == id)
                {
                    Items.RemoveAt(i);
                    return true;
                }
            }

            return false;
        }

        private static void Raise()
        {
            // Version goes up even with no listeners, so a UI mod that polls it still sees the
            // change.
            Version++;
            Action once = Changed;
            if (once == null)
            {
                return;
            }
            foreach (Delegate d in once.GetInvocationList())
            {
                try { ((Action)d).Invoke(); }
                catch (Exception e) { Plugin.Fail("CharacterTabs.Changed", e); }
            }
        }
    }
}
