using System;
using HarmonyLib;
using UnityEngine;

namespace TalmeVik.API
{
    /// <summary>
    /// The one place a mod asks for a notice to be shown. Valheim's message hud has
    /// top-left and center messages, unlock banners and biome banners. A notice goes to
    /// the registered provider, or, with nothing registered, down to the game's own
    /// message, so a mod that calls it is never left silent. Registration is optional.
    /// </summary>
    public static class Notices
    {
        /// <summary>
        /// Only the current owner of this slot receives notices; registering under a higher
        /// priority or removing the owner changes who that is.
        /// </summary>
        private static readonly Slot<NoticeProvider> Providers = new Slot<NoticeProvider>();

        /// <summary>MessageHud.AddLog, compiled once.</summary>
        private static readonly Action<MessageHud, string> Add =
            (Action<MessageHud, string>)Delegate.CreateDelegate(
                typeof(Action<MessageHud, string>),
                AccessTools.Method(typeof(MessageHud), "AddLog"));

        /// <summary>
        /// Set only while Pass hands a notice to the game, so Intercept lets that call through
        /// instead of routing it back into Dispatch and Pass again.
        /// </summary>
        private static bool _passing;

        /// <summary>Whether someone owns <see cref="Providers"/> at the moment.</summary>
        public static bool HasProvider
        {
            get { return Providers.Current != null; }
        }

        /// <summary>
        /// Whether the API routes the game's own notices at all, as set by
        /// <see cref="Plugin.BridgeNotices"/>.
        /// </summary>
        public static bool BridgeEnabled
        {
            // Null before the plugin's Awake has bound the setting, which reads as off here rather
            // than throwing.
            get { return Plugin.BridgeNotices != null && Plugin.BridgeNotices.Value; }
        }

        /// <summary>Every notice, after it has been routed. For loggers and test helpers.</summary>
        public static event Action<Notice> Shown;

        /// <summary>
        /// One picture for every notice. With nobody registered the game draws its own
        /// message.
        /// </summary>
        public static void Register(string owner, NoticeProvider provider, int priority = 0)
            => Providers.Set(owner, provider, priority);

        /// <summary>Give the notices back.</summary>
        public static bool Unregister(string owner)
            => Providers.Remove(owner);

        /// <summary>
        /// Says something the way the game does: small and at the top, or big and in the
        /// middle.
        /// </summary>
        public static void Show(string text, NoticeKind kind = NoticeKind.TopLeft, int amount = 0,
            Sprite icon = null, bool log = true)
        {
            // These two need a title, stinger or forced visibility that this signature cannot
            // carry, so they go through their own methods.
            if (kind == NoticeKind.Unlock || kind == NoticeKind.Biome)
            {
                throw new ArgumentException("use Unlock or Biome", "kind");
            }

            Send(Make(kind, text, null, amount, icon, log, false));
        }

        /// <summary>A discovery banner with the item's icon.</summary>
        public static void Unlock(Sprite icon, string title, string text)
        {
            var n = Make(NoticeKind.Unlock, text, title, 0, icon, true, false);
            // Unlock banners are drawn even with the hud hidden, like biome banners.
            n.ShowWhenHidden = true;
            Send(n);
        }

        /// <summary>A new area name, shown even when the player has hidden the hud.</summary>
        public static void Biome(string text, bool stinger = true)
        {
            // Biome banners are never journaled, so the log flag is passed as false.
            var n = Make(NoticeKind.Biome, text, null, 0, null, false, false);
            n.Stinger = stinger;
            n.ShowWhenHidden = true;
            Send(n);
        }

        /// <summary>Sends a finished notice. The other methods above end up here.</summary>
        public static void Send(Notice notice)
        {
            if (notice == null)
            {
                throw new ArgumentNullException("notice");
            }

            // A hand-built notice may set only Text; Raw then falls back to it so Pass still has
            // something to give the game.
            if (notice.Raw == null)
            {
                notice.Raw = notice.Text;
            }

            // Text is localized from Raw only when the caller left it empty, so a caller's own
            // localized Text is kept.
            if (notice.Text == null)
            {
                notice.Text = Localize(notice.Raw);
            }

            // False means nobody showed it, and the game draws it instead; a notice hidden with
            // the hud counts as handled and is not passed on.
            if (!Dispatch(notice))
            {
                Pass(notice);
            }
        }

