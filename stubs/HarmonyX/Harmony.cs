// Stand-in for the part of HarmonyX that the served Lib.Harmony lacks: IL manipulators (the
// HarmonyPatchType value, Patches.ILManipulators and the six-argument Patch), run each time a
// method is built. It is compiled into the plug-in, where it wins over Lib.Harmony's own Harmony,
// Patches and HarmonyPatchType (warning CS0436), and hands all other work to Lib.Harmony (alias lib).
// Manipulators run inside one transpiler of its own, which Patches does not list.
extern alias lib;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using MonoMod.Cil;
using LibHarmony = lib::HarmonyLib.Harmony;
using Patch = lib::HarmonyLib.Patch;

namespace HarmonyLib
{
    internal enum HarmonyPatchType { All, Prefix, Postfix, Transpiler, Finalizer, ReversePatch, ILManipulator }

    internal class Patches
    {
        public Patches(lib::HarmonyLib.Patches info, IEnumerable<Patch> manipulators)
        {
            Prefixes = info?.Prefixes ?? Empty;
            Postfixes = info?.Postfixes ?? Empty;
            Transpilers = (info?.Transpilers ?? Empty).Where(p => p.owner != Harmony.HostId).ToList().AsReadOnly();
            Finalizers = info?.Finalizers ?? Empty;
            ILManipulators = manipulators.ToList().AsReadOnly();
        }

        private static readonly System.Collections.ObjectModel.ReadOnlyCollection<Patch> Empty = new(Array.Empty<Patch>());
        public System.Collections.ObjectModel.ReadOnlyCollection<Patch> Prefixes { get; }
        public System.Collections.ObjectModel.ReadOnlyCollection<Patch> Postfixes { get; }
        public System.Collections.ObjectModel.ReadOnlyCollection<Patch> Transpilers { get; }
        public System.Collections.ObjectModel.ReadOnlyCollection<Patch> Finalizers { get; }
        public System.Collections.ObjectModel.ReadOnlyCollection<Patch> ILManipulators { get; }
        public IEnumerable<string> Owners =>
            Prefixes.Concat(Postfixes).Concat(Transpilers).Concat(Finalizers).Concat(ILManipulators).Select(p => p.owner).Distinct();
    }

    /// <summary>
    /// Unlike HarmonyX's Harmony, this class has only Id, one Patch, two Unpatch overloads,
    /// CreateProcessor and GetPatchInfo, so there is no PatchAll or UnpatchAll on it. Every
    /// manipulator, whichever id added it, goes into one static table keyed by method, which all
    /// instances share.
    /// </summary>
    internal class Harmony
    {
        /// <summary>
        /// This is the owner id of the host transpiler. Lib.Harmony's own patch info for a
        /// manipulated method lists that transpiler under this id, a patch HarmonyX itself never
        /// has. HostPatched and Settle find the host by this id.
        /// </summary>
        internal const string HostId = "HarmonyX.ILManipulators";
        private static readonly Dictionary<MethodBase, List<Patch>> manipulators = new();
        private static readonly HarmonyMethod host = new(typeof(Harmony).GetMethod(nameof(Manipulate), BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.Last };
        private readonly LibHarmony harmony;

        public Harmony(string id) => harmony = new LibHarmony(id);

        public string Id => harmony.Id;

        public MethodInfo Patch(MethodBase original, HarmonyMethod prefix = null, HarmonyMethod postfix = null,
            HarmonyMethod transpiler = null, HarmonyMethod finalizer = null, HarmonyMethod ilmanipulator = null)
        {
            MethodInfo replacement = null;
            PrefixRuns.Ensure();
            if (ilmanipulator != null)
            {
                if (!manipulators.TryGetValue(original, out List<Patch> list)) manipulators[original] = list = new();
                list.Add(new Patch(ilmanipulator.method, list.Count, Id, ilmanipulator.priority, ilmanipulator.before ?? Array.Empty<string>(), ilmanipulator.after ?? Array.Empty<string>(), ilmanipulator.debug ?? false));
                // The first manipulator brings the host transpiler; later ones rebuild through it.
                replacement = HostPatched(original)
                    ? new LibHarmony(HostId).CreateProcessor(original).Patch()
                    : new LibHarmony(HostId).Patch(original, transpiler: host);
            }
            if (prefix != null || postfix != null || transpiler != null || finalizer != null)
                replacement = harmony.Patch(original, prefix, postfix, transpiler, finalizer);
            return replacement;
        }

        public void Unpatch(MethodBase original, HarmonyPatchType type, string harmonyID = "*")
        {
            if (type is HarmonyPatchType.All or HarmonyPatchType.ILManipulator && manipulators.TryGetValue(original, out List<Patch> list))
                list.RemoveAll(p => harmonyID == "*" || p.owner == harmonyID);
            if (type != HarmonyPatchType.ILManipulator)
                harmony.Unpatch(original, (lib::HarmonyLib.HarmonyPatchType)(int)type, harmonyID);
            Settle(original);
        }

        public void Unpatch(MethodBase original, MethodInfo patch)
        {
            if (manipulators.TryGetValue(original, out List<Patch> list) && list.RemoveAll(p => p.PatchMethod == patch) > 0)
                Settle(original);
            else
                harmony.Unpatch(original, patch);
        }

        /// <summary>Drops the host once no manipulator is left, else rebuilds without the removed ones.</summary>
        private static void Settle(MethodBase original)
        {
            if (!HostPatched(original)) return;
            if (manipulators.TryGetValue(original, out List<Patch> list) && list.Count > 0)
                new LibHarmony(HostId).CreateProcessor(original).Patch();
            else
            {
                manipulators.Remove(original);
                new LibHarmony(HostId).Unpatch(original, host.method);
            }
        }

        private static bool HostPatched(MethodBase original) =>
            LibHarmony.GetPatchInfo(original)?.Transpilers.Any(p => p.owner == HostId) == true;

        public PatchProcessor CreateProcessor(MethodBase original) => harmony.CreateProcessor(original);

        public static Patches GetPatchInfo(MethodBase method)
        {
            lib::HarmonyLib.Patches info = LibHarmony.GetPatchInfo(method);
            manipulators.TryGetValue(method, out List<Patch> list);
            return info == null && (list == null || list.Count == 0) ? null : new Patches(info, list ?? new List<Patch>());
        }

        /// <summary>Runs every manipulator of the method in patch order over one IL context.</summary>
        private static IEnumerable<CodeInstruction> Manipulate(IEnumerable<CodeInstruction> instructions, MethodBase original, ILGenerator generator)
        {
            if (!manipulators.TryGetValue(original, out List<Patch> list) || list.Count == 0) return instructions;
            ILContext context = null;
            foreach (MethodInfo method in PatchProcessor.GetSortedPatchMethods(original, list.ToArray()))
                method.Invoke(null, method.GetParameters().Select(p =>
                    p.ParameterType == typeof(ILContext) ? context ??= new ILContext(original, instructions.ToList(), generator)
                    : typeof(MethodBase).IsAssignableFrom(p.ParameterType) ? original
                    : (object)null).ToArray());
            return context == null ? instructions : context.ToInstructions();
        }
    }
}
