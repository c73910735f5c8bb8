using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace TalmeVik.API;

/// <summary>
/// A call to an AzuEPI API stub, queued to be replayed later.
/// </summary>
internal sealed class StubCall
{
    /// <summary>
    /// The assembly name of the mod whose stub made the call, not the caller's own name.
    /// </summary>
    public string Owner;
    public string Method;
    /// <summary>
    /// The stub's arguments as passed; the first one, when a string, is the slot name.
    /// </summary>
    public object[] Args;
    /// <summary>The parameter types as the hosting mod compiled them, so the call can be replayed there.</summary>
    public Type[] Types;
}

/// <summary>
/// Hooks the AzuEPI API stubs that other mods embed. <c>IsLoaded</c> is answered from the plugins
/// that are installed, and <c>AddSlot</c> / <c>RemoveSlot</c> are queued for <see cref="StubHost"/>.
/// The real AzuEPI API is only watched, to record which assembly added each slot.
/// </summary>
internal static class StubBridge
{
    public const string RealPlugin = "AzuEPI.AzuExtendedPlayerInventoryPlugin";

    /// <summary>Mods whose copy of the API is left alone unless the config names others.</summary>
    public const string DefaultIgnore =
        "Jewelcrafting,BowsBeforeHoes,BetterArchery,AdventureBackpacks,EpicLoot";

    /// <summary>An older default ignore list.</summary>
    public const string OldIgnore =
        "Jewelcrafting,BowsBeforeHoes,BetterArchery,AdventureBackpacks,EpicLoot,Backpacks,RustyBags,Hunter_Legacy,Magic_Supremacy,MagicPlugin,Wizardry";

    /// <summary>Another older default ignore list.</summary>
    public const string OldIgnore2 = "Jewelcrafting,BowsBeforeHoes,BetterArchery,AdventureBackpacks,EpicLoot,Magic_Supremacy";

    /// <summary>The assembly name of the older stand-alone patcher.</summary>
    public const string OldPatcher = "TalmeVik-API-Early";

    private static ManualLogSource _log;
    private static Harmony _harmony;
    /// <summary>
    /// Filled by hook threads and drained by the host; every access takes the lock on this list.
    /// </summary>
    private static readonly List<StubCall> Calls = new List<StubCall>(8);
    /// <summary>
    /// Every hooked method, stub or real; it keeps a method from being patched twice when an
    /// assembly is scanned again.
    /// </summary>
    private static readonly HashSet<MethodBase> Done = new HashSet<MethodBase>();
    /// <summary>Slot to the assembly that added it.</summary>
    private static readonly Dictionary<string, Assembly> Origins = new Dictionary<string, Assembly>(8, StringComparer.OrdinalIgnoreCase);
    private static readonly string[] Names = { "IsLoaded", "AddSlot", "RemoveSlot" };
    private static string[] _ignore;
    /// <summary>The answer <c>IsLoaded</c> gives, decided once: whether AzuEPI is there and whether a UI is.</summary>
    private static int _files = -1;

    /// <summary>Whether <see cref="Start"/> has run.</summary>
    public static bool Started { get; private set; }

    /// <summary>How many AzuEPI API methods have a hook, asked of the old patcher when that one runs.</summary>
    public static int Patched => _old != null ? Old<int>("get_Patched") : Done.Count;

    private static Type _old;
    private static Action _wake;
    private static bool _off;

    /// <summary>
    /// Hooks the API stubs in every loaded assembly and in every assembly loaded later.
    /// </summary>
    public static void Start()
    {
        if (Started) return;
        Started = true;
        _log = Logger.CreateLogSource("TalmeVik API Early");
        // An older patcher copy, when installed, handles the stubs instead.
        Assembly old = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => a.GetName().Name == OldPatcher);
        if (old != null)
        {
            _old = old.GetType("TalmeVik.API.Early.StubBridge", false);
            _log.LogWarning("an old copy of the TalmeVik API patcher is installed (" +
                (old.Location ?? OldPatcher) + "): it handles the AzuEPI API stubs this time. " +
                "Delete BepInEx/patchers/TalmeVik-API, TalmeVik API does not need it any more.");
            // When the old copy lacks its bridge type, this copy carries on as if it were not
            // there.
            if (_old != null) return;
        }

