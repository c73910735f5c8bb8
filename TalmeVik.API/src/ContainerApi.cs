using System;
using System.Collections.Generic;

namespace TalmeVik.API
{
    /// <summary>
    /// One pull-dock: the claim on a container, and what it says about itself.
    /// </summary>
    public sealed class ContainerDock
    {
        public string Owner { get; }
        public string Id { get; }

        /// <summary>
        /// Claims a container. Every call asks again rather than trusting what
        /// was answered last.
        /// </summary>
        public Func<Container, bool> Match { get; set; }

        /// <summary>
        /// The name the panel draws, asked for when it is needed.
        /// </summary>
        public Func<Container, string> Title { get; set; }

        internal ContainerDock(string owner, string id)
        {
            Owner = owner;
            Id = id;
        }

        /// <summary>A claim that throws counts as no, on the spot. Nothing is remembered about it.</summary>
        public bool Is(Container c)
        {
            // A destroyed Unity container compares false here, so a stale reference is never
            // handed to Match.
            if (!c || Match == null) return false;
            try { return Match(c); }
            catch (Exception e) { Plugin.Fail("ContainerDock match " + Owner + "/" + Id, e); return false; }
        }

        public string TitleOf(Container c)
        {
            // Without a Title the answer is null, the same as when Title throws.
            try { return Title?.Invoke(c); }
            catch (Exception e) { Plugin.Fail("ContainerDock title " + Owner + "/" + Id, e); return null; }
        }
    }

    /// <summary>
    /// The registered container claims, walked first match, and the one owner
    /// hosting the panel.
    /// </summary>
    public static class ContainerDocks
    {
        /// <summary>
        /// List order is registration order, and Find returns the first match, so a re-added claim
        /// moves to the end and loses ties it used to win.
        /// </summary>
        private static readonly List<ContainerDock> Items = new List<ContainerDock>(4);

        public static IReadOnlyList<ContainerDock> All => Items;

        /// <summary>Rises on every change. The panel compares it to know it has to redo its pass.</summary>
        public static int Version { get; private set; }

        /// <summary>Who draws over the current panel, or null.</summary>
        public static string Host { get; private set; }
        public static bool Hosted => Host != null;

        /// <summary>Fires whenever the claims or the host change.</summary>
        public static event Action Changed;

        /// <summary>
        /// Re-registering the same (owner, id) replaces it, so a ward does not
        /// have to remember what it put down. Order is order: this is walked
        /// first match.
        /// </summary>
        public static ContainerDock Add(string owner, string id, Func<Container, bool> match, Func<Container, string> title = null)
        {
            if (string.IsNullOrEmpty(owner)) throw new ArgumentException("owner is required", nameof(owner));
            if (string.IsNullOrEmpty(id)) throw new ArgumentException("id is required", nameof(id));
            if (match == null) throw new ArgumentNullException(nameof(match));

            // Drop runs first so one (owner, id) never has two entries; without it Find could keep
            // answering with the old claim.
            Drop(owner, id);

            var dock = new ContainerDock(owner, id) { Match = match, Title = title };
            Items.Add(dock);
            // Raise runs only after the new claim is in the list, so a Changed handler already
            // sees it.
            Raise();
            return dock;
        }

        /// <summary>First claim that matches, or null.</summary>
        public static ContainerDock Find(Container c)
        {
            if (!c) return null;
            for (int i = 0; i < Items.Count; i++)
                if (Items[i].Is(c)) return Items[i];
            return null;
        }

        /// <summary>
        /// Raise runs only when something was dropped, so removing an unknown id leaves Version as
        /// it was.
        /// </summary>
        public static bool Remove(string owner, string id)
        {
            if (!Drop(owner, id)) return false;
            Raise();
            return true;
        }

        public static int RemoveAll(string owner)
        {
            // Removing nothing raises nothing, so a cleanup call on an owner that registered no
            // claims costs no redraw.
            int removed = Items.RemoveAll(d => d.Owner == owner);
            if (removed > 0) Raise();
            return removed;
        }

        // --- host -----------------------------------------------------------

        /// <summary>
        /// Who draws over the current panel. One owner holds it at a time.
        /// </summary>
        public static void Claim(string owner)
        {
            // An empty owner is ignored, not taken as a release; claiming again while already host
            // raises nothing.
            if (string.IsNullOrEmpty(owner) || Host == owner) return;
            Host = owner;
            Raise();
        }

        public static void Release(string owner)
        {
            // Only the current host can release, so one owner cannot clear another's claim.
            // Release(null) while unhosted returns at once.
            if (Host != owner) return;
            Host = null;
            Raise();
        }

        private static bool Drop(string owner, string id)
        {
            // Walks from the end and stops at the first hit; Add keeps pairs unique, so one
            // removal is enough.
            for (int i = Items.Count - 1; i >= 0; i--)
                if (Items[i].Owner == owner && Items[i].Id == id) { Items.RemoveAt(i); return true; }
            return false;
        }

        private static void Raise()
        {
            // Version rises even when no handler is attached, so a panel that polls still sees the
            // change.
            Version++;
            var handler = Changed;
            if (handler == null) return;
            // Each handler runs under its own try, so one throwing subscriber does not stop the
            // rest from hearing the change.
            foreach (var d in handler.GetInvocationList())
            {
                try { ((Action)d)(); }
                catch (Exception e) { Plugin.Fail("ContainerDocks.Changed", e); }
            }
        }
    }
}
