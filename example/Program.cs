// Does the mod loader's and the engine's part, and no more: loads the stand-in plug-ins named on
// the command line, creates this plug-in after them, runs Awake, Start and a few frames, and prints
// the log.
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

BepInEx.Logging.Logger.LogWritten += (source, level, message) => Console.WriteLine($"[{level,-7}:{source}] {message}");
Assembly[] mods = args.Select(path => Assembly.LoadFrom(System.IO.Path.GetFullPath(path))).ToArray();
Chainloader.Load([.. mods, typeof(CrossModCompat.CrossModCompatPlugin).Assembly]);
MonoBehaviour.RunStart();
for (int frame = 0; frame < 3; frame++) MonoBehaviour.RunFrame();
Console.WriteLine("Outcomes: " + CrossModCompat.CompatEvents.PatchOutcomes());
