/*
 * Mirrors AzuEPI's custom inventory slots, except quick slots, into CustomSlots under one owner
 * key, reading AzuEPI's API only by reflection. Bind has to succeed before Sync does anything, and
 * Clear removes every mirrored slot and unbinds. On each Sync, the slot list is walked by index. A
 * new key gets an Entry, a known key gets its getter and filter refreshed, and any key missing
 * from that pass is removed. Each SlotDef's delegates read through its Entry, so refreshed
 * delegates take effect without adding the slot again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace TalmeVik.API;

/// <summary>
/// Binds to AzuEPI's slot registry by reflection and mirrors its custom slots, except quick slots,
/// as linked slots of their own. Slots that leave the registry are removed again.
/// </summary>
internal static class AzuBridge
{
    public const string Guid = "Azumatt.AzuExtendedPlayerInventory";

    private static Type _bound;
    private static MethodInfo _slots, _desc;
    /// <summary>
    /// Set once and never reset, so the shape warning is logged at most once per process.
    /// </summary>
    private static bool _warned;

    /// <summary>The human-readable name for an add-on assembly.</summary>
    public static Func<Assembly, string> NameOf;

    /// <summary>
    /// Keyed by the slot's original name when AzuEPI gives one, else by its display name.
    /// </summary>
    private static readonly Dictionary<string, Entry> Known = new Dictionary<string, Entry>(8);
    private static readonly List<string> Gone = new List<string>(4);
    /// <summary>
    /// The keys found during the current Sync, used afterwards to find slots that have left the
    /// registry.
    /// </summary>
    private static readonly HashSet<string> Seen = new HashSet<string>();

    public static int Count => Known.Count;
    public static bool Bound => _bound != null;

    /// <summary>Caches the API's members. Call with null to unbind.</summary>
    public static bool Bind(Type api)
    {
        if (api == null)
        {
            if (_bound != null) Clear();
            return false;
        }
        // Binding the same type again keeps the existing mappings, while a different type first
        // drops the slots mirrored from the old one.
        if (ReferenceEquals(api, _bound)) return true;
        Clear();

        MethodInfo slots = api.GetMethod("GetSlots", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
        MethodInfo desc = api.GetMethod("TryGetSlotDescriptor", BindingFlags.Public | BindingFlags.Static);
        // Sync calls the descriptor method as (index, out descriptor) and reads the result back
        // from the argument array, so exactly two parameters are required.
        if (slots == null || desc == null || desc.GetParameters().Length != 2)
        {
            if (!_warned)
            {
                _warned = true;
                Plugin.Warn("AzuEPI is installed, but its slot API has another shape than this bridge knows; its slots are not shown.");
            }
            return false;
        }
        _slots = slots;
        _desc = desc;
        _bound = api;
        return true;
    }

    /// <summary>
    /// The mod whose assembly declares the delegate's method; null when that is the API's own assembly.
    /// </summary>
    private static string OriginOf(Delegate fn, Type api)
    {
        Assembly a = fn?.Method.DeclaringType?.Assembly;
        // A null delegate, or one declared in the API's own assembly, gives no origin, so AzuEPI
        // itself is never credited.
        if (a == null || (api != null && a == api.Assembly)) return null;
        return NameOf != null ? NameOf(a) : a.GetName().Name;
    }

    /// <summary>Forgets every mapping and the API's members.</summary>
    public static void Clear()
    {
        CustomSlots.RemoveAll(Guid);
        Known.Clear();
        _bound = null;
        _desc = null;
        _slots = null;
    }

    /// <summary>Pulls AzuEPI's slot list and brings the mirrored slots up to date.</summary>
    public static void Sync()
    {
        if (_bound == null) return;

        object list;
        try { list = _slots.Invoke(null, null); }
        catch (Exception e) { Plugin.Fail("AzuEPI GetSlots", e); return; }
        if (list == null) return;

        Type t = list.GetType();
        string[] names = (string[])t.GetProperty("SlotNames")?.GetValue(list, null);
        string[] orig = (string[])t.GetProperty("OriginalSlotNames")?.GetValue(list, null);
        Array gets = (Array)t.GetProperty("GetItemFuncs")?.GetValue(list, null);
        Array valid = (Array)t.GetProperty("IsValidFuncs")?.GetValue(list, null);
        // If either name array is missing, Sync stops before Seen is touched, so existing mirrored
        // slots stay as they are.
        if (names == null || orig == null) return;

        Seen.Clear();
        for (int i = 0; i < names.Length; i++)
        {
            object[] args = { i, null };
            // Reflection writes the out parameter back into args[1].
            if (!(bool)_desc.Invoke(null, args) || args[1] == null) continue;
            object d = args[1];
            Type dt = d.GetType();
            if (!(bool)dt.GetProperty("IsCustom").GetValue(d, null) || (bool)dt.GetProperty("IsQuickSlot").GetValue(d, null)) continue;

            // With an original name of "" and a display name of "Ring", the key is "Ring".
            string key = string.IsNullOrEmpty(orig[i]) ? names[i] : orig[i];
            if (string.IsNullOrEmpty(key)) continue;
            Seen.Add(key);

            // An index past the end of the array, or a missing array, leaves the slot without a
            // getter or filter.
            var get = gets != null && i < gets.Length ? gets.GetValue(i) as Func<Player, ItemDrop.ItemData> : null;
            var ok = valid != null && i < valid.Length ? valid.GetValue(i) as Func<ItemDrop.ItemData, bool> : null;
            if (!Known.TryGetValue(key, out Entry e))
            {
                e = new Entry();
                // The closures capture the Entry, so they see later updates to Get and Valid, and
                // a null filter accepts any item. Order follows list position, so index 2 gives
                // 1002.
                e.Def = new SlotDef(key)
                {
                    Title = names[i],
                    Origin = SlotOrigins.Get(key) ?? SlotOrigins.Get(names[i]) ?? OriginOf(get, _bound),
                    Mode = SlotMode.Linked, Order = 1000 + i,
                    Source = p => e.Get?.Invoke(p), Accepts = it => e.Valid == null || e.Valid(it),
                };
                e.Get = get;
                e.Valid = ok;
                Known[key] = e;
                CustomSlots.Add(Guid, e.Def);
            }
            else
            {
                // A known slot gets its sources refreshed.
                e.Get = get;
                e.Valid = ok;
                // An origin not found when the slot was created is looked up again on each Sync
                // until one is found.
                if (string.IsNullOrEmpty(e.Def.Origin)) e.Def.Origin = SlotOrigins.Get(key) ?? SlotOrigins.Get(names[i]) ?? OriginOf(get, _bound);
                if (e.Def.Title != names[i]) e.Def.Title = names[i];
            }
        }

        Gone.Clear();
        // Keys are collected into Gone first, because Known cannot be changed while its keys are
        // being enumerated.
        foreach (var k in Known.Keys) if (!Seen.Contains(k)) Gone.Add(k);
        for (int i = 0; i < Gone.Count; i++) { Known.Remove(Gone[i]); CustomSlots.Remove(Guid, Gone[i]); }
    }

    private sealed class Entry
    {
        public SlotDef Def;
        public Func<Player, ItemDrop.ItemData> Get;
        public Func<ItemDrop.ItemData, bool> Valid;
    }
}
