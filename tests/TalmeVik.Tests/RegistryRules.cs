/*
 * Tests for the character tab, mod setting, container dock and theme registries, each run against
 * a fresh host. Callbacks and listeners are made to throw on purpose, and the tests check the
 * fallback each registry uses: the id as a title, a hidden or shown default, null, or no theme.
 * The failures are logged into Host.Capture output. Dispose removes everything registered under
 * Owner and under the two extra theme owners.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using TalmeVik.API;
using UnityEngine;
using Xunit;

namespace TalmeVik.Tests
{
    /// <summary>The rules tabs, settings, container docks and themes rest on: guarded callbacks, order and seats.</summary>
    public sealed class RegistryRules : IDisposable
    {
        private const string Owner = "test.rules.registry";

        public RegistryRules() => Host.Start();

        public void Dispose()
        {
            CharacterTabs.RemoveAll(Owner);
            ModSettings.RemoveAll(Owner);
            ContainerDocks.RemoveAll(Owner);
            foreach (string o in new[] { Owner, "test.rules.low", "test.rules.tie" }) Themes.Unregister(o);
        }

        [Fact]
        public void ThrowingTabCallbacksAndListenersAreGuarded()
        {
            CharacterTab tab = CharacterTabs.Add(Owner, "broken", () => throw new InvalidOperationException("title"), () => throw new InvalidOperationException("open"));
            tab.Visible = () => throw new InvalidOperationException("visible");
            tab.Badge = () => throw new InvalidOperationException("badge");
            int heard = 0;
            Action bad = () => throw new InvalidOperationException("listener");
            Action good = () => heard++;
            CharacterTabs.Changed += bad;
            CharacterTabs.Changed += good;
            try
            {
                // The reads, the click and the refresh run inside Capture so that the guarded
                // failures are logged into log.
                string log = Host.Capture(() =>
                {
                    // The throwing title falls back to the id "broken", the throwing Visible to
                    // not shown, and the throwing Badge to a count of 0.
                    Assert.Equal(("broken", false, 0), (tab.Text, tab.Shown, tab.Count));
                    tab.Click();
                    CharacterTabs.Refresh();
                });
                // Refresh raises Changed; the throwing listener is logged and skipped, and the
                // good one still runs once.
                Assert.Equal(1, heard);
                Assert.Contains("CharacterTab open " + Owner + "/broken: InvalidOperationException: open", log);
                Assert.Contains("CharacterTabs.Changed: InvalidOperationException: listener", log);
            }
            finally
            {
                CharacterTabs.Changed -= bad;
                CharacterTabs.Changed -= good;
            }
        }

        [Fact]
        public void ASettingWithAThrowingCheckStaysShownAndTwoOwnersMayListOneEntry()
        {
            // The config file lives under the host root, and false stops ConfigFile from saving
            // when it is created.
            var config = new ConfigFile(Path.Combine(Host.Root, "config", "test.registry.cfg"), false);
            ConfigEntry<string> name = config.Bind("General", "Name", "", "A name.");
            // The throwing label falls back to the entry's key "Name", and the throwing Visible
            // leaves the setting shown.
            ModSetting s = ModSettings.Add(Owner, null, name, () => throw new InvalidOperationException("label"));
            s.Visible = () => throw new InvalidOperationException("visible");
            ModSettings.Add(Owner + ".other", null, name);
            try
            {
                Host.Capture(() => Assert.Equal(("Name", true, Owner), (s.Text, s.Shown, s.Mod)));
                // Both owners keep their own listing of the same entry, so two settings reference
                // it.
                Assert.Equal(2, ModSettings.All.Count(m => ReferenceEquals(m.Entry, name)));
            }
            finally { ModSettings.RemoveAll(Owner + ".other"); }
        }

        [Fact]
        public void AThrowingClaimIsNoAndAReAddedClaimMovesLast()
        {
            var chest = new GameObject("chest").AddComponent<Container>();
            // A throwing match counts as no claim, so "broken" is passed over.
            ContainerDocks.Add(Owner, "broken", c => throw new InvalidOperationException("match"));
            ContainerDocks.Add(Owner, "first", c => true, c => throw new InvalidOperationException("title"));
            ContainerDocks.Add(Owner, "second", c => true);
            int version = ContainerDocks.Version;
            Host.Capture(() =>
            {
                // "first" and "second" both claim the chest, and "first" wins because it was added
                // earlier.
                Assert.Equal("first", ContainerDocks.Find(chest).Id);
                // The throwing title callback yields null.
                Assert.Null(ContainerDocks.Find(chest).TitleOf(chest));
            });
            // Adding "first" again moves it behind "second", which now wins.
            ContainerDocks.Add(Owner, "first", c => true);
            Assert.Equal("second", ContainerDocks.Find(chest).Id);
            Assert.False(ContainerDocks.Remove(Owner, "missing"));
            // Version rises by exactly one: the re-add bumps it, while removing a missing id
            // returns false and does not.
            Assert.Equal(version + 1, ContainerDocks.Version);
        }

        [Fact]
        public void ThemesFollowPriorityAndTiesAndAThrowingThemeCountsAsNone()
        {
            var low = new Theme { Accent = new Color(0f, 1f, 0f) };
            var high = new Theme { Accent = new Color(1f, 0f, 0f) };
            int changed = 0;
            Action count = () => changed++;
            Themes.Changed += count;
            try
            {
                Themes.Register(Owner, high, 5);
                Themes.Register("test.rules.low", low, 0);
                // Owner at 5 becomes the theme and fires Changed once; low at 0 changes neither.
                Assert.Equal((Owner, 1), (Themes.Owner, changed));
                Themes.Register("test.rules.tie", new Broken(), 5);
                // The tie at 5 registered later takes over, which is the second Changed.
                Assert.Equal("test.rules.tie", Themes.Owner);
                Host.Capture(() =>
                {
                    // The throwing theme counts as none: TryColor fails and PixelsPerUnit reads 0.
                    Assert.False(Themes.TryColor(ThemeColor.Accent, out _));
                    Assert.Equal(0f, Themes.PixelsPerUnit);
                });
                Themes.Unregister("test.rules.tie");
                Assert.True(Themes.TryColor(ThemeColor.Accent, out Color accent));
                // Unregistering the tie brings back high's red accent and fires the third Changed.
                Assert.Equal((new Color(1f, 0f, 0f), 3), (accent, changed));
            }
            finally { Themes.Changed -= count; }
        }

        /// <summary>
        /// Every member shown throws, to exercise how the theme registry guards its calls.
        /// </summary>
        private sealed class Broken : ThemeProvider
        {
            public override float PixelsPerUnit => throw new InvalidOperationException("ppu");
            public override bool TryColor(ThemeColor color, out Color value) => throw new InvalidOperationException("color");
        }
    }
}
