using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalmeVik.API;
using UnityEngine;
using Xunit;

// The API's state is static and the stub bridge starts once a process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalmeVik.Tests
{
    /// <summary>
    /// Plays the host's part once for the whole run, as the example does: a BepInEx folder with the
    /// plugin, AzuEPI's stand-in and a stub-carrying mod, the preloader and the chainloader, the
    /// game's objects once a world is loaded, and the engine's frames.
    /// </summary>
    internal static class Host
    {
        public const string OldList = "Jewelcrafting,BowsBeforeHoes,BetterArchery,AdventureBackpacks,EpicLoot,Magic_Supremacy";

        public static readonly string Root = Lay("inproc", early: false, "[Bridge]\nAzuEPIStubIgnore = " + OldList + "\n");
        public static string Output { get; private set; }

        private static bool _started;

        public static void Start()
        {
            if (_started) return;
            _started = true;
            // Loaded already by the tests' own references, so the chainloader takes these and loads no second copy.
            GC.KeepAlive(typeof(Plugin));
            GC.KeepAlive(typeof(AzuEPI.API));
            Output = Capture(() =>
            {
                TalmeVik.Example.GameHost.Start(Root);
                Frames(1.1f);
            });
            // The stub mod's provider hands every notice back; here the tests register their own, or none.
            Notices.Unregister("test.stubmod");
        }

        /// <summary>A BepInEx folder with the plugin, AzuEPI's stand-in, the stub mod and the plugin's saved cfg; the old patcher too where asked.</summary>
        public static string Lay(string name, bool early, string cfg)
        {
            string bin = AppContext.BaseDirectory;
            string root = Path.Combine(Path.GetTempPath(), "talmevik-tests-" + Environment.ProcessId, name, "BepInEx");
            Directory.CreateDirectory(Path.Combine(root, "plugins", "TalmeVik-API"));
            Directory.CreateDirectory(Path.Combine(root, "patchers"));
            Directory.CreateDirectory(Path.Combine(root, "config"));
            File.Copy(Path.Combine(bin, "TalmeVik-API.dll"), Path.Combine(root, "plugins", "TalmeVik-API", "TalmeVik-API.dll"), true);
            File.Copy(Path.Combine(bin, "AzuExtendedPlayerInventory.dll"), Path.Combine(root, "plugins", "AzuExtendedPlayerInventory.dll"), true);
            File.Copy(Path.Combine(bin, "data", "StubMod.dll"), Path.Combine(root, "plugins", "StubMod.dll"), true);
            if (early) File.Copy(Path.Combine(bin, "data", "TalmeVik-API-Early.dll"), Path.Combine(root, "patchers", "TalmeVik-API-Early.dll"), true);
            File.WriteAllText(Path.Combine(root, "config", "talmeVik.valheim.api.cfg"), cfg);
            return root;
        }

        /// <summary>Runs the example host on a BepInEx folder in a process of its own; what it printed.</summary>
        public static string RunExample(string root)
        {
            var start = new System.Diagnostics.ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            start.ArgumentList.Add("exec");
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TalmeVik.Example.dll"));
            start.ArgumentList.Add(root);
            using var p = System.Diagnostics.Process.Start(start);
            var error = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, output + error.Result);
            return output;
        }

        /// <summary>Runs the engine's frames for this much unscaled time.</summary>
        public static void Frames(float seconds, float step = 0.05f)
        {
            for (float t = 0f; t < seconds - 0.001f; t += step) Engine.Frame(step);
        }

        /// <summary>What the action printed: the game's and the loggers' lines.</summary>
        public static string Capture(Action action)
        {
            TextWriter before = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try { action(); }
            finally { Console.SetOut(before); }
            return writer.ToString();
        }

        /// <summary>The popup on top of the game's own popup stack, or null.</summary>
        public static PopupBase TopPopup()
        {
            var instance = (UnifiedPopup)HarmonyLib.AccessTools.Field(typeof(UnifiedPopup), "instance").GetValue(null);
            var stack = HarmonyLib.AccessTools.FieldRefAccess<UnifiedPopup, Stack<PopupBase>>("popupStack")(instance);
            return stack.Count > 0 ? stack.Peek() : null;
        }

        /// <summary>An item the local player carries, dropped from a prefab of this name.</summary>
        public static ItemDrop.ItemData Item(string prefab)
        {
            var item = new ItemDrop.ItemData { m_dropPrefab = new GameObject(prefab) };
            Player.m_localPlayer.GetInventory().AddItem(item);
            return item;
        }
    }

    internal sealed class Sign : TextReceiver
    {
        public string Text = "";
        public string GetText() => Text;
        public void SetText(string text) => Text = text;
    }

    /// <summary>Shows every notice it is given where <see cref="Take"/> says so.</summary>
    internal sealed class NoticeSink : NoticeProvider
    {
        public readonly List<Notice> Seen = new List<Notice>();
        public Func<Notice, bool> Take = n => true;

        public override bool Show(Notice notice)
        {
            Seen.Add(notice);
            return Take(notice);
        }
    }

    /// <summary>Shows every dialog it is given where <see cref="Take"/> says so.</summary>
    internal sealed class DialogSink : DialogProvider
    {
        public readonly List<Dialog> Shown = new List<Dialog>();
        public readonly List<Dialog> Hidden = new List<Dialog>();
        public Func<Dialog, bool> Take = d => true;

        public override bool Show(Dialog dialog)
        {
            Shown.Add(dialog);
            return Take(dialog);
        }

        public override void Hide(Dialog dialog) => Hidden.Add(dialog);
    }

    internal sealed class HudLog : HudProvider
    {
        public readonly List<string> Calls = new List<string>();
        public override void Added(HudElement element) => Calls.Add("Added " + element.Id);
        public override void Updated(HudElement element) => Calls.Add("Updated " + element.Id);
        public override void Removed(HudElement element) => Calls.Add("Removed " + element.Id);
    }

    internal sealed class GaugeLog : GaugeProvider
    {
        public readonly List<string> Calls = new List<string>();
        private readonly bool _accept;
        public GaugeLog(bool accept) => _accept = accept;
        public override bool Added(HudGauge gauge) { Calls.Add("Added " + gauge.Id); return _accept; }
        public override void Updated(HudGauge gauge) => Calls.Add("Updated " + gauge.Id);
        public override void Removed(HudGauge gauge) => Calls.Add("Removed " + gauge.Id);
    }

    /// <summary>Keeps the Stored slots' items, as a UI mod does.</summary>
    internal sealed class SlotStore : SlotProvider
    {
        public readonly Dictionary<string, ItemDrop.ItemData> Items = new Dictionary<string, ItemDrop.ItemData>();
        public override void Added(SlotDef slot) { }
        public override ItemDrop.ItemData Get(SlotDef slot) => Items.TryGetValue(slot.Key, out var item) ? item : null;
        public override bool Set(SlotDef slot, ItemDrop.ItemData item) { Items[slot.Key] = item; return true; }
    }

    internal sealed class Theme : ThemeProvider
    {
        public Sprite Window;
        public Color? Accent;
        public override Sprite Sprite(ThemePart part) => part == ThemePart.Window ? Window : null;

        public override bool TryColor(ThemeColor color, out Color value)
        {
            value = Accent ?? default;
            return color == ThemeColor.Accent && Accent.HasValue;
        }
    }
}
