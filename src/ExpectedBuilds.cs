/*
 * Pins outside code to exact builds and shapes before anything touches it. ExpectedBuilds holds
 * uppercase hex SHA-256 digests, and Guard hashes an assembly's file on disk and compares the
 * result against them. Guard also resolves types, methods, properties and fields by exact
 * signature, and inspects Harmony patch registrations on a target method. ILMatch supplies
 * transpiler predicates that find a single instruction site and check instruction runs, branch
 * targets and local layouts. Guard's member resolvers throw on any mismatch, while ILMatch answers
 * with -1 or false. The Sha256 cache is the only mutable shared state and sits behind one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using HarmonyLib;

namespace CrossModCompat
{
    /// <summary>The generated supported fixed-version and server-side compatibility builds.</summary>
    internal static class ExpectedBuilds
    {
        /// <summary>
        /// Each value is a 64-character uppercase hex digest in exactly the form Guard.Sha256
        /// returns, so lookups are plain ordinal string matches; the same digest written in
        /// lowercase or with dashes would never match.
        /// </summary>
        internal const string ValheimClient = "9D03AE0E9A4C3C891EAB1A2981B8892D43A8C5654F272864276EBBB12D8CC25C";
        internal const string ValheimWindowsServer = "ACAC158E958E25D0E214B267197A956EE53F896D28D436C1FBAB3F26D01BFC1D";
        internal const string ValheimLinuxServer = "EE143639D82BB35ED40AA5184540443181C462D6E8F7527FEA1523C03D75480E";
        internal const string GuiUtilsClient = "4A7BD9F822CC505CF755D6D6315A692C91F221C459E0A9293A6C7298F13E7199";
        internal const string UnityTextMeshPro = "3C0B42BB494AB0808A0C917EE053DC809952142BABDE64C3EC38E8EC4D22F88C";
        internal const string AaaCrafting = "D511490759B3EE7A1041CBEF9BAF27BAEF9530C6F225323D824628638B62E6AF";
        internal const string AirAnimals = "B29905FFDA5204570D64958CB18D74E08D7CEE8AA361485E1D988B54242F2F85";
        internal const string AzuEpi = "5F026B5DD4529CBA498377D293432157A53082CFD3FC06C2384D23DBA5307AC6";
        internal const string Backpacks = "8B87E770095001271EED051065A83E589F8AECCDA46FB7BB0298B92323BA43F4";
        internal const string BetterMap = "BB0A0A2E4E9EA2B388CD55F486A61057BF57F982D5647AA649375D4B1E7BAE04";
        internal const string Cartography = "2379F6884BEC32843DAFA1306F693CAD8FC2FB1208E9D2BEE3D3745EFB2DC529";
        internal const string CraftyBoxes = "381883FE4625D1DD119BB425A2F3C7522457FBC08AE1DB60159F8256DE940D6E";
        internal const string FarLands = "D1B71083EA8BF8FEF7E187D7B42F94442A7B34DF43224F63ED31D794ECB84213";
        internal const string HearthBelow = "85E2F266C36EC916E714832C48B771F6FA61F80C7360DF095E813E21B372C5E1";
        internal const string HeightmapUnlimited = "F7C2C869CA3CAE30309D657984197B700C9E541C6C18D264AE8E422A9969D4A9";
        internal const string ImpactfulSkills = "A5041A00113442866221355322AD7BE2F6695739DC996A15E33A476BB72943B8";
        internal const string MagicRevamp = "B8BD009ED03EEF3BB388ED603474C45F70339DB275564D28EAB6A2A4ABF0E385";
        internal const string MultiUserChest = "AFE0D6B437495FB6624A049BA72C2393572C8C02E1221AC090F16C0D99914514";
        internal const string MyLittleUi = "D3DC94CEEB7A45EA9A1671E666BC20F4557A3326DBB15A6A4B4745894346BD90";
        internal const string Network = "E4400A2F4E3D7DD96B11ADD578D0DC5CCAB0B2CA08DD88A85C2B9778941EBB94";
        internal const string NoBuildDust = "80329CE6E96341F59D2CE9C77E4F1826E19B8D171473332A007B68AEA0963604";
        internal const string NoCultivatorDust = "D3761A25915D573207BF529C7DEF9372E2CABFEBEBFDC932D799837126F4EEB3";
        internal const string NoSmokeStayLit = "59F3F524CCF88D36FC35A634DDDCB2E895301DFFD37E0FFBFA7AA2D560895AD2";
        internal const string OdinShip = "976803BF829EB3E7ABD258BDDA28A2C9C309483FF6F2BA3BBCAD1452CD9CA5DE";
        internal const string PlantEasily = "9D56DAE0117798E504B0BAE000E4C848AEAF8642648E19CE99E36D59FA173ECB";
        internal const string PlantEverything = "AE6F90220AC138E9CC90DEEFA530E934007DE4BF899B4AC51712525E268F6147";
        internal const string QuickStack = "71CCC644DA95D4FA94897968D5D90331210A574A6C65129DC8EC6032E3CF6EEB";
        internal const string ReforgedPotential = "4807FA77BF3162643D3908A3CCF10C509E9BC7DEFDC4AEE8CE7CE7C94451DC04";
        internal const string RuneMagic = "618B66574C52F5E9C953BF75066A21C0542C4AF1814616AF0527C3C548123856";
        internal const string SeaAnimals = "3F57F6AD089D5616A924D5917851A0A7C99715CC0B2062EF23B2FA15D07C721A";
        internal const string SteadyFrame = "01255BF687217D57962A01470A3AC6F13C5CF4176E57000BDB7DAFDDF257384D";
        internal const string TeleportEverything = "E640BF00744DDCBFE63303BE2CB678F35E33E3BCB47B2E93AA6B763B60278C50";
        internal const string TerrainTools = "7054FE6C688A5C2885135B64F1079478C0547E0DCA4FE9E92FD11971EDF59879";
        internal const string UsefulPaths = "BFBA84D4AEA9860F48265321C9BE07B2602F8C735CAAA57EB60B662A511EFCE3";
        internal const string ValheimTune = "48D407B7CF76B0767AAD259C89BFBD2058C8A09EB214EA7079D1363AEE8B9C55";
        internal const string Vcp = "881AA90F206ADC90A5332567CE3E415A4DD60ABD051CC53F7522A37D3208F426";
        internal const string Visuals = "EBED14A90F03C75C3C87AD5F7E2A581A2600D730FB8B6CE1F7A3FD6F09006F71";
        internal const string Vpo = "5C5ABE8A4434C22F48A536896F856299AFE8285466685F2C0D434118D0055721";
        internal const string VpoIndirect = "3B01AF5787DEF910FC254A7029C28B1828999E5143FDD40F2A8FC12652E51EAB";
        internal const string ZenModLib = "ACEB707B5D249498155E319464EA33683B83D7D94C647B720CCEEB208E86601A";

        /// <summary>
        /// These arrays let one call accept several builds, since Build takes params; passing
        /// ValheimAllRoles accepts any of the three listed files.
        /// </summary>
        internal static readonly string[] ValheimServers = { ValheimWindowsServer, ValheimLinuxServer };
        internal static readonly string[] ValheimAllRoles = { ValheimClient, ValheimWindowsServer, ValheimLinuxServer };
    }

    /// <summary>Fail-closed identity validation for exact dependencies and patched code paths.</summary>
    public static class Guard
    {
        /// <summary>
        /// Hashes the file that the assembly defining ZNet was loaded from and checks it against
        /// the two server digests; unlike Build it returns false instead of throwing, so callers
        /// can branch on it.
        /// </summary>
        internal static bool KnownServerBuild() =>
            ExpectedBuilds.ValheimServers.Contains(Sha256(typeof(ZNet).Assembly.Location));

        /// <summary>
        /// Throws NotSupportedException listing every accepted digest next to the actual one when
        /// the file matches none of them; an empty expectedHashes array therefore always throws.
        /// </summary>
        public static void Build(Assembly assembly, params string[] expectedHashes)
        {
            string actual = Sha256(assembly.Location);
            if (!expectedHashes.Contains(actual))
                throw new NotSupportedException(assembly.GetName().Name + " build changed; expected " + string.Join(" or ", expectedHashes) + ", found " + actual + ". Re-audit required.");
        }

        /// <summary>
        /// Serialises access to hashes only; the hashing runs outside the lock, so concurrent calls
        /// don't wait on each other's file reads.
        /// </summary>
        static readonly object gate = new object();
        /// <summary>
        /// Keyed by path with ordinal comparison, so two spellings of the same file, such as
        /// different case or relative versus absolute, are hashed and cached separately.
        /// </summary>
        static readonly Dictionary<string, (long Length, DateTime Time, string Hash)> hashes =
            new Dictionary<string, (long Length, DateTime Time, string Hash)>(StringComparer.Ordinal);

        // Hashes are cached per path and reused only while the file's length and write time are unchanged.
        internal static string Sha256(string path)
        {
            // Length and write time are read before hashing and stored with the result, so a later
            // call sees a cache hit only if both are identical; a missing file throws here before
            // anything is cached.
            FileInfo before = new FileInfo(path);
            long length = before.Length;
            DateTime time = before.LastWriteTimeUtc;
            lock (gate)
                if (hashes.TryGetValue(path, out (long Length, DateTime Time, string Hash) seen) && seen.Length == length && seen.Time == time)
                    return seen.Hash;
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                // BitConverter.ToString yields pairs like "AB-CD"; stripping the dashes gives the
                // uppercase form the constants use.
                string result = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
                // Two threads hashing the same path may both compute and store; the later write
                // simply replaces the earlier entry.
                lock (gate)
                    hashes[path] = (length, time, result);
                return result;
            }
        }
        /// <summary>
        /// Passing true makes GetType throw instead of returning null when the name is absent.
        /// </summary>
        internal static Type Type(Assembly assembly, string name) => assembly.GetType(name, true);
        internal static MethodInfo Method(Type type, string name, Type returnType, params Type[] parameters)
        {
            // The flags cover public, private, static and instance members; the follow-up check
            // then requires an identical return type and identical parameter types, so a match the
            // default binder accepts for merely compatible parameters is still rejected.
            MethodInfo method = type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance, null, parameters, null);
            if (method == null || method.ReturnType != returnType || !method.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameters))
                throw new MissingMethodException(type.FullName, name);
            return method;
        }

        internal static MethodInfo Getter(Type type, string name, Type propertyType)
        {
            // The return type must equal propertyType exactly, so a property retyped even to a
            // subtype throws MissingMethodException.
            MethodInfo getter = AccessTools.PropertyGetter(type, name);
            if (getter == null || getter.ReturnType != propertyType)
                throw new MissingMethodException(type.FullName, name);
            return getter;
        }

        internal static MethodInfo Setter(Type type, string name, Type propertyType)
        {
            // The setter must take exactly one parameter of propertyType; a property without a
            // setter yields null and throws.
            MethodInfo setter = AccessTools.PropertySetter(type, name);
            if (setter == null || !setter.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { propertyType }))
                throw new MissingMethodException(type.FullName, name);
            return setter;
        }

        internal static FieldInfo Field(Type type, string name, Type expected, bool? isStatic = null)
        {
            // DeclaredField only sees fields declared on type itself, not inherited ones. A null
            // isStatic skips the static check, while true or false enforces it.
            FieldInfo field = AccessTools.DeclaredField(type, name);
            if (field == null || field.FieldType != expected || isStatic.HasValue && field.IsStatic != isStatic.Value)
                throw new MissingFieldException(type.FullName, name);
            return field;
        }

        // The residual row must be one hook of the expected type under the expected owner before it is trusted.
        internal static Patch Sole(MethodBase target, MethodInfo hook, string owner, HarmonyPatchType kind)
        {
            // For an unpatched target, info is null and All yields nothing, so rows is empty and
            // the length test throws before info is examined.
            Patches info = Harmony.GetPatchInfo(target);
            Patch[] rows = All(info).Where(p => p.PatchMethod == hook).ToArray();
            // Requires exactly one registration of hook across all kinds, made under owner and
            // listed under kind; for example, a hook registered by the right owner as a prefix but
            // checked as Postfix throws.
            if (rows.Length != 1 || rows[0].owner != owner || info == null || !Of(info, kind).Contains(rows[0]))
                throw new NotSupportedException("Expected one " + owner + " " + kind.ToString().ToLowerInvariant() + " " + Name(hook) + " on " + Name(target) + ".");
            return rows[0];
        }

        internal static void Restore(MethodBase target, Patch patch, HarmonyPatchType kind)
        {
            // Does nothing if hook is already registered in any kind. Otherwise it re-applies the
            // patch with its recorded priority, before and after lists and debug flag. Only
            // prefixes and postfixes can be restored.
            Patches info = Harmony.GetPatchInfo(target);
            if (info != null && All(info).Any(p => p.PatchMethod == patch.PatchMethod))
                return;
            if (kind != HarmonyPatchType.Prefix && kind != HarmonyPatchType.Postfix)
                throw new ArgumentOutOfRangeException(nameof(kind));
            HarmonyMethod method = new HarmonyMethod(patch.PatchMethod, patch.priority, patch.before, patch.after, patch.debug);
            // A Harmony instance created with the patch's own owner id keeps the restored row
            // under that owner, so a later Sole check with the same owner accepts it.
            new Harmony(patch.owner).Patch(target, prefix: kind == HarmonyPatchType.Prefix ? method : null, postfix: kind == HarmonyPatchType.Postfix ? method : null);
        }

        /// <summary>
        /// Concatenates prefixes, postfixes, transpilers, finalizers and IL manipulators in that
        /// order; a null info gives an empty sequence.
        /// </summary>
        internal static IEnumerable<Patch> All(Patches info) => info == null ? Array.Empty<Patch>() :
            info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers).Concat(info.ILManipulators);

        /// <summary>
        /// Maps kind to its own list; any value outside the five handled kinds throws.
        /// </summary>
        internal static IEnumerable<Patch> Of(Patches info, HarmonyPatchType kind)
        {
            if (info == null)
                return Array.Empty<Patch>();
            switch (kind)
            {
                case HarmonyPatchType.Prefix: return info.Prefixes;
                case HarmonyPatchType.Postfix: return info.Postfixes;
                case HarmonyPatchType.Transpiler: return info.Transpilers;
                case HarmonyPatchType.Finalizer: return info.Finalizers;
                case HarmonyPatchType.ILManipulator: return info.ILManipulators;
                default: throw new ArgumentOutOfRangeException(nameof(kind));
            }
        }

        /// <summary>
        /// Counts registrations of hook across every kind; an unpatched target gives 0, and a
        /// duplicate registration gives 2 or more.
        /// </summary>
        internal static int Registrations(MethodBase target, MethodInfo hook) => All(Harmony.GetPatchInfo(target)).Count(p => p.PatchMethod == hook);

        internal static bool RunsBefore(MethodBase target, MethodInfo first, MethodInfo second)
        {
            Patches info = Harmony.GetPatchInfo(target);
            if (info == null)
                return false;
            // Only prefixes are ordered, by Harmony's priority and before/after rules. The result
            // is false if either method isn't a prefix here or if first and second are the same
            // method, since equal indexes are not less.
            List<MethodInfo> order = PatchProcessor.GetSortedPatchMethods(target, info.Prefixes.ToArray());
            return order.IndexOf(first) >= 0 && order.IndexOf(second) >= 0 && order.IndexOf(first) < order.IndexOf(second);
        }

        internal static string Name(MethodBase target)
        {
            Type owner = target.DeclaringType;
            // Produces "AssemblyName:Namespace.Type.Method" for error messages; a method with no
            // declaring type gives just its name.
            return owner == null ? target.Name : owner.Assembly.GetName().Name + ":" + owner.FullName + "." + target.Name;
        }
    }

    /// <summary>Fail-closed matching for exact instruction, operand, and branch shapes.</summary>
    internal static class ILMatch
    {
        internal static int Site(List<CodeInstruction> code, Func<int, bool> matches)
        {
            // Accepts the single match only if it carries no labels or exception blocks, so
            // inserting or replacing there can't detach a jump target or a try boundary; zero
            // matches, two matches or a labelled match all give -1.
            int index = Unique(code, matches);
            return index < 0 || !Plain(code[index]) ? -1 : index;
        }

        internal static int Unique(List<CodeInstruction> code, Func<int, bool> matches)
        {
            // The predicate receives an index rather than an instruction, so it can inspect
            // neighbouring instructions.
            int[] hits = Enumerable.Range(0, code.Count).Where(matches).ToArray();
            return hits.Length == 1 ? hits[0] : -1;
        }
        internal static bool Plain(CodeInstruction code) => code.labels.Count == 0 && code.blocks.Count == 0;
        internal static Func<CodeInstruction, bool> Plain(Func<CodeInstruction, bool> match) => code => match(code) && Plain(code);
        internal static bool NoBlocks(CodeInstruction code) => code.blocks.Count == 0;

        /// <summary>
        /// The whole pattern must fit from start, and pattern[i] tests code[start + i]; an empty
        /// pattern is true for any start from 0 to Count.
        /// </summary>
        internal static bool Sequence(List<CodeInstruction> code, int start, params Func<CodeInstruction, bool>[] pattern) =>
            start >= 0 && start + pattern.Length <= code.Count && Enumerable.Range(0, pattern.Length).All(i => pattern[i](code[start + i]));

        /// <summary>
        /// Any instruction whose operand is a single Label counts, whatever its opcode; a switch's
        /// Label[] operand does not.
        /// </summary>
        internal static bool Branch(List<CodeInstruction> code, int index, out Label target)
        {
            target = default(Label);
            if (index < 0 || index >= code.Count || !(code[index].operand is Label label))
                return false;
            target = label;
            return true;
        }

        /// <summary>
        /// True when the instruction at from targets a label attached to the instruction at to, and
        /// to is inside the list.
        /// </summary>
        internal static bool BranchesTo(List<CodeInstruction> code, int from, int to) =>
            Branch(code, from, out Label target) && to >= 0 && to < code.Count && code[to].labels.Contains(target);

        /// <summary>
        /// Returns false for a method without an IL body. The local count must match exactly, and
        /// each expected index is used directly, so it must be below that count.
        /// </summary>
        internal static bool Locals(MethodBase method, int count, params (int Index, Type Type)[] expected)
        {
            MethodBody body = method.GetMethodBody();
            if (body == null)
                return false;
            IList<LocalVariableInfo> locals = body.LocalVariables;
            return locals.Count == count && expected.All(local => locals[local.Index].LocalType == local.Type);
        }

        internal static Func<CodeInstruction, bool> Is(OpCode opcode) => code => code.opcode == opcode;
        /// <summary>
        /// Uses exact float equality, so Float(0.5f) matches only a literal 0.5f load.
        /// </summary>
        internal static Func<CodeInstruction, bool> Float(float value) => code => code.opcode == OpCodes.Ldc_R4 && code.operand is float number && number == value;
        /// <summary>
        /// Accepts either a float constant or a call to a static parameterless method returning
        /// float, the two shapes a limit value takes.
        /// </summary>
        internal static bool Limit(CodeInstruction code) =>
            code.opcode == OpCodes.Ldc_R4 ||
            code.opcode == OpCodes.Call && code.operand is MethodInfo method && method.IsStatic && method.ReturnType == typeof(float) && method.GetParameters().Length == 0;
        internal static Func<CodeInstruction, bool> Loads(FieldInfo field) => code => code.LoadsField(field);
        internal static Func<CodeInstruction, bool> Calls(MethodInfo method) => code => code.Calls(method);

        /// <summary>
        /// Locals 0 to 3 have dedicated operand-free opcodes; higher indexes use the short or long
        /// forms with an operand.
        /// </summary>
        static readonly OpCode[] shortLoads = { OpCodes.Ldloc_0, OpCodes.Ldloc_1, OpCodes.Ldloc_2, OpCodes.Ldloc_3 };
        static readonly OpCode[] shortStores = { OpCodes.Stloc_0, OpCodes.Stloc_1, OpCodes.Stloc_2, OpCodes.Stloc_3 };

        /// <summary>
        /// For example, IsLoad(2) matches ldloc.2, ldloc.s 2 or ldloc 2, while IsLoad(5) skips the
        /// table because 5 is not below its length of 4.
        /// </summary>
        internal static Func<CodeInstruction, bool> IsLoad(int index) =>
            code => index < shortLoads.Length && code.opcode == shortLoads[index] ||
                ((code.opcode == OpCodes.Ldloc || code.opcode == OpCodes.Ldloc_S) && Local(code) == index);

        internal static Func<CodeInstruction, bool> IsStore(int index) =>
            code => index < shortStores.Length && code.opcode == shortStores[index] ||
                ((code.opcode == OpCodes.Stloc || code.opcode == OpCodes.Stloc_S) && Local(code) == index);

        /// <summary>
        /// The operand may be a LocalVariableInfo, which includes LocalBuilder, or a plain number;
        /// Convert.ToInt32 handles byte, short and int operands alike.
        /// </summary>
        static int Local(CodeInstruction code) => code.operand is LocalVariableInfo local ? local.LocalIndex : Convert.ToInt32(code.operand);
    }
}
