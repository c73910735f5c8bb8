using System;
using UnityEngine;

namespace TalmeVik.API
{
    /// <summary>
    /// A slot that the installed UI mod shows, so that every mod's items appear in the
    /// game's own windows.
    /// </summary>
    public sealed class SlotDef
    {
        /// <summary>The screen a Stored slot is drawn on.</summary>
        public SlotPlace Place { get; set; }

        /// <summary>Id within the owning mod.</summary>
        public string Id { get; }

        /// <summary>The mod that registered it, filled in by <see cref="CustomSlots"/>.</summary>
        public string Owner { get; internal set; }

        /// <summary>Owner/Id, unique across every mod.</summary>
        public string Key => Owner + "/" + Id;

        public string Title { get; set; }
        public string Hint { get; set; }
        public string Origin { get; set; }

        /// <summary>Picture for the slot. May be left null and given a little later.</summary>
        public Sprite Icon { get; set; }

        /// <summary>Unity sprite name the UI mod resolves when Icon stays null on its side.</summary>
        public string IconName { get; set; }

        public SlotMode Mode { get; set; }

        /// <summary>Sort order among the slots. Ties keep the order they were added in.</summary>
        public int Order { get; set; }

        /// <summary>
        /// Read the equipped item. Linked slots only: the player is polled for changes and
        /// <see cref="Changed"/> is raised when one is seen.
        /// </summary>
        public Func<Player, ItemDrop.ItemData> Source { get; set; }

        /// <summary>Filter for what fits in a slot. Null accepts anything.</summary>
        public Func<ItemDrop.ItemData, bool> Accepts { get; set; }

        /// <summary>Hide the slot while this says false.</summary>
        public Func<bool> Visible { get; set; }

        /// <summary>
        /// What replaces equipping a Linked slot. Without it the game's own equip is used,
        /// which is right for most equipment.
        /// </summary>
        public Func<Player, ItemDrop.ItemData, bool> Put { get; set; }

        /// <summary>What replaces unequipping the slot's item.</summary>
        public Func<Player, ItemDrop.ItemData, bool> Take { get; set; }

        /// <summary>
        /// Notified when a Linked slot's item changes, before the listeners of
        /// <see cref="CustomSlots.Changed"/>.
        /// </summary>
        public Action<SlotChange> Changed { get; set; }

        /// <summary>
        /// Defaults to true for every new slot.
        /// </summary>
        public bool EquipOnUse { get; set; } = true;

        /// <summary>
        /// Defaults to -1 for every new slot.
        /// </summary>
        public float EquipTime { get; set; } = -1f;

        public SlotDef(string id)
        {
            // An empty id would collide in Find and Remove, which match on Owner and Id together.
            if (string.IsNullOrEmpty(id)) { throw new ArgumentException("id is required", nameof(id)); }
            Id = id;
        }

        /// <summary>Whether the item fits the slot: it must be there and pass <see cref="Accepts"/>.</summary>
        public bool Allows(ItemDrop.ItemData item)
        {
            // Null never fits, whatever Accepts says, so Accepts is never called with null.
            return item != null && (Accepts == null || Accepts(item));
        }
    }

    /// <summary>The screen a <see cref="SlotMode.Stored"/> slot is on, chosen by the mod that added it.</summary>
    public enum SlotPlace
    {
        /// <summary>The game's normal Inventory screen, where a slot with no preference goes.</summary>
        Inventory,

        Full,

        Quest,

        Self,
    }

    /// <summary>Whether the slot is a real slot holding an item of its own, or a view onto a vanilla equipment slot.</summary>
    public enum SlotMode
    {
        /// <summary>A slot of its own, kept by the slot provider.</summary>
        Stored,
        /// <summary>
        /// Reads the item through Source instead of holding it; CustomSlots.Add rejects one without
        /// a Source.
        /// </summary>
        Linked
    }

    /// <summary>Change of a linked slot, old and new, so a handler does not have to remember.</summary>
    public sealed class SlotChange
    {
        public SlotDef Slot { get; }
        public ItemDrop.ItemData Old { get; }
        public ItemDrop.ItemData New { get; }

        public SlotChange(SlotDef slot, ItemDrop.ItemData old, ItemDrop.ItemData next)
        {
            Slot = slot;
            Old = old;
            New = next;
        }
    }

    /// <summary>
    /// Holds the items of Stored slots. Every call is guarded, because a provider is the
    /// one thing in this API that is never ours.
    /// </summary>
    public abstract class SlotProvider
    {
        /// <summary>
        /// Called from CustomSlots inside try blocks; a throw is logged and treated as no item or
        /// failure.
        /// </summary>
        public abstract void Added(SlotDef slot);
        public abstract ItemDrop.ItemData Get(SlotDef slot);
        public abstract bool Set(SlotDef slot, ItemDrop.ItemData item);
        public virtual void Removed(SlotDef slot) { }
    }
}
