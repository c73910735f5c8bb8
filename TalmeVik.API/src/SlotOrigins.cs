using System;
using System.Collections.Generic;
using System.Reflection;

namespace TalmeVik.API;

/// <summary>Slot name to the mod that added it.</summary>
internal static class SlotOrigins
{
    /// <summary>Asked for a slot no mod was recorded for.</summary>
    public static Func<string, string> Fallback;

    private static readonly Dictionary<string, string> Names = new Dictionary<string, string>(8, StringComparer.OrdinalIgnoreCase);

    public static int Count => Names.Count;

    public static void Record(string slot, string mod)
    {
        // An empty slot or mod records nothing, and a later record for a slot replaces the earlier
        // one.
        if (string.IsNullOrEmpty(slot) || string.IsNullOrEmpty(mod)) return;
        Names[slot] = mod;
    }

    public static void Forget(string slot)
    {
        if (!string.IsNullOrEmpty(slot)) Names.Remove(slot);
    }

    public static string Get(string slot)
    {
        if (string.IsNullOrEmpty(slot)) return null;
        // A recorded name wins; Fallback is asked only on a miss and may itself be null.
        return Names.TryGetValue(slot, out string mod) ? mod : Fallback?.Invoke(slot);
    }

    public static void Clear() => Names.Clear();

    /// <summary>The first assembly in <paramref name="frames"/> that is not skipped; null when that is <paramref name="own"/>.</summary>
    public static Assembly Pick(IList<Assembly> frames, Assembly own, Func<Assembly, bool> skip)
    {
        for (int i = 0; i < frames.Count; i++)
        {
            Assembly a = frames[i];
            if (a == null || (skip != null && skip(a))) continue;
            // The first assembly not skipped decides; if it is own, the answer is null and later
            // frames are not looked at.
            return a == own ? null : a;
        }
        return null;
    }
}