        // The ignore list has to be read before any Scan, since Scan looks names up in it.
        ReadConfig();
        if (_off)
        {
            _log.LogInfo("embedded AzuEPI API stubs are left alone (Bridge / AzuEPIStubs = false)");
            return;
        }
        _harmony = new Harmony("talmeVik.valheim.api.early");

        // Assemblies loaded later are scanned as they come.
        AppDomain.CurrentDomain.AssemblyLoad += (_, e) => Scan(e.LoadedAssembly);
        foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) Scan(a);
    }

    private static void ReadConfig()
    {
        string ignore = DefaultIgnore;
        try
        {
            string path = Path.Combine(Paths.ConfigPath, "talmeVik.valheim.api.cfg");
            if (File.Exists(path))
            {
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    // A key is matched by its start, so the AzuEPIStubIgnore test must come first,
                    // or a line for it would also match AzuEPIStubs.
                    if (line.StartsWith("AzuEPIStubIgnore", StringComparison.OrdinalIgnoreCase) &&
                        line.IndexOf('=') > 0) ignore = line.Substring(line.IndexOf('=') + 1).Trim();
                    else if (line.StartsWith("AzuEPIStubs", StringComparison.OrdinalIgnoreCase) &&
                        line.IndexOf('=') > 0) _off = line.Substring(line.IndexOf('=') + 1).Trim()
                        .Equals("false", StringComparison.OrdinalIgnoreCase);
                }
            }
        }
        catch (Exception e) { _log.LogWarning("config: " + e.Message); }

        // An old config's shipped ignore list is replaced by the current default.
        if (ignore == OldIgnore || ignore == OldIgnore2) ignore = DefaultIgnore;

        // Names are compared in lower case with blanks dropped, so " Jewelcrafting , ,EpicLoot"
        // yields two entries.
        _ignore = ignore.Split(',').Select(n => n.Trim().ToLowerInvariant()).Where(n => n.Length > 0).ToArray();
    }

    /// <summary>Runs <paramref name="wake"/> whenever a stub call is queued.</summary>
    public static void Listen(Action wake)
    {
        if (_old != null) { _old.GetField("Wake", BindingFlags.Public | BindingFlags.Static)?.SetValue(null, wake); return; }
        _wake = wake;
    }

    /// <summary>The calls seen since the last time, which are handed over in order and cleared.</summary>
    public static StubCall[] Take()
    {
        if (_old != null) return TakeOld();
        lock (Calls)
        {
            StubCall[] r = Calls.ToArray();
            Calls.Clear();
            return r;
        }
    }

    /// <summary>
    /// Type lookups can throw on an assembly that fails to load its types; that counts as not the
    /// real plugin.
    /// </summary>
    public static bool Real(Assembly a)
    {
        try { return a.GetType(RealPlugin, false) != null; }
        catch { return false; }
    }

    public static void Scan(Assembly a)
    {
        try
        {
            if (a == null || a.IsDynamic) return;
            // The real AzuEPI is checked before the ignore list, so it is watched and never
            // replaced with a stub.
            if (Real(a)) { WatchReal(a); return; }
            string name = a.GetName().Name;
            if (Array.IndexOf(_ignore, name.ToLowerInvariant()) >= 0)
            {
                // Ignored mods keep their own stub; say so when they have one.
                if (a.GetType("AzuEPI.API", false) != null)
                    _log.LogInfo("the AzuEPI API stub in " + name + " is left alone (Bridge / AzuEPIStubIgnore)");
                return;
            }
            Patch(a.GetType("AzuEPI.API", false), a);
            Patch(a.GetType("AzuExtendedPlayerInventory.API", false), a);
        }
        catch (Exception e) { _log?.LogWarning("scan " + a?.GetName().Name + ": " + e.GetType().Name + " " + e.Message); }
    }

    private static StubCall[] TakeOld()
    {
        // The old patcher's call type is read field by field through reflection, since its type
        // differs from StubCall.
        Array raw = Old<Array>("Take");
        if (raw == null) return new StubCall[0];
        StubCall[] r = new StubCall[raw.Length];
        for (int i = 0; i < r.Length; i++)
        {
            object o = raw.GetValue(i);
            Type t = o.GetType();
            r[i] = new StubCall
            {
                Owner = (string)t.GetField("Owner").GetValue(o),
                Method = (string)t.GetField("Method").GetValue(o),
                Args = (object[])t.GetField("Args").GetValue(o),
                Types = (Type[])t.GetField("Types").GetValue(o),
            };
        }
        return r;
    }

    private static T Old<T>(string method, params object[] args)
    {
        // A missing method gives null, which casts to default for a reference type; for an int it
        // throws and lands in the catch, giving 0.
        try { return (T)_old.GetMethod(method, BindingFlags.Public | BindingFlags.Static)?.Invoke(null, args); }
        catch (Exception e) { _log.LogWarning("old patcher " + method + ": " + e.GetType().Name + " " + e.Message); return default; }
    }

    /// <summary>Which assembly added <paramref name="slot"/>, as seen by the hooks on the real API.</summary>
    public static Assembly OriginOf(string slot)
    {
        if (_old != null) return Old<Assembly>("OriginOf", slot);
        // A null or empty slot yields null rather than reaching the lookup, which would throw on
        // null.
        lock (Origins) return !string.IsNullOrEmpty(slot) && Origins.TryGetValue(slot, out Assembly a) ? a : null;
    }

    internal static void Note(string slot, Assembly caller, bool remove)
    {
        if (string.IsNullOrEmpty(slot)) return;
        lock (Origins)
        {
            // A remove forgets the slot whoever calls it; an add with no known caller keeps what
            // was recorded before.
            if (remove) Origins.Remove(slot);
            else if (caller != null) Origins[slot] = caller;
        }
    }

    /// <summary>
    /// Watches the real API's <c>AddSlot</c> and <c>RemoveSlot</c> to record who called them.
    /// </summary>
    private static void WatchReal(Assembly a)
    {
        WatchType(a.GetType("AzuEPI.API", false));
        WatchType(a.GetType("AzuExtendedPlayerInventory.API", false));
    }

    private static void WatchType(Type t)
    {
        if (t == null) return;
        foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
        {
            if (m.Name != "AddSlot" && m.Name != "RemoveSlot") continue;
            // Each method is hooked once.
            if (!Done.Add(m)) continue;
            try { _harmony.Patch(m, prefix: new HarmonyMethod(typeof(Hooks).GetMethod("Real", BindingFlags.NonPublic | BindingFlags.Static))); }
            catch (Exception e) { _log.LogWarning("watch " + m.Name + ": " + e.GetType().Name + " " + e.Message); }
        }
    }

    private static void Patch(Type t, Assembly a)
    {
        if (t == null) return;
        foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
        {
            // Only the three names that return bool are hooked; other overloads keep their own
            // body.
            if (Array.IndexOf(Names, m.Name) < 0 || m.ReturnType != typeof(bool)) continue;
            // Each method is hooked once.
            if (!Done.Add(m)) continue;
            try
            {
                // IsLoaded gets its own answer, and AddSlot and RemoveSlot share the queueing
                // prefix.
                MethodInfo pre = typeof(Hooks).GetMethod(m.Name == "IsLoaded" ? "IsLoaded" : "Call",
                    BindingFlags.NonPublic | BindingFlags.Static);
                _harmony.Patch(m, prefix: new HarmonyMethod(pre));
                _log.LogInfo("stub " + t.FullName + "." + m.Name + "(" +
                    string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name).ToArray()) +
                    ") in " + a.GetName().Name + " is routed to TalmeVik API");
            }
            catch (Exception e) { _log.LogWarning("patch " + m.Name + ": " + e.GetType().Name + " " + e.Message); }
        }
    }

    /// <summary>
    /// The answer to <c>IsLoaded</c>: whether the AzuEPI or the UI plugin file is among the plugins.
    /// Scanned once and kept.
    /// </summary>
    public static bool Answer()
    {
        if (_files < 0)
        {
            // Set before the scan, so a failed scan is not tried again and answers false.
            _files = 0;
            try
            {
                foreach (string f in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
                {
                    string file = Path.GetFileName(f);
                    if (string.Equals(file, "AzuExtendedPlayerInventory.dll", StringComparison.OrdinalIgnoreCase)) _files |= 1;
                    else if (string.Equals(file, "TalmeVik-UI.dll", StringComparison.OrdinalIgnoreCase)) _files |= 2;
                }
            }
            catch (Exception e) { _log?.LogWarning("plugin scan: " + e.Message); }
        }
        return _files != 0;
    }

    internal static void Enqueue(MethodBase m, object[] args)
    {
        lock (Calls)
        {
            Calls.Add(new StubCall
            {
                Owner = m.DeclaringType.Assembly.GetName().Name,
                Method = m.Name,
                Args = args,
                Types = m.GetParameters().Select(p => p.ParameterType).ToArray(),
            });
        }
        // Lets the host drain the queue.
        _wake?.Invoke();
    }
}

