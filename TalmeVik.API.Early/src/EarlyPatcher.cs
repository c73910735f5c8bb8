/*
 * Hooks every assembly that is already loaded and every one loaded later, and patches static
 * methods on the AzuEPI API types with Harmony prefixes. If an assembly holds the real AzuEPI
 * plugin type, its AddSlot and RemoveSlot are only watched, to record which plugin registered each
 * slot. In any other assembly not on the ignore list, bool-returning IsLoaded, AddSlot and
 * RemoveSlot stubs are replaced. IsLoaded is answered from a one-time scan of the plugin folder.
 * Slot calls are queued as StubCall records, Wake is raised, and a consumer drains the queue with
 * Take.
 */
using HarmonyLib;
using Mono.Cecil;
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace TalmeVik.API.Early
{
  /*
   * Preloader that patches AzuEPI API stubs embedded in other plugins as their assemblies load,
   * routing their slot calls to TalmeVik API and answering their IsLoaded checks.
   */

  public static class EarlyPatcher
  {
    /// <summary>
    /// The preloader does no Cecil rewriting, so it names no target DLLs and Patch does nothing.
    /// All work starts from Initialize through runtime Harmony patches.
    /// </summary>
    public static IEnumerable<string> TargetDLLs => new string[0];
    public static void Patch(AssemblyDefinition assembly) { }

    public static void Initialize()
    {
      StubBridge.Start();
    }
  }

  /// <summary>
  /// One intercepted stub call. Owner is the simple name of the assembly that embeds the stub, and
  /// Types holds the declared parameter types so a consumer can tell overloads apart.
  /// </summary>
  public sealed class StubCall
  {
    public string Owner;
    public string Method;
    public object[] Args;
    public Type[] Types;
  }

  public static class StubBridge
  {
    public const string RealPlugin = "AzuEPI.AzuExtendedPlayerInventoryPlugin";
    public const string DefaultIgnore = "Jewelcrafting,BowsBeforeHoes,BetterArchery,AdventureBackpacks,EpicLoot";
    public const string OldIgnore = "Jewelcrafting,BowsBeforeHoes,BetterArchery,AdventureBackpacks,EpicLoot,Backpacks,RustyBags,Hunter_Legacy,Magic_Supremacy,MagicPlugin,Wizardry";
    public const string OldIgnore2 = "Jewelcrafting,BowsBeforeHoes,BetterArchery,AdventureBackpacks,EpicLoot,Magic_Supremacy";
    /// <summary>
    /// Calls is only touched under its own lock. Done makes sure a method is patched at most once
    /// when the same assembly is scanned twice.
    /// </summary>
    private static readonly List<StubCall> Calls = new List<StubCall>(8);
    private static readonly HashSet<System.Reflection.MethodBase> Done = new HashSet<System.Reflection.MethodBase>();
    /// <summary>
    /// Maps a slot name to the assembly that registered it. Keys are case-insensitive, so "Head"
    /// and "head" share one entry.
    /// </summary>
    private static readonly Dictionary<string, System.Reflection.Assembly> Origins = new Dictionary<string, System.Reflection.Assembly>(8, StringComparer.OrdinalIgnoreCase);
    private static readonly string[] Names = { "IsLoaded", "AddSlot", "RemoveSlot" };
    private static ManualLogSource _log;
    private static Harmony _harmony;
    private static string[] _ignore;
    // bit 1 AzuEPI, bit 2 client; 0 none, -1 not scanned
    private static int _files = -1;
    private static bool _off;
    /// <summary>
    /// Counts watched real methods as well as patched stubs, since both kinds are added to Done.
    /// </summary>
    public static int Patched => Done.Count;
    /// <summary>
    /// Raised after each queued call, once the Calls lock has been released.
    /// </summary>
    public static Action Wake;

    public static void Start()
    {
      // When stubs are turned off, _harmony stays null, so a later call reads the config again.
      if (_harmony != null) return;
      _log = BepInEx.Logging.Logger.CreateLogSource("TalmeVik API Early");
      ReadConfig();
      if (_off) { _log.LogInfo("embedded AzuEPI API stubs are left alone (Bridge / AzuEPIStubs = false)"); return; }
      _harmony = new Harmony("talmeVik.valheim.api.early");
      // The handler is attached before existing assemblies are enumerated, so nothing that loads
      // in between is missed. Any repeats are filtered by Done.
      AppDomain.CurrentDomain.AssemblyLoad += (s, e) => Scan(e.LoadedAssembly);
      foreach (var a in AppDomain.CurrentDomain.GetAssemblies()) Scan(a);
    }

    private static void ReadConfig()
    {
      // Keys are matched by a case-insensitive prefix, and the last matching line wins. Only the
      // value "false" turns stubs off. A missing file keeps the defaults.
      var ignore = DefaultIgnore;
      try
      {
        var p = System.IO.Path.Combine(Paths.ConfigPath, "talmeVik.valheim.api.cfg");
        if (System.IO.File.Exists(p))
          foreach (var raw in System.IO.File.ReadAllLines(p))
          {
            var line = raw.Trim();
            if (line.StartsWith("AzuEPIStubIgnore", StringComparison.OrdinalIgnoreCase) && line.IndexOf('=') > 0)
              ignore = line.Substring(line.IndexOf('=') + 1).Trim();
            else if (line.StartsWith("AzuEPIStubs", StringComparison.OrdinalIgnoreCase) && line.IndexOf('=') > 0)
              _off = line.Substring(line.IndexOf('=') + 1).Trim().Equals("false", StringComparison.OrdinalIgnoreCase);
          }
      }
      catch (Exception e) { _log.LogWarning("config: " + e.Message); }
      // Only an exact string match is reset to the default. A list that differs only in spacing or
      // order is kept as written.
      if (ignore == OldIgnore || ignore == OldIgnore2) ignore = DefaultIgnore;
      // For example, " EpicLoot, ,Foo" becomes ["epicloot", "foo"].
      _ignore = ignore.Split(',').Select(n => n.Trim().ToLowerInvariant()).Where(n => n.Length > 0).ToArray();
    }

    public static StubCall[] Take()
    {
      // Copying and clearing under one lock means a call queued after the copy stays for the next
      // Take.
      lock (Calls) { var arr = Calls.ToArray(); Calls.Clear(); return arr; }
    }

    public static bool Real(System.Reflection.Assembly a)
    {
      // GetType can throw on assemblies whose types fail to resolve. Those are treated as not the
      // real plugin.
      try { return a.GetType(RealPlugin, false) != null; } catch { return false; }
    }

    public static void Scan(System.Reflection.Assembly a)
    {
      try
      {
        if (a == null || a.IsDynamic) return;
        if (Real(a)) { WatchReal(a); return; }
        var name = a.GetName().Name;
        // Matching uses the lowercased assembly simple name, not the DLL file name.
        if (Array.IndexOf(_ignore, name.ToLowerInvariant()) >= 0)
        {
          if (a.GetType("AzuEPI.API", false) != null) _log.LogInfo("the AzuEPI API stub in " + name + " is left alone (Bridge / AzuEPIStubIgnore)");
          return;
        }
        // Each of the two stub type names that exists in the assembly is patched.
        Patch(a.GetType("AzuEPI.API", false), a);
        Patch(a.GetType("AzuExtendedPlayerInventory.API", false), a);
      }
      catch (Exception e) { _log?.LogWarning("scan " + (a?.GetName().Name) + ": " + e.GetType().Name + " " + e.Message); }
    }

    // registering plugin for a slot, null if unknown
    public static System.Reflection.Assembly OriginOf(string slot)
    {
      lock (Origins) return !string.IsNullOrEmpty(slot) && Origins.TryGetValue(slot, out var a) ? a : null;
    }

    internal static void Note(string slot, System.Reflection.Assembly caller, bool remove)
    {
      // A remove deletes the slot whatever the caller. An add with a null caller is ignored, so an
      // unknown caller never overwrites a recorded origin.
      if (string.IsNullOrEmpty(slot)) return;
      lock (Origins)
      {
        if (remove) Origins.Remove(slot);
        else if (caller != null) Origins[slot] = caller;
      }
    }

    private static void WatchReal(System.Reflection.Assembly a)
    {
      WatchType(a.GetType("AzuEPI.API", false));
      WatchType(a.GetType("AzuExtendedPlayerInventory.API", false));
    }

    private static void WatchType(Type t)
    {
      if (t == null) return;
      var flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly;
      foreach (var m in t.GetMethods(flags))
      {
        if (m.Name != "AddSlot" && m.Name != "RemoveSlot") continue;
        if (!Done.Add(m)) continue;
        // Hooks.Real returns void, so the real method still runs after the prefix records the
        // origin.
        try { _harmony.Patch(m, prefix: new HarmonyMethod(typeof(Hooks).GetMethod("Real", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static))); }
        catch (Exception e) { _log.LogWarning("watch " + m.Name + ": " + e.GetType().Name + " " + e.Message); }
      }
    }

    private static void Patch(Type t, System.Reflection.Assembly a)
    {
      if (t == null) return;
      var flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly;
      foreach (var m in t.GetMethods(flags))
      {
        if (Array.IndexOf(Names, m.Name) < 0) continue;
        // Only bool-returning overloads are replaced, because the prefixes set a bool result. Done
        // is filled before patching, so a failed patch is not retried.
        if (m.ReturnType != typeof(bool)) continue;
        if (!Done.Add(m)) continue;
        try
        {
          var dest = typeof(Hooks).GetMethod(m.Name == "IsLoaded" ? "IsLoaded" : "Call", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
          _harmony.Patch(m, prefix: new HarmonyMethod(dest));
          _log.LogInfo("stub " + t.FullName + "." + m.Name + "(" + string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name).ToArray()) + ") in " + a.GetName().Name + " is routed to TalmeVik API");
        }
        catch (Exception e) { _log.LogWarning("patch " + m.Name + ": " + e.GetType().Name + " " + e.Message); }
      }
    }

    public static bool Answer()
    {
      // The scan runs once. _files is set to 0 first, so a failure partway through keeps the bits
      // found so far and is never rescanned.
      if (_files < 0)
      {
        _files = 0;
        try
        {
          foreach (var f in System.IO.Directory.GetFiles(Paths.PluginPath, "*.dll", System.IO.SearchOption.AllDirectories))
          {
            var n = System.IO.Path.GetFileName(f);
            if (string.Equals(n, "AzuExtendedPlayerInventory.dll", StringComparison.OrdinalIgnoreCase)) _files |= 1;
            else if (string.Equals(n, "TalmeVik-UI.dll", StringComparison.OrdinalIgnoreCase)) _files |= 2;
          }
        }
        catch (Exception e) { _log?.LogWarning("plugin scan: " + e.Message); }
      }
      // True if either AzuExtendedPlayerInventory.dll or TalmeVik-UI.dll exists anywhere under the
      // plugin path (bit 1 or bit 2).
      return _files != 0;
    }

    /// <summary>
    /// Owner comes from the stub's declaring assembly, that is, the plugin that embeds the stub,
    /// not the frame that called it.
    /// </summary>
    internal static void Enqueue(System.Reflection.MethodBase m, object[] args)
    {
      lock (Calls)
      {
        Calls.Add(new StubCall
        {
          Owner = m.DeclaringType.Assembly.GetName().Name,
          Method = m.Name,
          Args = args,
          Types = Array.ConvertAll(m.GetParameters(), p => p.ParameterType)
        });
      }
      Wake?.Invoke();
    }
  }

  internal static class Hooks
  {
    /*
     * Records which plugin registers or removes each slot before the call reaches the real AzuEPI.
     */
    private static void Real(System.Reflection.MethodBase __originalMethod, object[] __args)
    {
      try
      {
        // The first argument is taken as the slot name. Calls without a string first argument are
        // not recorded.
        var slot = __args != null && __args.Length > 0 ? __args[0] as string : null;
        if (string.IsNullOrEmpty(slot)) return;
        StubBridge.Note(slot, Caller(__originalMethod.DeclaringType.Assembly), __originalMethod.Name == "RemoveSlot");
      }
      catch { }
    }

    private static System.Reflection.Assembly Caller(System.Reflection.Assembly real)
    {
      // Skips this method's own frame and walks outward to the first frame from an assembly that
      // is not runtime, loader, Harmony, Unity, the real plugin or this library.
      var st = new System.Diagnostics.StackTrace(1, false);
      for (var i = 0; i < st.FrameCount; i++)
      {
        var a = st.GetFrame(i).GetMethod()?.DeclaringType?.Assembly;
        if (a == null || a.IsDynamic || a == real || a == typeof(Hooks).Assembly) continue;
        var n = a.GetName().Name;
        if (n == "mscorlib" || n == "netstandard" || n == "BepInEx" || n.StartsWith("System", StringComparison.Ordinal) || n.StartsWith("0Harmony", StringComparison.Ordinal) || n.StartsWith("MonoMod", StringComparison.Ordinal) || n.StartsWith("Unity", StringComparison.Ordinal) || n.StartsWith("DMD", StringComparison.Ordinal)) continue;
        // If that first frame belongs to TalmeVik-API or an "assembly_" assembly, the search stops
        // with null instead of looking further out, so no origin is recorded.
        return n == "TalmeVik-API" || n.StartsWith("assembly_", StringComparison.Ordinal) ? null : a;
      }
      return null;
    }

    /// <summary>
    /// Returning false skips the stub body, so the caller sees Answer's result.
    /// </summary>
    private static bool IsLoaded(ref bool __result) { __result = StubBridge.Answer(); return false; }
    /// <summary>
    /// The caller always gets true at once. The slot is actually applied later, when the queued
    /// call is taken.
    /// </summary>
    private static bool Call(System.Reflection.MethodBase __originalMethod, object[] __args, ref bool __result) { StubBridge.Enqueue(__originalMethod, __args); __result = true; return false; }
  }
}
