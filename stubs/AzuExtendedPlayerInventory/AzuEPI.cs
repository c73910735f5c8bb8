// Small working replacement of the AzuEPI mod (AzuExtendedPlayerInventory): a plugin and its slot
// API over a real slot list, with only the members TalmeVik API calls. It is not AzuEPI: it draws
// no screen. The list holds the game's own equipment slots, then the quick slots, then the custom
// slots that AddSlot adds; a slot's shown name is its given name localized.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;

namespace AzuEPI
{
    [BepInPlugin(ModGUID, "AzuExtendedPlayerInventory", "1.0.0")]
    public class AzuExtendedPlayerInventoryPlugin : BaseUnityPlugin
    {
        public const string ModGUID = "Azumatt.AzuExtendedPlayerInventory";
    }

    /// <summary>The slot list, one entry an index.</summary>
    public sealed class SlotInfo
    {
        public string[] SlotNames { get; internal set; }
        public string[] OriginalSlotNames { get; internal set; }
        public Func<Player, ItemDrop.ItemData>[] GetItemFuncs { get; internal set; }
        public Func<ItemDrop.ItemData, bool>[] IsValidFuncs { get; internal set; }
    }

    public sealed class SlotDescriptor
    {
        public bool IsCustom { get; internal set; }
        public bool IsQuickSlot { get; internal set; }
    }

    public static class API
    {
        private sealed class Slot
        {
            public string Name;
            public Func<Player, ItemDrop.ItemData> Get;
            public Func<ItemDrop.ItemData, bool> Valid;
            public SlotDescriptor Descriptor;
        }

        private static readonly List<Slot> Slots = new[] { "Helmet", "Chest", "Legs", "Shoulder", "Utility" }
            .Select(n => new Slot { Name = n, Descriptor = new SlotDescriptor() })
            .Concat(new[] { "QuickSlot1", "QuickSlot2", "QuickSlot3" }
                .Select(n => new Slot { Name = n, Descriptor = new SlotDescriptor { IsCustom = true, IsQuickSlot = true } }))
            .ToList();

        /// <summary>Adds a custom slot at <paramref name="position"/> among the custom slots, or last for -1; false for a name already taken.</summary>
        public static bool AddSlot(string slotName, Func<Player, ItemDrop.ItemData> getItem, Func<ItemDrop.ItemData, bool> isValid, int position = -1)
        {
            if (string.IsNullOrEmpty(slotName) || Slots.Any(s => s.Name == slotName)) return false;
            int first = Slots.FindIndex(s => s.Descriptor.IsCustom && !s.Descriptor.IsQuickSlot);
            if (first < 0) first = Slots.Count;
            int at = position < 0 || first + position > Slots.Count ? Slots.Count : first + position;
            Slots.Insert(at, new Slot { Name = slotName, Get = getItem, Valid = isValid, Descriptor = new SlotDescriptor { IsCustom = true } });
            return true;
        }

        /// <summary>Removes a custom slot; false where there is none of that name.</summary>
        public static bool RemoveSlot(string slotName)
        {
            return Slots.RemoveAll(s => s.Name == slotName && s.Descriptor.IsCustom && !s.Descriptor.IsQuickSlot) > 0;
        }

        public static SlotInfo GetSlots()
        {
            return new SlotInfo
            {
                SlotNames = Slots.Select(s => Localization.instance != null ? Localization.instance.Localize(s.Name) : s.Name).ToArray(),
                OriginalSlotNames = Slots.Select(s => s.Name).ToArray(),
                GetItemFuncs = Slots.Select(s => s.Get).ToArray(),
                IsValidFuncs = Slots.Select(s => s.Valid).ToArray(),
            };
        }

        public static bool TryGetSlotDescriptor(int index, out SlotDescriptor descriptor)
        {
            descriptor = index >= 0 && index < Slots.Count ? Slots[index].Descriptor : null;
            return descriptor != null;
        }
    }
}