/// <summary>
/// Harmony prefixes for the AzuEPI API methods hooked by <see cref="StubBridge"/>.
/// </summary>
internal static class Hooks
{
    /// <summary>For the real AzuEPI API, which still runs and is merely watched here.</summary>
    private static void Real(MethodBase __originalMethod, object[] __args)
    {
        // A prefix must never throw here, or the real API call would fail with it.
        try
        {
            string slot = __args != null && __args.Length > 0 ? __args[0] as string : null;
            if (string.IsNullOrEmpty(slot)) return;
            StubBridge.Note(slot, Caller(__originalMethod.DeclaringType.Assembly),
                __originalMethod.Name == "RemoveSlot");
        }
        catch { }
    }

    /// <summary>The assembly whose call this is, outside the real API and the framework around it.</summary>
    private static Assembly Caller(Assembly real)
    {
        // Skipping one frame leaves out Caller itself; the loop also skips Hooks, Harmony's
        // dynamic wrappers and the real API.
        System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(1, false);
        for (int i = 0; i < st.FrameCount; i++)
        {
            Type t = st.GetFrame(i).GetMethod()?.DeclaringType;
            Assembly a = t?.Assembly;
            if (a == null || a.IsDynamic || a == real || t == typeof(Hooks)) continue;
            string n = a.GetName().Name;
            if (n == "mscorlib" || n == "netstandard" || n == "BepInEx" || n.StartsWith("System", StringComparison.Ordinal) ||
                n.StartsWith("0Harmony", StringComparison.Ordinal) || n.StartsWith("MonoMod", StringComparison.Ordinal) ||
                n.StartsWith("Unity", StringComparison.Ordinal) || n.StartsWith("DMD", StringComparison.Ordinal)) continue;
            // This mod and the game's own assemblies are no origin.
            return (n == "TalmeVik-API" || n.StartsWith("assembly_", StringComparison.Ordinal)) ? null : a;
        }
        return null;
    }

