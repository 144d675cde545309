extern alias lib;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using CrossModCompat;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CrossModCompat.Tests;

/// <summary>
/// Runs the real start behind the build guard: the stand-in plug-ins are loaded as the loader would,
/// the build the code expects for each stand-in assembly file is recorded in Guard's hash cache, and
/// then this plug-in is created, awoken and started. Each start begins from a clean loader and
/// patch state.
/// </summary>
internal static class Harness
{
    internal static readonly List<(LogLevel Level, string Message)> Log = new();

    static Harness() => BepInEx.Logging.Logger.LogWritten += (_, level, message) => Log.Add((level, message.ToString()));

    /// <summary>Starts with the named stand-in mods, each recorded as the given build (null: not recorded).</summary>
    internal static void Start(params (string Mod, string Build)[] mods) => Start(ExpectedBuilds.ValheimClient, mods);

    internal static void Start(string gameBuild, params (string Mod, string Build)[] mods)
    {
        Reset();
        Record(typeof(ZNet).Assembly, gameBuild);
        Record(typeof(Localization).Assembly, ExpectedBuilds.GuiUtilsClient);
        Record(typeof(TMPro.TMP_Text).Assembly, ExpectedBuilds.UnityTextMeshPro);
        List<Assembly> loaded = new();
        foreach ((string mod, string build) in mods)
        {
            Assembly assembly = Assembly.Load(mod);
            if (build != null) Record(assembly, build);
            loaded.Add(assembly);
        }
        Chainloader.Load([.. loaded, typeof(CrossModCompatPlugin).Assembly]);
        MonoBehaviour.RunStart();
    }

    /// <summary>Records a build for an assembly that is not a plug-in, such as a mod's second assembly.</summary>
    internal static void Record(Assembly assembly, string build)
    {
        FileInfo file = new(assembly.Location);
        Hashes[assembly.Location] = (file.Length, file.LastWriteTimeUtc, build);
    }

    internal static IEnumerable<string> Lines(LogLevel level) => Log.Where(l => l.Level == level).Select(l => l.Message);

    internal static string Outcomes => CompatEvents.PatchOutcomes();

    private static Dictionary<string, (long Length, DateTime Time, string Hash)> Hashes =>
        (Dictionary<string, (long, DateTime, string)>)typeof(Guard).GetField("hashes", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    /// <summary>Rolls back every group, removes every patch and plug-in, and forgets recorded builds.</summary>
    internal static void Reset()
    {
        foreach (Type type in typeof(PatchGroup).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters))
            foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
                if (typeof(PatchGroup).IsAssignableFrom(field.FieldType))
                    try { (field.GetValue(null) as PatchGroup)?.Reset(); }
                    catch (TypeInitializationException) { }
        new lib::HarmonyLib.Harmony("CrossModCompat.Tests").UnpatchAll();
        foreach (BepInEx.PluginInfo info in Chainloader.PluginInfos.Values)
            if (info.Instance != null) UnityEngine.Object.DestroyImmediate(info.Instance.gameObject);
        Chainloader.PluginInfos.Clear();
        Hashes.Clear();
        Log.Clear();
    }

}
