using System.Diagnostics.CodeAnalysis;
using HarmonyLib;
using UnityEngine;

namespace TalmeVik.API
{
    /// <summary>One message into the HUD, before any provider takes it on.</summary>
    public sealed class Notice
    {
        /// <summary>Which channel.</summary>
        public NoticeKind Kind { get; set; }

        /// <summary>The text the game passes in.</summary>
        public string Raw { get; set; }

        /// <summary>What is shown.</summary>
        public string Text { get; set; }

        /// <summary>An unlock's heading; unused for the rest.</summary>
        public string Title { get; set; }

        /// <summary>The amount, 0 when there is none.</summary>
        public int Amount { get; set; }

        /// <summary>The icon to show, or null.</summary>
        public Sprite Icon { get; set; }

        /// <summary>Whether to play the stinger.</summary>
        public bool Stinger { get; set; }

        /// <summary>Show while the HUD is hidden.</summary>
        public bool ShowWhenHidden { get; set; }

        /// <summary>Write the game's own log line.</summary>
        public bool Log { get; set; } = true;

        /// <summary>Whether the game shows it itself.</summary>
        public bool Vanilla { get; internal set; }
    }

    /// <summary>Takes the HUD's messages over; return false to leave one to the game.</summary>
    [SuppressMessage("Maintainability", "CS1591", Justification = "Inherit from this; its methods are one line each.")]
    public abstract class NoticeProvider
    {
        /// <summary>
        /// True when the provider shows the notice itself, so the game's own display is skipped;
        /// false hands it back to the game.
        /// </summary>
        public abstract bool Show(Notice notice);
    }

    [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.ShowMessage))]
    internal static class ShowMessagePatch
    {
        /// <summary>
        /// A Harmony prefix that returns false cancels the game's method, so each prefix returns
        /// the negation of Intercept: taken means skipped.
        /// </summary>
        [HarmonyPrefix]
        private static bool Pre(MessageHud.MessageType type, string text, int amount, Sprite icon, bool showDespiteHiddenHUD, bool log)
        {
            // Only the top-left and centre channels are offered; every other message type returns
            // true and the game shows it unchanged.
            if (type == MessageHud.MessageType.TopLeft)
            {
                return !Notices.Intercept(NoticeKind.TopLeft, text, null, amount, icon, showDespiteHiddenHUD, log, false);
            }

            return type != MessageHud.MessageType.Center ||
                   !Notices.Intercept(NoticeKind.Center, text, null, amount, icon, showDespiteHiddenHUD, log, false);
        }
    }

    [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.QueueUnlockMsg))]
    internal static class QueueUnlockPatch
    {
        [HarmonyPrefix]
        private static bool Pre(Sprite icon, string topic, string description)
        {
            // Unlocks carry their heading as the title and their description as the text, always
            // shown while the HUD is hidden and always logged.
            return !Notices.Intercept(NoticeKind.Unlock, description, topic, 0, icon, true, true, false);
        }
    }

    [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.ShowBiomeFoundMsg))]
    internal static class BiomeFoundPatch
    {
        [HarmonyPrefix]
        private static bool Pre(string text, bool playStinger)
        {
            // Biome messages have no amount, icon or log, and only they pass the stinger flag
            // through.
            return !Notices.Intercept(NoticeKind.Biome, text, null, 0, null, true, false, playStinger);
        }
    }
}