    private static bool IsLoaded(ref bool __result)
    {
        __result = StubBridge.Answer();
        // Returning false also skips the stub body, so __result stands as the answer.
        return false; // The stub's own check is skipped.
    }

    private static bool Call(MethodBase __originalMethod, object[] __args, ref bool __result)
    {
        // Queued and replayed once the game runs.
        StubBridge.Enqueue(__originalMethod, __args);
        // Reports success to the calling mod at once, before the call has been replayed.
        __result = true;
        return false;
    }
}

/// <summary>
/// Drains the calls <see cref="StubBridge"/> queued: each one is replayed against a loaded AzuEPI
/// when there is one, and otherwise the slot is emulated, unless AzuEPI manages the slots.
/// </summary>
internal static class StubHost
{
    public const string Owner = "AzuEPI.emulated";

    private static bool _on;

    public static void Start()
    {
        // Does nothing when the bridge never started, as when it was turned off.
        if (_on || !StubBridge.Started) return;
        _on = true;
        Hook();
    }

    private static void Hook()
    {
        // Listen comes before the first Drain, so calls queued in between still wake a drain.
        StubBridge.Listen(Drain);
        Plugin.Log.LogInfo("AzuEPI API stubs embedded in other mods: " + StubBridge.Patched + " methods routed here");
        Drain();
    }

    private static void Drain()
    {
        foreach (StubCall call in StubBridge.Take())
        {
            try { Handle(call); }
            catch (Exception e) { Plugin.Fail("AzuEPI stub " + call.Owner + "." + call.Method, e); }
        }
    }

