/*
 * Tests for custom equipment slots and their bridges, each run against a fresh host. They cover
 * linked slots with their own Put and Take, the game's equip when none is given, and the timed
 * poll that reports changes. They also cover late slot providers, the bridge that mirrors AzuEPI
 * slots once a second, and emulation of AzuEPI stub calls from another mod. Some tests destroy the
 * AzuEPI plugin and always recreate it in finally, and Dispose restores both bridge flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using TalmeVik.API;
using UnityEngine;
using Xunit;

namespace TalmeVik.Tests
{
    /// <summary>The rules custom slots, the AzuEPI bridge and the stub routing rest on.</summary>
    public sealed class SlotRules : IDisposable
    {
        private const string Owner = "test.rules.slots";

        public SlotRules() => Host.Start();

        public void Dispose()
        {
            CustomSlots.Unregister(Owner);
            CustomSlots.RemoveAll(Owner);
            // Tests switch AzuManaged and BridgeAzu, so both are put back for the next test.
            CustomSlots.AzuManaged = false;
            Plugin.BridgeAzu.Value = true;
        }

        [Fact]
        public void LinkedSlotsUseTheirOwnPutAndTakeAfterAccepts()
        {
            // A linked slot without a Source is rejected.
            Assert.Throws<ArgumentException>(() => CustomSlots.Add(Owner, new SlotDef("nosource") { Mode = SlotMode.Linked }));
            ItemDrop.ItemData worn = null;
            var calls = new List<string>();
            ItemDrop.ItemData axe = Host.Item("Axe"), bow = Host.Item("Bow");
            CustomSlots.Add(Owner, new SlotDef("hand")
            {
                Mode = SlotMode.Linked,
                Source = p => worn,
                Accepts = it => it.ToString() != "Bow",
                Put = (p, it) => { calls.Add("put " + it); worn = it; return true; },
                Take = (p, it) => { calls.Add("take " + it); worn = null; return true; },
            });
            // Clearing an already empty slot succeeds without calling Take.
            Assert.True(CustomSlots.Set(Owner, "hand", null));
            // Accepts rejects the bow before Put is called.
            Assert.False(CustomSlots.Set(Owner, "hand", bow));
            Assert.True(CustomSlots.Set(Owner, "hand", axe));
            // Setting the item that is already worn succeeds without a second Put, so calls holds
            // one put and one take.
            Assert.True(CustomSlots.Set(Owner, "hand", axe));
            Assert.True(CustomSlots.Set(Owner, "hand", null));
            Assert.Equal(new[] { "put Axe", "take Axe" }, calls);
        }

        [Fact]
        public void TheGameEquipIsUsedWithoutPutAndTheOldItemComesOffFirst()
        {
            ItemDrop.ItemData old = Host.Item("OldHelm"), next = Host.Item("NewHelm");
            ItemDrop.ItemData stranger = new ItemDrop.ItemData();
            // With no Put or Take given, the slot equips through the game; Source finds the
            // equipped item whose name ends in "Helm".
            CustomSlots.Add(Owner, new SlotDef("helm")
            {
                Mode = SlotMode.Linked,
                Source = p => p.GetInventory().GetEquippedItems().FirstOrDefault(i => i.ToString().EndsWith("Helm")),
            });
            Assert.True(CustomSlots.Set(Owner, "helm", old));
            Assert.True(CustomSlots.Set(Owner, "helm", next));
            // Equipping next takes old off first, so only next stays equipped.
            Assert.Equal((false, true), (old.m_equipped, next.m_equipped));
            // A bare ItemData made outside Host.Item is refused.
            Assert.False(CustomSlots.Set(Owner, "helm", stranger));
            Assert.True(CustomSlots.Set(Owner, "helm", null));
            Assert.False(next.m_equipped);
        }

        [Fact]
        public void ThePollReportsEachChangeOnceToTheSlotThenTheBusFourTimesASecond()
        {
            ItemDrop.ItemData worn = Host.Item("Cloak");
            bool broken = false;
            var seen = new List<string>();
            CustomSlots.Add(Owner, new SlotDef("cloak")
            {
                Mode = SlotMode.Linked,
                Source = p => broken ? throw new InvalidOperationException("source") : worn,
                Changed = c => seen.Add("slot " + c.Old + ">" + c.New),
            });
            // The bus hears changes from every slot, so this listener keeps only Owner's.
            Action<SlotChange> bus = c => { if (c.Slot.Owner == Owner) seen.Add("bus " + c.Old + ">" + c.New); };
            CustomSlots.Changed += bus;
            try
            {
                Host.Frames(0.25f);
                // Each change is reported once, to the slot's Changed first and then to the bus.
                Assert.Equal(new[] { "slot >Cloak", "bus >Cloak" }, seen);
                seen.Clear();
                broken = true;
                while (seen.Count == 0) Engine.Frame(0.05f);
                Assert.Equal(new[] { "slot Cloak>", "bus Cloak>" }, seen);
                seen.Clear();
                broken = false;
                Host.Frames(0.2f);
                // 0.2 seconds after the last report there is no new report yet.
                Assert.Empty(seen);
                Host.Frames(0.1f);
                // After 0.3 seconds in all, the poll reports the cloak again, which fits a
                // quarter-second period.
                Assert.Equal(new[] { "slot >Cloak", "bus >Cloak" }, seen);
            }
            finally { CustomSlots.Changed -= bus; }
        }

        [Fact]
        public void ALateSlotProviderLearnsOfTheSlotsInOrderAndThrowsAreGuarded()
        {
            CustomSlots.Add(Owner, new SlotDef("b") { Order = 2 });
            CustomSlots.Add(Owner, new SlotDef("a") { Order = 1 });
            var store = new OrderStore();
            CustomSlots.Register(Owner, store);
            // The store, registered after both slots were added, is told of them in Order, "a"
            // before "b", not in the order they were added.
            Assert.Equal(new[] { "a", "b" }, store.Told.Where(d => d.Owner == Owner).Select(d => d.Id));
            string log = Host.Capture(() => Assert.Null(CustomSlots.Get(Owner, "a")));
            // The store's throwing Get is logged and read as null.
            Assert.Contains("SlotProvider " + Owner + ": InvalidOperationException", log);
        }

        [Fact]
        public void AzuEpiGameAndQuickSlotsAreSkippedAndRenamesFollow()
        {
            Localization.instance.AddWord("test_band", "Band");
            // The slot is named by a localization token, so the bridge can follow changes to the
            // word.
            Assert.True(AzuEPI.API.AddSlot("$test_band", null, null));
            try
            {
                Host.Frames(1.05f);
                // The game's own equipment slots and quick slots are not mirrored from AzuEPI.
                Assert.Null(CustomSlots.Find(AzuBridge.Guid, "Helmet"));
                Assert.Null(CustomSlots.Find(AzuBridge.Guid, "QuickSlot1"));
                Assert.Equal("Band", CustomSlots.Find(AzuBridge.Guid, "$test_band").Title);
                Localization.instance.AddWord("test_band", "Ring band");
                Host.Frames(1.05f);
                // Once the word changes, the next tick picks up the new title.
                Assert.Equal("Ring band", CustomSlots.Find(AzuBridge.Guid, "$test_band").Title);
            }
            finally { AzuEPI.API.RemoveSlot("$test_band"); }
        }

        [Fact]
        public void TheBridgeTicksOnceASecondAndClearsWhenOffManagedOrAzuEpiGoes()
        {
            Assert.True(AzuEPI.API.AddSlot("TestTick", null, null));
            try
            {
                while (CustomSlots.Find(AzuBridge.Guid, "TestTick") == null) Engine.Frame(0.05f);
                Assert.True(AzuEPI.API.AddSlot("TestTock", null, null));
                Host.Frames(0.9f);
                // TestTock is added just after a tick, so 0.9 seconds later it is not yet
                // mirrored.
                Assert.Null(CustomSlots.Find(AzuBridge.Guid, "TestTock"));
                Host.Frames(0.15f);
                // After 1.05 seconds the next tick has mirrored it.
                Assert.NotNull(CustomSlots.Find(AzuBridge.Guid, "TestTock"));

                Plugin.BridgeAzu.Value = false;
                Host.Frames(1.05f);
                // With bridging off, the next tick clears every mirrored slot.
                Assert.Equal(0, AzuBridge.Count);
                Plugin.BridgeAzu.Value = true;
                CustomSlots.AzuManaged = true;
                Host.Frames(1.05f);
                // With AzuManaged set, the bridge also clears.
                Assert.Equal(0, AzuBridge.Count);
                CustomSlots.AzuManaged = false;
                UnityEngine.Object.Destroy(Chainloader.PluginInfos[AzuBridge.Guid].Instance);
                Host.Frames(1.05f);
                // When the AzuEPI plugin is destroyed, the bridge drops its slots.
                Assert.Null(CustomSlots.Find(AzuBridge.Guid, "TestTick"));
            }
            finally
            {
                AzuEPI.API.RemoveSlot("TestTick");
                AzuEPI.API.RemoveSlot("TestTock");
                // The plugin is recreated even if an assertion fails, since later tests rely on
                // it.
                new GameObject("AzuEPI").AddComponent(typeof(AzuEPI.AzuExtendedPlayerInventoryPlugin));
            }
            Host.Frames(1.05f);
            // After the plugin comes back, the bridge mirrors slots again, StubRing among them.
            Assert.NotNull(CustomSlots.Find(AzuBridge.Guid, "StubRing"));
        }

        [Fact]
        public void StubCallsAreEmulatedInEachAddSlotShapeWithoutAzuEpi()
        {
            ItemDrop.ItemData wolf = Host.Item("CapeWolf"), belt = Host.Item("BeltStrength"), lox = Host.Item("CapeLox");
            SlotDef cape = CustomSlots.Find(StubHost.Owner, "StubCape");
            SlotDef beltSlot = CustomSlots.Find(StubHost.Owner, "StubBelt");
            // The stub mod's slots keep their item checks: the cape takes the wolf cape but not
            // the lox cape, and the belt takes the belt but not the cape.
            Assert.Equal((true, false, true, false), (cape.Allows(wolf), cape.Allows(lox), beltSlot.Allows(belt), beltSlot.Allows(wolf)));
            Assert.True(CustomSlots.Find(StubHost.Owner, "StubCharm").Allows(lox));

            // The AzuEPI.API type embedded in the stub mod's own assembly, which is called below
            // instead of the real plugin.
            Type stub = Chainloader.PluginInfos["test.stubmod"].Instance.GetType().Assembly.GetType("AzuEPI.API");
            // With AzuEPI gone, calls to the stub must be emulated by CustomSlots.
            UnityEngine.Object.Destroy(Chainloader.PluginInfos[AzuBridge.Guid].Instance);
            try
            {
                Func<Player, ItemDrop.ItemData> get = p => belt;
                // Calls the AddSlot shape that takes a getter, a check and an int.
                stub.GetMethod("AddSlot", new[] { typeof(string), typeof(Func<Player, ItemDrop.ItemData>), typeof(Func<ItemDrop.ItemData, bool>), typeof(int) })
                    .Invoke(null, new object[] { "StubGetter", get, null, 0 });
                // The emulated slot reads its item from the getter.
                Assert.Same(belt, CustomSlots.Get(StubHost.Owner, "StubGetter"));
                Assert.Equal(true, stub.GetMethod("RemoveSlot").Invoke(null, new object[] { "StubGetter" }));
                // RemoveSlot through the stub reports true and removes the emulated slot.
                Assert.Null(CustomSlots.Find(StubHost.Owner, "StubGetter"));
            }
            finally { new GameObject("AzuEPI").AddComponent(typeof(AzuEPI.AzuExtendedPlayerInventoryPlugin)); }
        }

        [Theory]
        [InlineData("AzuEPIStubs = false", "embedded AzuEPI API stubs are left alone (Bridge / AzuEPIStubs = false)")]
        [InlineData("AzuEPIStubIgnore = Jewelcrafting, StubMod", "the AzuEPI API stub in StubMod is left alone (Bridge / AzuEPIStubIgnore)")]
        public void TheCfgTurnsStubRoutingOffOrLeavesNamedModsAlone(string setting, string said)
        {
            // The directory name includes the setting's length, so the two cases lay out separate
            // roots.
            string root = Host.Lay("cfg" + setting.Length, early: false, "[Bridge]\n" + setting + "\n");
            string output = Host.RunExample(root);
            Assert.Contains(said, output);
            // In both configurations the stub mod sees AzuEPI as not loaded, and its stub is never
            // routed.
            Assert.Contains("[Info   :Stub Mod] IsLoaded: False", output);
            Assert.DoesNotContain("in StubMod is routed", output);
        }

        /// <summary>
        /// Records the order in which Added is called, throws from Get and refuses every Set.
        /// </summary>
        private sealed class OrderStore : SlotProvider
        {
            public readonly List<SlotDef> Told = new List<SlotDef>();
            public override void Added(SlotDef slot) => Told.Add(slot);
            public override ItemDrop.ItemData Get(SlotDef slot) => throw new InvalidOperationException("store");
            public override bool Set(SlotDef slot, ItemDrop.ItemData item) => false;
        }
    }
}