        /// <summary>
        /// Used by the patches on the game's MessageHud. While <see cref="Pass"/> runs
        /// <see cref="_passing"/> is set and the patch lets the game's own call through.
        /// </summary>
        internal static bool Intercept(NoticeKind kind, string raw, string title, int amount,
            Sprite icon, bool force, bool log, bool stinger)
        {
            // With no provider and no Shown listener there is nothing to route to, so the game
            // keeps its own message untouched. This reads BridgeNotices.Value directly and so
            // expects Awake to have run.
            if (_passing || ((Providers.Current == null && Shown == null) || !Plugin.BridgeNotices.Value))
            {
                return false;
            }

            // Raw is the game's unlocalized text; Make localizes it, and the notice is marked
            // Vanilla so listeners can tell game messages apart.
            var n = Make(kind, raw, title, amount, icon, log, true);
            n.ShowWhenHidden = force;
            n.Stinger = stinger;
            return Dispatch(n);
        }

        private static Notice Make(NoticeKind kind, string raw, string title, int amount,
            Sprite icon, bool log, bool vanilla)
        {
            return new Notice
            {
                Kind = kind,
                Raw = raw,
                Text = Localize(raw),
                Title = title == null ? null : Localize(title),
                Amount = amount,
                Icon = icon,
                Log = log,
                Vanilla = vanilla,
            };
        }

        /// <summary>
        /// Localizes with the game's localization, or returns the text as it is when no
        /// language has been loaded yet.
        /// </summary>
        private static string Localize(string s)
        {
            var l = Localization.instance;
            // Empty and null strings are returned as they are without asking the game.
            return l != null && !string.IsNullOrEmpty(s) ? l.Localize(s) : s;
        }

        /// <summary>The event to everyone who asked for it, then the notice to the provider.</summary>
        private static bool Dispatch(Notice n)
        {
            // Returning true here swallows the notice entirely: neither Shown listeners nor the
            // game's fallback see it.
            if (Hud.IsUserHidden() && !n.ShowWhenHidden)
            {
                return true;
            }

            Plugin.Trace("notice " + n.Kind + (n.Vanilla ? " (game)" : "") + ": " + n.Text);
            // Copied to a local so a listener unsubscribing during the loop cannot change the list
            // being walked.
            var all = Shown;
            if (all != null)
            {
                foreach (Action<Notice> d in all.GetInvocationList())
                {
                    // Each listener is guarded on its own, so one throwing does not stop the
                    // others or the provider.
                    try { d(n); } catch (Exception e) { Plugin.Fail("Notices.Shown", e); }
                }
            }

            var p = Providers.Current;
            if (p == null)
            {
                return false;
            }

            bool shown;
            try { shown = p.Show(n); }
            catch (Exception e) { Plugin.Fail("NoticeProvider " + Providers.Owner, e); return false; }
            // Only a notice the provider actually showed is journaled; a passed-on one is logged
            // by the game itself through the log flag.
            if (shown && n.Log)
            {
                Journal(n);
            }

            return shown;
        }

        /// <summary>
        /// AddLog is private and is what the game's message log reads. Biome banners are
        /// left out.
        /// </summary>
        private static void Journal(Notice n)
        {
            var h = MessageHud.instance;
            if (h == null || n.Kind == NoticeKind.Biome)
            {
                return;
            }

            // An unlock is journaled as "Title: Text", for example "Bronze: You can now craft
            // bronze".
            Add(h, n.Kind == NoticeKind.Unlock ? n.Title + ": " + n.Text : n.Text);
        }

        /// <summary>
        /// The game's own notice for the same kind, which is what Send falls back to when
        /// nobody showed it. The game localizes again, so it is handed the raw text.
        /// </summary>
        private static void Pass(Notice n)
        {
            var h = MessageHud.instance;
            if (h == null)
            {
                return;
            }

            // Must be set before the game call, because the MessageHud patches call Intercept
            // again from inside it.
            _passing = true;
            try
            {
                switch (n.Kind)
                {
                    case NoticeKind.TopLeft:
                        h.ShowMessage(MessageHud.MessageType.TopLeft, n.Raw, n.Amount, n.Icon,
                            n.ShowWhenHidden, n.Log);
                        break;
                    case NoticeKind.Center:
                        h.ShowMessage(MessageHud.MessageType.Center, n.Raw, n.Amount, n.Icon,
                            n.ShowWhenHidden, n.Log);
                        break;
                    case NoticeKind.Unlock:
                        h.QueueUnlockMsg(n.Icon, n.Title, n.Raw);
                        break;
                    case NoticeKind.Biome:
                        h.ShowBiomeFoundMsg(n.Raw, n.Stinger);
                        break;
                }
            }
            finally
            {
                // Cleared in finally so a throwing game call does not leave every later game
                // notice bypassing the bridge.
                _passing = false;
            }
        }
    }
}