    private static void Handle(StubCall call)
    {
        Plugin.Trace("AzuEPI stub " + call.Owner + "." + call.Method + " " + (call.Args.Length > 0 ? call.Args[0] : ""));
        // Recorded before the real API answers.
        if (call.Args.Length > 0 && call.Args[0] is string s)
        {
            if (call.Method == "AddSlot") SlotOrigins.Record(s, PluginName(call.Owner));
            else if (call.Method == "RemoveSlot") SlotOrigins.Forget(s);
        }
        if (Chainloader.PluginInfos.TryGetValue(AzuBridge.Guid, out PluginInfo info) && info.Instance)
        {
            // Overloads are told apart by the parameter types the stub was compiled with, so the
            // real method must match them exactly.
            MethodInfo real = info.Instance.GetType().Assembly.GetType("AzuEPI.API")?.GetMethod(call.Method, call.Types);
            if (real != null)
            {
                real.Invoke(null, call.Args);
                return;
            }
        }
        // When AzuEPI manages the slots but no matching method was found, the call is dropped.
        if (!CustomSlots.AzuManaged) Emulate(call);
    }

    /// <summary>The plugin behind a stub's owner, read from its metadata so it and the console name the same thing.</summary>
    private static string PluginName(string asm)
    {
        foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            if (info.Instance && info.Instance.GetType().Assembly.GetName().Name == asm) return info.Metadata.Name;
        return asm;
    }

    private static readonly Dictionary<string, Emu> Emus = new Dictionary<string, Emu>(8);

    /// <summary>An emulated slot and its sources.</summary>
    private sealed class Emu
    {
        public SlotDef Def;
        public readonly List<Func<Player, ItemDrop.ItemData>> Gets = new List<Func<Player, ItemDrop.ItemData>>(2);
        public readonly List<Func<ItemDrop.ItemData, bool>> Valids = new List<Func<ItemDrop.ItemData, bool>>(2);
    }

    private static void Emulate(StubCall call)
    {
        string name = call.Args.Length > 0 ? call.Args[0] as string : null;
        if (string.IsNullOrWhiteSpace(name)) return;
        if (call.Method == "RemoveSlot")
        {
            Emus.Remove(name);
            CustomSlots.Remove(Owner, name);
            return;
        }

        // The AddSlot shapes the stubs use: a getter with a filter, a prefab name, a prefab list,
        // or a filter alone.
        Func<Player, ItemDrop.ItemData> get = null;
        Func<ItemDrop.ItemData, bool> valid = null;
        // Four arguments with a getter in second place: the third is taken as the filter, and a
        // getter alone is still accepted.
        if (call.Args.Length == 4 && call.Args[1] is Func<Player, ItemDrop.ItemData> three)
        {
            get = three;
            valid = call.Args[2] as Func<ItemDrop.ItemData, bool>;
        }
        else if (call.Args.Length == 3 && call.Args[1] is string prefab)
        {
            // Matches on the item's drop prefab name, exactly and with case.
            valid = it => it != null && it.m_dropPrefab && it.m_dropPrefab.name == prefab;
        }
        else if (call.Args.Length == 3 && call.Args[1] is IEnumerable<string> list)
        {
            HashSet<string> names = new HashSet<string>(list.Where(n => !string.IsNullOrWhiteSpace(n)));
            valid = it => it != null && it.m_dropPrefab && names.Contains(it.m_dropPrefab.name);
        }
        else if (call.Args.Length == 4 && call.Args[1] is Func<ItemDrop.ItemData, bool> f)
        {
            valid = f;
        }
        // An unknown shape adds nothing.
        if (get == null && valid == null) return;

        if (!Emus.TryGetValue(name, out Emu e))
        {
            // The lambdas capture e, which is assigned before any of them can run.
            e = new Emu
            {
                Def = new SlotDef(name) { Title = name, Origin = PluginName(call.Owner), Mode = SlotMode.Linked, Order = 2000 + Emus.Count, Source = p => Find(e, p), Accepts = it => e.Valids.Any(v => v(it)) },
            };
            Emus[name] = e;
        }
        // A second AddSlot for the same name adds sources; Find tries them in the order added.
        if (get != null) e.Gets.Add(get);
        if (valid != null)
        {
            e.Valids.Add(valid);
            // Without a getter, the first equipped item the filter accepts.
            if (get == null) e.Gets.Add(p => p?.GetInventory()?.GetEquippedItems()?.FirstOrDefault(valid));
        }
        // Called on every AddSlot, including one for a name that already exists.
        CustomSlots.Add(Owner, e.Def);
    }

    private static ItemDrop.ItemData Find(Emu e, Player p)
    {
        for (int i = 0; i < e.Gets.Count; i++)
        {
            ItemDrop.ItemData it = e.Gets[i](p);
            if (it != null) return it;
        }
        return null;
    }
}
