/*
 * Drives each feature of the API once through the shared in-process host, the way the host, the
 * game or a mod would. Every test first makes sure Host.Start has run, then registers providers or
 * adds items under the single Owner key. It acts through the API or the game's own calls and
 * asserts on what the providers recorded or what was printed. The API's state is static and
 * outlives a test, so Dispose clears everything Owner may hold, and tests that flip plugin
 * settings or subscribe to static events restore them in finally blocks. Exact log lines and
 * callback sequences are pinned, so renaming a message or reordering provider calls fails here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TalmeVik.API;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace TalmeVik.Tests
{
    /// <summary>One short test for each feature of the plugin, driven the way the host, the game or a mod drives it.</summary>
    public sealed class FeatureTests : IDisposable
    {
        /// <summary>
        /// Every registration and item in this class uses this key so that Dispose can clear them
        /// all; a second owner is either derived from it or is "test.other".
        /// </summary>
        private const string Owner = "test.features";

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test; Host.Start
        /// returns at once after its first call.
        /// </summary>
        public FeatureTests() => Host.Start();

        /// <summary>
        /// Runs after each test, failed ones too. Features that take both a provider and items get
        /// both an Unregister and a RemoveAll call.
        /// </summary>
        public void Dispose()
        {
            Notices.Unregister(Owner);
            Dialogs.Unregister(Owner);
            HudElements.Unregister(Owner);
            HudElements.RemoveAll(Owner);
            HudGauges.Unregister(Owner);
            HudGauges.RemoveAll(Owner);
            CustomSlots.Unregister(Owner);
            CustomSlots.RemoveAll(Owner);
            CharacterTabs.RemoveAll(Owner);
            ModSettings.RemoveAll(Owner);
            ContainerDocks.RemoveAll(Owner);
            Themes.Unregister(Owner);
        }

        [Fact]
        public void PluginStartBindsSettingsPatchesAndStartsTheStubHost()
        {
            // Host.Output was captured once, during the first Host.Start of the run, so these
            // lines come from that start and not from this test.
            Assert.Contains("[Info   :TalmeVik API] TalmeVik API 1.2.0 (contract 2) loaded: notices, dialogs, hud, slots", Host.Output);
            Assert.Contains("AzuEPI API stubs embedded in other mods: 8 methods routed here", Host.Output);
            string cfg = Path.Combine(Host.Root, "config", "talmeVik.valheim.api.cfg");
            // Host.Root's cfg was written with OldList, which ends in Magic_Supremacy; after start
            // the file must hold the list without that last entry, with the line ending right
            // after EpicLoot.
            Assert.Contains("AzuEPIStubIgnore = Jewelcrafting,BowsBeforeHoes,BetterArchery,AdventureBackpacks,EpicLoot" + Environment.NewLine, File.ReadAllText(cfg));
            var show = AccessTools.Method(typeof(MessageHud), nameof(MessageHud.ShowMessage));
            // The plugin's Harmony id must appear among the owners of the patch on
            // MessageHud.ShowMessage.
            Assert.Contains("talmeVik.valheim.api", Harmony.GetPatchInfo(show).Owners);

            // Destroyed, the plugin unpatches; a new start reads back what was saved.
            Plugin.Verbose.Value = true;
            // GetPatchInfo can return null once nothing patches the method, hence the empty-array
            // fallback in the next assert.
            var info = Chainloader.PluginInfos[Api.Guid];
            UnityEngine.Object.Destroy(info.Instance);
            Assert.DoesNotContain("talmeVik.valheim.api", (IEnumerable<string>)Harmony.GetPatchInfo(show)?.Owners ?? new string[0]);
            // A fresh Plugin component starts the plugin again, and its patches must be back
            // afterwards.
            new GameObject("again").AddComponent(typeof(Plugin));
            Assert.True(Plugin.Verbose.Value);
            // Verbose is static and persisted, so it is put back to false before later tests read
            // output.
            Plugin.Verbose.Value = false;
            Assert.Contains("talmeVik.valheim.api", Harmony.GetPatchInfo(show).Owners);
        }

        [Fact]
        public void ApiAnswersTheFeaturesOfThisBuild()
        {
            // Unknown feature names answer false rather than throwing.
            Assert.True(Api.Has("hud.gauges"));
            Assert.False(Api.Has("hud.unknown"));
            Assert.Equal("1.2.0", Api.Version);
            Assert.Equal(2, Api.Contract);
        }

        [Fact]
        public void NoticeGoesToTheProviderAndIsJournaledElseToTheGame()
        {
            // Registering the word lets the test show that providers receive localised text:
            // "$test_hello there" arrives as "Hello there".
            Localization.instance.AddWord("test_hello", "Hello");
            var sink = new NoticeSink();
            Notices.Register(Owner, sink);
            string shown = Host.Capture(() => Notices.Show("$test_hello there"));
            Assert.Equal("Hello there", sink.Seen.Single().Text);
            // Even when the provider takes the notice, the game's message log still gets a "log:"
            // line with the same text; this is the journaling in the test name.
            Assert.Equal("[MessageHud] log: Hello there" + Environment.NewLine, shown);

            // With no provider left, Show falls back to MessageHud with the kind passed in.
            Notices.Unregister(Owner);
            string game = Host.Capture(() => Notices.Show("$test_hello", NoticeKind.Center));
            Assert.Contains("[MessageHud] Center: Hello", game);
        }

        [Fact]
        public void GameMessagesAreRoutedWhileTheBridgeIsOn()
        {
            var sink = new NoticeSink();
            Notices.Register(Owner, sink);
            // QueueUnlockMsg is a game call, not an API call. While the bridge is on, it reaches
            // the provider as a Notice with Vanilla set and kind Unlock, its topic and text joined
            // as "Bronze: You can craft bronze".
            string taken = Host.Capture(() => MessageHud.instance.QueueUnlockMsg(null, "Bronze", "You can craft bronze"));
            Notice n = sink.Seen.Single();
            Assert.True(n.Vanilla);
            Assert.Equal(NoticeKind.Unlock, n.Kind);
            Assert.Equal("[MessageHud] log: Bronze: You can craft bronze" + Environment.NewLine, taken);

            // With the bridge off, the game's message goes straight to MessageHud and the sink
            // keeps only its first notice. BridgeNotices is static, so the finally turns it back
            // on for the other tests.
            Plugin.BridgeNotices.Value = false;
            try
            {
                string game = Host.Capture(() => MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "Wood", 3));
                Assert.Contains("[MessageHud] TopLeft: Wood x3", game);
                Assert.Single(sink.Seen);
            }
            finally { Plugin.BridgeNotices.Value = true; }
        }

        [Fact]
        public void DialogIsAnsweredByTheProviderElseByTheGamePopup()
        {
            var sink = new DialogSink();
            Dialogs.Register(Owner, sink);
            int yes = 0;
            ConfirmDialog d = Dialogs.Confirm("Leave", "Really?", () => yes++);
            Assert.Same(d, sink.Shown.Single());
            // Answering twice runs the callback once, and the dialog is closed afterwards.
            d.Yes();
            d.Yes();
            Assert.Equal(1, yes);
            Assert.False(d.IsOpen);

            // Without a provider, Dialogs.Message pushes the game's WarningPopup; invoking its
            // okCallback runs the callback and leaves the popup stack empty.
            Dialogs.Unregister(Owner);
            int ok = 0;
            Dialogs.Message("Note", "Saved", () => ok++);
            var popup = Assert.IsType<WarningPopup>(Host.TopPopup());
            popup.okCallback();
            Assert.Equal(1, ok);
            Assert.Null(Host.TopPopup());
        }

        [Fact]
        public void GamePopupsAndSignRequestsGoToTheProviderAndAreDroppedOnASceneChange()
        {
            var sink = new DialogSink();
            Dialogs.Register(Owner, sink);
            int yes = 0;
            // The game's own YesNoPopup is intercepted and offered to the provider as a
            // ConfirmDialog marked Vanilla. UnifiedPopup still reports visible while it is open.
            UnifiedPopup.Push(new YesNoPopup("Quit", "Sure?", () => { UnifiedPopup.Pop(); yes++; }, UnifiedPopup.Pop));
            var confirm = Assert.IsType<ConfirmDialog>(sink.Shown.Single());
            Assert.True(confirm.Vanilla);
            Assert.True(UnifiedPopup.IsVisible());
            confirm.Yes();
            Assert.Equal(1, yes);
            // Once answered, the popup is no longer visible, yet the frame in which it was
            // answered still counts as one with a popup visible.
            Assert.False(UnifiedPopup.IsVisible());
            Assert.True(UnifiedPopup.WasVisibleThisFrame());

            var sign = new Sign { Text = "old" };
            new GameObject("text input").AddComponent<TextInput>();
            Assert.False(TextInput.IsVisible());
            // The game's text request reaches the provider as an InputDialog carrying the sign's
            // current text and the limit of 20. Submit writes the answer back through the sign's
            // SetText.
            TextInput.instance.RequestText(sign, "Sign", 20);
            var input = Assert.IsType<InputDialog>(sink.Shown.Last());
            Assert.Equal(("old", 20), (input.Value, input.CharLimit));
            Assert.True(TextInput.IsVisible());
            input.Submit("new");
            Assert.Equal("new", sign.Text);

            // This message stays open through a frame and a scene load; after the load no dialog
            // is open.
            Dialogs.Message("Stale", "From the last scene");
            Engine.Frame();
            SceneManager.LoadScene("other");
            Assert.False(Dialogs.IsOpen);
        }

        [Fact]
        public void HudElementsAreOfferedUpdatedAndPrunedWhenTheirRectIsDestroyed()
        {
            var hud = new HudLog();
            HudElements.Register(Owner, hud);
            // The element's lifetime follows this RectTransform.
            var rect = new GameObject("panel").AddComponent<RectTransform>();
            HudElement e = HudElements.Add(Owner, "panel", "Panel", rect);
            HudOption changed = null;
            e.OptionChanged += o => changed = o;
            HudOption on = e.AddToggle("on", "On");
            on.Set(true);
            Assert.Same(on, changed);
            // No frame runs between the destroy and Find, yet the element is already gone and the
            // provider has had Removed. That makes three calls in all: Added on Add, Updated on
            // the option change, Removed on the prune.
            UnityEngine.Object.Destroy(rect.gameObject);
            Assert.Null(HudElements.Find(Owner, "panel"));
            Assert.Equal(new[] { "Added panel", "Updated panel", "Removed panel" }, hud.Calls);
        }

        [Fact]
        public void GaugesAreHostedWhenAcceptedAndWithdrawnBeforeAnotherProvider()
        {
            // One provider accepts gauges and the other declines them. Trace: first gets Added
            // (accepted, so Hosted), then Updated for the title. The second registration's third
            // argument lets it take over: first gets Removed, second gets Added and declines.
            // Unregistering second hands the gauge back to first with a new Added, and it is
            // hosted again.
            var first = new GaugeLog(true);
            HudGauges.Register(Owner, first);
            HudGauge g = HudGauges.Add(Owner, "stamina", "Stamina");
            Assert.True(g.Hosted);
            g.Title = "Breath";
            var second = new GaugeLog(false);
            HudGauges.Register(Owner + ".second", second, 1);
            HudGauges.Unregister(Owner + ".second");
            Assert.Equal(new[] { "Added stamina", "Updated stamina", "Removed stamina", "Added stamina" }, first.Calls);
            Assert.Equal(new[] { "Added stamina" }, second.Calls);
            Assert.True(g.Hosted);
        }

        [Fact]
        public void CustomSlotsKeepStoredItemsAndEquipLinkedOnesOnThePlayer()
        {
            // A Stored slot keeps its item in the provider: Set and Get go through SlotStore's
            // dictionary.
            var store = new SlotStore();
            CustomSlots.Register(Owner, store);
            ItemDrop.ItemData ring = Host.Item("Ring");
            CustomSlots.Add(Owner, new SlotDef("pouch"));
            Assert.True(CustomSlots.Set(Owner, "pouch", ring));
            Assert.Same(ring, CustomSlots.Get(Owner, "pouch"));

            ItemDrop.ItemData cape = Host.Item("Cape");
            var seen = new List<string>();
            // A Linked slot equips the item on the player when set and reads it back through
            // Source.
            CustomSlots.Add(Owner, new SlotDef("cape")
            {
                Mode = SlotMode.Linked,
                Source = p => p.GetInventory().GetEquippedItems().FirstOrDefault(i => i.ToString() == "Cape"),
                Changed = c => seen.Add("slot " + c.New),
            });
            // CustomSlots.Changed is static and other owners (the AzuEPI bridge, the stub mod)
            // raise it too, so the handler filters by Owner.
            Action<SlotChange> bus = c => { if (c.Slot.Owner == Owner) seen.Add("bus " + c.New); };
            CustomSlots.Changed += bus;
            try
            {
                Assert.True(CustomSlots.Set(Owner, "cape", cape));
                Assert.True(cape.m_equipped);
                // The asserts come after 0.3 s of frames. By then the change has reached the
                // slot's own Changed first and the bus second.
                Host.Frames(0.3f);
                Assert.Equal(new[] { "slot Cape", "bus Cape" }, seen);
            }
            finally { CustomSlots.Changed -= bus; }
        }

        [Fact]
        public void AzuEpiSlotsAreMirroredAsLinkedSlotsNamingTheModThatAddedThem()
        {
            ItemDrop.ItemData torc = Host.Item("Torc");
            // A slot added through AzuEPI's own API is mirrored only after frames run. It appears
            // under AzuBridge.Guid as a Linked slot whose Origin is the calling assembly's name.
            Assert.True(AzuEPI.API.AddSlot("TestTorc", p => torc, null));
            try
            {
                Host.Frames(1.05f);
                SlotDef mirrored = CustomSlots.Find(AzuBridge.Guid, "TestTorc");
                Assert.Equal(SlotMode.Linked, mirrored.Mode);
                Assert.Equal("TalmeVik.Tests", mirrored.Origin);
                Assert.Same(torc, CustomSlots.Get(AzuBridge.Guid, "TestTorc"));
            }
            finally { AzuEPI.API.RemoveSlot("TestTorc"); }
            // Removing it through AzuEPI likewise takes effect on the mirror only after further
            // frames.
            Host.Frames(1.05f);
            Assert.Null(CustomSlots.Find(AzuBridge.Guid, "TestTorc"));
        }

        [Fact]
        public void EmbeddedStubsAreAnsweredReplayedOnAzuEpiOrEmulated()
        {
            // The stub mod carries its own copies of AzuEPI's API methods; the plugin routes them,
            // and the stub's IsLoaded check answered True during Host.Start.
            Assert.Contains("[Info   :Stub Mod] IsLoaded: True", Host.Output);
            Assert.Contains("stub AzuEPI.API.AddSlot(String, String, Int32) in StubMod is routed to TalmeVik API", Host.Output);
            Host.Frames(1.05f);
            Assert.NotNull(CustomSlots.Find(AzuBridge.Guid, "StubRing"));
            // Slots from routed stub calls land under AzuBridge.Guid or under StubHost.Owner, and
            // each names "Stub Mod" as its origin.
            SlotDef cape = CustomSlots.Find(StubHost.Owner, "StubCape");
            Assert.Equal((SlotMode.Linked, "Stub Mod"), (cape.Mode, cape.Origin));
            Assert.Equal("Stub Mod", CustomSlots.Find(AzuBridge.Guid, "StubAmulet").Origin);
        }

        [Fact]
        public void TheOldPatcherHooksTheStubsAndThePluginTakesOverFromIt()
        {
            // Lays a second folder with the old early patcher and Verbose on, then runs it in a
            // separate process, since Host starts once per process. The warning must appear
            // exactly once, and the plugin must still route all eight stub methods.
            string root = Host.Lay("early", early: true, "[Debug]\nVerbose = true\n");
            string output = Host.RunExample(root);
            Assert.Equal(1, output.Split('\n').Count(l => l.Contains("[Warning:TalmeVik API Early] an old copy of the TalmeVik API patcher is installed")));
            Assert.Contains("AzuEPI API stubs embedded in other mods: 8 methods routed here", output);
            Assert.Contains("AzuEPI stub StubMod.AddSlot StubCharm", output);
            Assert.Contains("origin of StubAmulet: Stub Mod", output);
        }

        [Fact]
        public void CharacterTabsSortByOrderAndHaveOneHost()
        {
            int changed = 0;
            Action count = () => changed++;
            CharacterTabs.Changed += count;
            try
            {
                CharacterTab later = CharacterTabs.Add(Owner, "later", () => "Later", null);
                CharacterTab first = CharacterTabs.Add(Owner, "first", () => "First", null);
                // Order is changed after both tabs exist, and the sort is checked after Refresh.
                first.Order = 0;
                CharacterTabs.Refresh();
                Assert.Same(first, CharacterTabs.All[0]);
                CharacterTabs.Claim(Owner);
                // Once Owner releases, test.other is host. The count of six pins exactly which of
                // the adds, the refresh and the claims and releases raise Changed.
                CharacterTabs.Claim("test.other");
                CharacterTabs.Release(Owner);
                Assert.Equal("test.other", CharacterTabs.Host);
                CharacterTabs.Release("test.other");
                Assert.Equal(6, changed);
                Assert.True(CharacterTabs.Remove(Owner, later.Id));
            }
            finally { CharacterTabs.Changed -= count; }
        }

        [Fact]
        public void ModSettingsKeepOneEntryPerOwnerAndEntryLabelledByItsKey()
        {
            // saveOnInit is false, so binding the entry writes nothing to disk by itself.
            var config = new ConfigFile(Path.Combine(Host.Root, "config", "test.settings.cfg"), false);
            ConfigEntry<bool> fast = config.Bind("General", "Fast", false, "Go fast.");
            // Adding the same entry twice for one owner keeps a single entry. That entry carries
            // the second call's mod name, and since the label function returns "", its text falls
            // back to the entry's key "Fast".
            ModSettings.Add(Owner, "", fast);
            ModSetting s = ModSettings.Add(Owner, "Test Mod", fast, () => "");
            Assert.Single(ModSettings.All, m => m.Owner == Owner);
            Assert.Equal(("Fast", "Test Mod"), (s.Text, s.Mod));
        }

        [Fact]
        public void ContainerDocksMatchFirstClaimAndNeverADestroyedContainer()
        {
            var chest = new GameObject("chest").AddComponent<Container>();
            ContainerDocks.Add(Owner, "all", c => true, c => "All");
            ContainerDocks.Add(Owner, "chests", c => c.name == "chest");
            // Both docks match a chest named "chest"; Find returns the one added first.
            Assert.Equal("all", ContainerDocks.Find(chest).Id);
            UnityEngine.Object.Destroy(chest);
            Assert.Null(ContainerDocks.Find(chest));
            ContainerDocks.Claim(Owner);
            // A release by an owner that is not host leaves the host unchanged.
            ContainerDocks.Release("test.other");
            Assert.Equal(Owner, ContainerDocks.Host);
            ContainerDocks.Release(Owner);
        }

        [Fact]
        public void ThemesAnswerFromTheWinningProvider()
        {
            int changed = 0;
            Action count = () => changed++;
            Themes.Changed += count;
            try
            {
                var sprite = new Sprite();
                // Both Register and Unregister raise Themes.Changed, giving the two counted
                // events.
                Themes.Register(Owner, new Theme { Window = sprite, Accent = new Color(1f, 0f, 0f) });
                Assert.Same(sprite, Themes.Sprite(ThemePart.Window));
                Assert.True(Themes.TryColor(ThemeColor.Accent, out Color accent));
                Assert.Equal(new Color(1f, 0f, 0f), accent);
                // The provider answers only Accent, so Muted reports false.
                Assert.False(Themes.TryColor(ThemeColor.Muted, out _));
                Themes.Unregister(Owner);
                Assert.Null(Themes.Sprite(ThemePart.Window));
                Assert.Equal(2, changed);
            }
            finally { Themes.Changed -= count; }
        }
    }
}
