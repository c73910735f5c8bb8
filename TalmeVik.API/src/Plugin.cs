using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TalmeVik.API
{
    /// <summary>
    /// The TalmeVik shared contract. Every TalmeVik mod takes its notices, slots, tabs and
    /// settings from here, so one installed UI mod shows them all the same way.
    /// </summary>
    [BepInPlugin(Api.Guid, Api.Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Version = "1.2.0";

        internal static ManualLogSource Log;

        /// <summary>Show top-left, center, unlock and biome messages through the notice provider.</summary>
        internal static ConfigEntry<bool> BridgeNotices;

        /// <summary>Show confirm, warning and text input windows through the dialog provider.</summary>
        internal static ConfigEntry<bool> BridgeDialogs;

        /// <summary>Whether AzuEPI's api is used at all when the plugin is there.</summary>
        internal static ConfigEntry<bool> BridgeAzu;

        /// <summary>Whether other mods' carried stubs of the api are routed at all.</summary>
        internal static ConfigEntry<bool> BridgeStubs;

        /// <summary>Mods whose stub of the api is left alone, because the UI mod has it itself.</summary>
        internal static ConfigEntry<string> StubIgnore;

        internal static ConfigEntry<bool> Verbose;

        private Harmony _harmony;
        private float _azuAt;
        private float _pollAt;

        private void Awake()
        {
            // Set first, because Fail and Trace use Log and may run from anything bound or patched
            // below.
            Log = Logger;

            BridgeNotices = Config.Bind("Bridge", "Notices", true,
                "Route the game's own messages (top-left, center, unlock and biome banners) to the notice provider, if one is registered.");
            BridgeDialogs = Config.Bind("Bridge", "Dialogs", true,
                "Route the game's own confirm, warning and text input windows to the dialog provider, if one is registered.");
            BridgeAzu = Config.Bind("Bridge", "AzuEPI", true,
                "Show the equipment slots that other mods add through Azumatt's AzuEPI in the UI mod as slots of this API, if AzuEPI is installed. AzuEPI keeps running them; the UI only shows and moves the items.");
            BridgeStubs = Config.Bind("Bridge", "AzuEPIStubs", true,
                "Route the AzuEPI API stubs that other mods carry inside their own dll (their methods do nothing) to this API, so such a mod's AddSlot reaches the UI mod (through AzuEPI if it is installed, otherwise emulated). Needs a game restart.");
            StubIgnore = Config.Bind("Bridge", "AzuEPIStubIgnore",
                StubBridge.DefaultIgnore,
                "Assembly names (comma separated) of mods whose AzuEPI stub is left alone, because the UI mod already supports them itself. Remove a name to route that mod too. Needs a game restart.");
            // The bridges are given their naming callbacks before PatchAll, so patched code never
            // sees them unset.
            AzuBridge.NameOf = PluginName;
            SlotOrigins.Fallback = slot =>
            {
                // Used for slots whose origin was not recorded directly; a slot with no known
                // assembly gets no origin.
                var asm = StubBridge.OriginOf(slot);
                return asm != null ? PluginName(asm) : null;
            };
            // A saved value equal to one of these two exact lists is reset to the current default
            // list; any other value the user typed is left as it is.
            if (StubIgnore.Value == StubBridge.OldIgnore
                || StubIgnore.Value == StubBridge.OldIgnore2)
            {
                StubIgnore.Value = StubBridge.DefaultIgnore;
            }
            Verbose = Config.Bind("Debug", "Verbose", false, "Log every routed notice and dialog.");

            SceneManager.activeSceneChanged += OnScene;
            _harmony = new Harmony(Api.Guid);
            // Patches every Harmony class in this assembly, including the MessageHud patches that
            // call Notices.Intercept.
            _harmony.PatchAll(typeof(Plugin).Assembly);

            Log.LogInfo("TalmeVik API " + Version + " (contract 2) loaded: "
                + string.Join(", ", Api.Features));
        }

        private void Update()
        {
            // Unscaled time keeps both timers running while the game is paused or slowed.
            float now = Time.unscaledTime;
            if (now >= _azuAt)
            {
                // AzuEPI presence is checked once a second; binding and sync run at most that
                // often.
                _azuAt = now + 1f;
                TickAzu();
            }

            // Four times a second is enough to notice another mod changing the equipment.
            if (now >= _pollAt)
            {
                _pollAt = now + 0.25f;
                if (Player.m_localPlayer)
                {
                    CustomSlots.Poll(Player.m_localPlayer);
                }
            }
        }

        private static void TickAzu()
        {
            PluginInfo info;
            // A registered entry whose Instance is destroyed counts as absent too.
            bool there = Chainloader.PluginInfos.TryGetValue(
                AzuBridge.Guid, out info) && info.Instance;
            if (!there)
            {
                // Clear runs only when something is bound, so an absent AzuEPI costs one lookup a
                // second.
                if (AzuBridge.Bound)
                {
                    AzuBridge.Clear();
                }
                return;
            }

            // Settings off, or the other mod's own screen in charge.
            if (!BridgeAzu.Value || CustomSlots.AzuManaged)
            {
                if (AzuBridge.Bound)
                {
                    AzuBridge.Clear();
                }
                return;
            }

            // Sync runs only when Bind reports success for AzuEPI's API type.
            if (AzuBridge.Bind(info.Instance.GetType().Assembly.GetType("AzuEPI.API")))
            {
                AzuBridge.Sync();
            }
        }

        // Start, unlike Awake, runs after every mod's Awake.
        private void Start()
        {
            // Stub routing has to wait until every other mod's Awake has run and registered its
            // plugin.
            StubHost.Start();
        }

        private void OnDestroy()
        {
            SceneManager.activeSceneChanged -= OnScene;
            // Null-checked because Awake may have thrown before the Harmony instance was made.
            _harmony?.UnpatchSelf();
        }

        private static void OnScene(Scene from, Scene to)
        {
            // Dialogs left open across a scene change are dropped.
            Dialogs.DropStale();
        }

        internal static void Trace(string text)
        {
            if (Verbose != null && Verbose.Value)
            {
                Log.LogInfo(text);
            }
        }

        internal static void Warn(string text)
        {
            // Log may still be null when this runs, so nothing is written then.
            Log?.LogWarning(text);
        }

        internal static void Fail(string where, Exception e)
        {
            // Only the exception's type and message are logged, not its stack, so one line per
            // failure.
            Log.LogWarning(where + ": " + e.GetType().Name + ": " + e.Message);
        }

        private static string PluginName(System.Reflection.Assembly asm)
        {
            foreach (PluginInfo p in Chainloader.PluginInfos.Values)
            {
                // The first loaded plugin whose type lives in the assembly gives the display name;
                // otherwise the assembly's own name is used.
                if (p.Instance && p.Instance.GetType().Assembly == asm)
                {
                    return p.Metadata.Name;
                }
            }
            return asm.GetName().Name;
        }
    }

    // ------------------------------------------------------------------ settings

    /// <summary>
    /// One setting as the UI mod's settings screen shows it: the raw config entry plus
    /// how to label it.
    /// </summary>
    public sealed class ModSetting
    {
        /// <summary>The mod the setting belongs to.</summary>
        public string Owner { get; }

        /// <summary>The heading its section is drawn under, which may be the display name and not the id.</summary>
        public string Mod { get; }

        /// <summary>The setting itself.</summary>
        public ConfigEntryBase Entry { get; }

        internal ModSetting(string owner, string mod, ConfigEntryBase entry)
        {
            Owner = owner;
            Mod = mod;
            Entry = entry;
        }

        /// <summary>What to show: the label, or the config key when there is none.</summary>
        public string Text
        {
            get
            {
                try
                {
                    string s = Label != null ? Label() : null;
                    // An empty label counts as none and falls back to the config key.
                    return s == null || s.Length == 0 ? Entry.Definition.Key : s;
                }
                catch (Exception e)
                {
                    Plugin.Fail("ModSetting label " + Owner, e);
                    return Entry.Definition.Key;
                }
            }
        }

        public Func<string> Label { get; set; }
        public Func<string> Tip { get; set; }

        /// <summary>Strings to show instead of the typed value, or none for the raw one.</summary>
        public Func<string[]> Options { get; set; }

        /// <summary>Whether the screen offers the setting at all right now. No check means always.</summary>
        public Func<bool> Visible { get; set; }

        /// <summary>A subheading the row is drawn under, for a mod's own setting groups.</summary>
        public string Group { get; set; }

        public bool Hold { get; set; }

        public bool Shown
        {
            get
            {
                // A throwing visibility check keeps the setting shown, so a broken condition
                // cannot hide it for good.
                try { return Visible == null || Visible(); }
                catch (Exception e) { Plugin.Fail("ModSetting visible " + Owner, e); return true; }
            }
        }
    }

    /// <summary>
    /// The settings TalmeVik mods offer to the UI mod's settings screen, so each of them
    /// does not need a screen of its own.
    /// </summary>
    public static class ModSettings
    {
        private static readonly List<ModSetting> Items = new List<ModSetting>(16);

        /// <summary>Every setting, oldest first.</summary>
        public static IReadOnlyList<ModSetting> All => Items;

        public static event Action Changed;

        /// <summary>Adds a setting, dropping any added earlier by the same owner for that entry.</summary>
        public static ModSetting Add(string owner, string mod, ConfigEntryBase entry, Func<string> label = null, Func<string> tip = null)
        {
            if (string.IsNullOrEmpty(owner)) { throw new ArgumentException("owner is required", "owner"); }
            if (entry == null) { throw new ArgumentNullException("entry"); }

            // Walked backwards so RemoveAt does not skip the next item; matching is by entry
            // reference, so two owners may list the same entry.
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                if (Items[i].Owner == owner && ReferenceEquals(Items[i].Entry, entry))
                {
                    Items.RemoveAt(i);
                }
            }

            // An empty or null heading falls back to the owner id.
            ModSetting made = new ModSetting(owner, mod != null && mod.Length > 0 ? mod : owner, entry);
            made.Label = label;
            made.Tip = tip;
            Items.Add(made);

            // Listeners run synchronously inside Add, after the new setting is already in All.
            Raise();
            return made;
        }

        /// <summary>Gives a mod's settings back.</summary>
        public static int RemoveAll(string owner)
        {
            int gone = Items.RemoveAll(s => s.Owner == owner);
            if (gone > 0)
            {
                Raise();
            }
            return gone;
        }

        /// <summary>Asks for the listeners to be called again, for when a setting's own condition has changed.</summary>
        public static void Refresh()
        {
            Raise();
        }

        private static void Raise()
        {
            // Copied once so subscribers changing during the loop do not affect this round, and
            // each is guarded so one failure does not stop the rest.
            Action once = Changed;
            if (once == null)
            {
                return;
            }
            foreach (Delegate d in once.GetInvocationList())
            {
                try
                {
                    ((Action)d).Invoke();
                }
                catch (Exception e)
                {
                    Plugin.Fail("ModSettings.Changed", e);
                }
            }
        }
    }
}
