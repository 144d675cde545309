/*
 * Unit tests of the shared patching core, run on small methods of this class rather than on game
 * code. They cover how a PatchGroup moves from idle to pending to enabled, how Confirm rolls back,
 * and how dependents fail along with their required group. They also cover Guard's checks of
 * registrations, builds and member signatures, ILMatch's instruction matching, and ModAccess's
 * typed delegates. The rest covers CompatEvents' single observer and once-only fault logging, and
 * CompatibilityInstaller's outcome order. Each test resets its groups or unpatches its Harmony
 * instances in finally, because the patches stay on static methods that every test shares.
 */
extern alias lib;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Xunit;
using CodeInstruction = lib::HarmonyLib.CodeInstruction;
using HarmonyMethod = lib::HarmonyLib.HarmonyMethod;
using LibHarmony = lib::HarmonyLib.Harmony;

namespace CrossModCompat.Tests;

/// <summary>A group owner whose type initializer throws, as when its game members do not resolve.</summary>
internal static class BrokenGroup
{
    /// <summary>
    /// Reading Group runs Resolve, and the runtime wraps its throw in TypeInitializationException,
    /// which is the exception the installer test expects.
    /// </summary>
    internal static readonly PatchGroup Group = Resolve();

    private static PatchGroup Resolve() => throw new MissingMethodException("Game", "Gone");
}

/// <summary>The rules every group rests on, on small local targets patched through PatchGroup.</summary>
public class CoreRulesTests
{
    private readonly List<string> infos = [], errors = [];

    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with empty lists, and the
    /// installer's Info and Error sinks point at them.
    /// </summary>
    public CoreRulesTests()
    {
        CompatibilityInstaller.Info = infos.Add;
        CompatibilityInstaller.Error = errors.Add;
    }

    /// <summary>
    /// NoInlining keeps each target a real call, so the test's calls see its patch. Each test uses
    /// its own target; unpatched, each returns x + 1, so 1 gives 2.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] private static int Staged(int x) => x + 1;
    [MethodImpl(MethodImplOptions.NoInlining)] private static int Confirmed(int x) => x + 1;
    [MethodImpl(MethodImplOptions.NoInlining)] private static int Required(int x) => x + 1;
    [MethodImpl(MethodImplOptions.NoInlining)] private static int Removed(int x) => x + 1;
    [MethodImpl(MethodImplOptions.NoInlining)] private static void Plain() { }

    /// <summary>
    /// As a Harmony prefix, Skip sets the result to -1 and returns false, so the original body does
    /// not run. Twice is a postfix that doubles the result.
    /// </summary>
    private static bool Skip(ref int __result) { __result = -1; return false; }
    private static void Twice(ref int __result) => __result *= 2;
    private static void First() { }
    private static void Second() { }

    /// <summary>
    /// These are static because the transpiler Rewrite must be a static method. A test sets
    /// rewriting and edit before hooking it.
    /// </summary>
    private static PatchGroup rewriting;
    private static Func<List<CodeInstruction>, bool> edit;

    /// <summary>
    /// Passes "the sum moved" as the reason Transpile reports when edit rejects the code, which the
    /// first confirm case expects.
    /// </summary>
    private static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> code, MethodBase original) =>
        rewriting.Transpile(original, code, "the sum moved", edit);

    private static MethodInfo M(string name) => typeof(CoreRulesTests).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
    private static MethodInfo M(Delegate hook) => hook.Method;

    [Fact]
    public void AGroupGoesIdlePendingEnabledAndASecondConfirmDoesNothing()
    {
        PatchGroup group = new("Core.Stages");
        try
        {
            Assert.False(group.Confirm("nothing hooked"));
            Assert.False(group.Installed);
            // Once a prefix is hooked the group is pending, and the patch is already live:
            // Staged(1) gives -1 before any Confirm.
            group.Prefix(M(nameof(Staged)), Skip);
            Assert.True(group.Pending);
            Assert.Equal(-1, Staged(1));
            Assert.True(group.Confirm("skips"));
            Assert.True(group.Enabled);
            // A second Confirm returns false and logs nothing, so the APPLIED line appears once.
            Assert.False(group.Confirm("again"));
            Assert.Equal(["Core.Stages: APPLIED; skips"], infos);
            // The group must appear as a whole entry in the comma-separated outcome list.
            Assert.Matches(@"(^|, )Core\.Stages(,|$)", CompatEvents.PatchOutcomes());
        }
        finally { group.Reset(); }
        // After Reset the original body runs again: 1 + 1 = 2.
        Assert.Equal(2, Staged(1));
    }

    [Fact]
    public void ConfirmFailsAndRollsBackOnARejectedOrThrowingRewriteAMissedBuildOrAHookNotRegisteredOnce()
    {
        MethodInfo target = M(nameof(Confirmed)), skip = M(Skip), twice = M(Twice);
        string name = Guard.Name(target);
        // Each case breaks the group in a different way after its Skip prefix is hooked. The
        // reason is the exact text the NOT APPLIED line must carry.
        var cases = new (string Reason, Action<PatchGroup> Break)[]
        {
            ("the sum moved", g => { edit = _ => false; g.Transpiler(target, Rewrite); }),
            ($"the rewrite of {name} threw", g => { edit = _ => throw new InvalidOperationException("edit"); g.Transpiler(target, Rewrite); g.Postfix(target, Twice); }),
            ($"HarmonyX did not build {name} with this group's hooks", g =>
            {
                // Another owner takes HarmonyX's manipulator host off, so the next rebuild skips the build hook.
                new LibHarmony("Core.Other").Unpatch(target, lib::HarmonyLib.HarmonyPatchType.Transpiler, Harmony.HostId);
                g.Postfix(target, Twice);
            }),
            ($"{Guard.Name(skip)} is not registered exactly once on {name}",
                g => new LibHarmony(g.Owner).Patch(target, prefix: new HarmonyMethod(skip))),
            ($"unexpected CrossModCompat.Core.Confirm registrations on {name}",
                g => new LibHarmony(g.Owner).Patch(target, postfix: new HarmonyMethod(twice))),
        };
        foreach ((string reason, Action<PatchGroup> breakIt) in cases)
        {
            PatchGroup group = rewriting = new("Core.Confirm");
            // The errors are cleared each round, so every case is judged only on its own error
            // lines.
            errors.Clear();
            try
            {
                group.Prefix(target, Skip);
                breakIt(group);
                Assert.False(group.Confirm("never"));
                Assert.Contains($"Core.Confirm: NOT APPLIED; {reason}; original behavior retained.", errors);
                Assert.False(group.Installed);
                // After the rollback, Confirmed runs unpatched (1 gives 2), and no patch under the
                // group's owner is left.
                Assert.Equal(2, Confirmed(1));
                Assert.DoesNotContain(Guard.All(Harmony.GetPatchInfo(target)), p => p.owner == group.Owner);
                // A rewrite reruns on each rebuild (twice here), but its throw is logged once.
                Assert.Equal(reason.EndsWith("threw") ? 1 : 0, errors.Count(l => l.StartsWith($"Core.Confirm: the rewrite of {name} threw.")));
            }
            finally { group.Reset(); }
        }
        Assert.Empty(infos);
    }

    [Fact]
    public void OneGroupMayNotRewriteOneTargetTwice()
    {
        PatchGroup group = rewriting = new("Core.Twice");
        edit = _ => true;
        try
        {
            group.Transpiler(M(nameof(Plain)), Rewrite);
            // The same group may not rewrite Plain a second time, here through ILManipulator after
            // a transpiler.
            var ex = Assert.Throws<InvalidOperationException>(() => group.ILManipulator(M(nameof(Plain)), First));
            Assert.Contains("Core.Twice already rewrites", ex.Message);
        }
        finally { group.Reset(); }
    }

    [Fact]
    public void ADependentFailsWhileItsRequiredGroupIsNotAppliedAndIsLostWithIt()
    {
        MethodInfo target = M(nameof(Required));
        PatchGroup required = new("Core.Required"), dependent = new("Core.Dependent", requires: required);
        try
        {
            // A dependent may not hook while its required group is idle. After Await it may hook,
            // but Confirm still fails until the required group is applied.
            Assert.Throws<InvalidOperationException>(() => dependent.Prefix(target, Skip));
            required.Await();
            dependent.Prefix(target, Skip);
            Assert.False(dependent.Confirm("early"));
            Assert.Contains("Core.Dependent: NOT APPLIED; Core.Required is not applied; original behavior retained.", errors);
            Assert.Equal(2, Required(1));

            Assert.True(required.Confirm("first"));
            // The failed Confirm rolled the prefix back, so it is hooked again before the second
            // Confirm.
            dependent.Prefix(target, Skip);
            Assert.True(dependent.Confirm("second"));
            // Losing the required group takes the dependent down with it: it is marked Lost, logs
            // a NO LONGER APPLIED error and records a FAILED outcome.
            required.Lose("gone");
            Assert.True(dependent.Lost);
            Assert.Contains("Core.Dependent: NO LONGER APPLIED; Core.Required is no longer applied; original behavior retained.", errors);
            Assert.Contains("FAILED Core.Dependent", CompatEvents.PatchOutcomes());
        }
        finally { dependent.Reset(); required.Reset(); }
    }

    [Fact]
    public void FailPutsARemovedForeignPrefixBackUnderItsOwnerWithItsPriorityAndResetDropsIt()
    {
        MethodInfo target = M(nameof(Removed)), skip = M(Skip);
        LibHarmony foreign = new("Core.Foreign");
        PatchGroup group = new("Core.Remover");
        try
        {
            foreign.Patch(target, prefix: new HarmonyMethod(skip) { priority = 700 });
            // Remove takes off the foreign prefix at priority 700, so Removed runs unpatched and
            // returns 2.
            group.Remove(target, skip, "Core.Foreign", HarmonyPatchType.Prefix);
            Assert.Equal(2, Removed(1));
            // Failing the group puts the prefix back under its owner at priority 700, and it skips
            // the body again, giving -1.
            group.Fail("test");
            lib::HarmonyLib.Patch back = Assert.Single(Harmony.GetPatchInfo(target).Prefixes);
            Assert.Equal(("Core.Foreign", 700, skip), (back.owner, back.priority, back.PatchMethod));
            Assert.Equal(-1, Removed(1));

            group.Remove(target, skip, "Core.Foreign", HarmonyPatchType.Prefix);
            // Reset after a second Remove does not put the prefix back, so no patches remain.
            group.Reset();
            Assert.Empty(Guard.All(Harmony.GetPatchInfo(target)));
            Assert.Equal(2, Removed(1));
        }
        finally { group.Reset(); foreign.UnpatchAll(foreign.Id); }
    }

    [Fact]
    public void SoleRefusesNoneTwoOrAnotherOwnerAndRunsBeforeFollowsHarmonysOrder()
    {
        MethodInfo target = M(nameof(Plain)), first = M(First), second = M(Second);
        LibHarmony a = new("Core.A"), b = new("Core.B");
        try
        {
            Assert.Throws<NotSupportedException>(() => Guard.Sole(target, first, "Core.A", HarmonyPatchType.Prefix));
            a.Patch(target, prefix: new HarmonyMethod(second) { priority = 100 });
            b.Patch(target, prefix: new HarmonyMethod(first) { priority = 600 });
            // Sole finds first under Core.B and refuses it under Core.A, because the owner
            // differs.
            Assert.Equal(first, Guard.Sole(target, first, "Core.B", HarmonyPatchType.Prefix).PatchMethod);
            Assert.Throws<NotSupportedException>(() => Guard.Sole(target, first, "Core.A", HarmonyPatchType.Prefix));
            // Harmony runs higher priorities first, so first at 600 precedes second at 100. A
            // method that is not registered, such as Skip, never counts as running before.
            Assert.True(Guard.RunsBefore(target, first, second));
            Assert.False(Guard.RunsBefore(target, second, first));
            Assert.False(Guard.RunsBefore(target, first, M(Skip)));
            b.Patch(target, postfix: new HarmonyMethod(first));
            // Registering first again as a postfix makes Sole refuse even for the prefix, so it
            // counts the method across patch types.
            Assert.Throws<NotSupportedException>(() => Guard.Sole(target, first, "Core.B", HarmonyPatchType.Prefix));
        }
        finally { a.UnpatchAll(a.Id); b.UnpatchAll(b.Id); }
    }

    [Fact]
    public void BuildRefusesAnUnlistedHashAndNamesExpectedAndFound()
    {
        Assembly assembly = typeof(CoreRulesTests).Assembly;
        string found = Guard.Sha256(assembly.Location);
        // Build passes when the assembly's SHA-256 is among the listed hashes. Otherwise it throws
        // a message naming every expected hash and the one found, and it refuses when no hash is
        // listed.
        Guard.Build(assembly, "AA", found);
        var ex = Assert.Throws<NotSupportedException>(() => Guard.Build(assembly, "AA", "BB"));
        Assert.Equal($"CrossModCompat.Tests build changed; expected AA or BB, found {found}. Re-audit required.", ex.Message);
        Assert.Throws<NotSupportedException>(() => Guard.Build(assembly));
    }

    /// <summary>
    /// Offers one private member of each kind Guard looks up, with total made static so the static
    /// flag can be tested.
    /// </summary>
    private class Members
    {
        private int count;
        private static int total;
        private int Size { get; set; }
        private int Get(int x) => x + count + total;
    }

    [Fact]
    public void MethodFieldGetterAndSetterRefuseANearMiss()
    {
        Type type = typeof(Members);
        // Guard.Method refuses a different type in either position, so a signature change stops
        // the lookup.
        Assert.Equal("Get", Guard.Method(type, "Get", typeof(int), typeof(int)).Name);
        Assert.Throws<MissingMethodException>(() => Guard.Method(type, "Get", typeof(long), typeof(int)));
        Assert.Throws<MissingMethodException>(() => Guard.Method(type, "Get", typeof(int), typeof(short)));
        Assert.Equal("count", Guard.Field(type, "count", typeof(int), false).Name);
        Assert.Throws<MissingFieldException>(() => Guard.Field(type, "count", typeof(long)));
        // total has the right type but is static, so asking for a non-static field refuses it.
        Assert.Throws<MissingFieldException>(() => Guard.Field(type, "total", typeof(int), false));
        Assert.NotNull(Guard.Getter(type, "Size", typeof(int)));
        Assert.Throws<MissingMethodException>(() => Guard.Getter(type, "Size", typeof(long)));
        Assert.NotNull(Guard.Setter(type, "Size", typeof(int)));
        Assert.Throws<MissingMethodException>(() => Guard.Setter(type, "Size", typeof(long)));
    }

    private static void Pair(out int a, out string b) { a = 1; b = ""; }
    /// <summary>
    /// TwoLocals leaves an int and a string local in slots 0 and 1, which is what the Locals checks
    /// below expect.
    /// </summary>
    private static void TwoLocals() { Pair(out int a, out string b); }
    /// <summary>
    /// Limit accepts a float constant or a call to a static, parameterless float method. Scaled,
    /// Wide and Half each break one of those conditions.
    /// </summary>
    private static float Bound() => 1f;
    private static float Scaled(float x) => x;
    private static double Wide() => 1;
    private float Half() => 0.5f;

    [Fact]
    public void ILMatchFindsOnlyPlainUniqueSitesExactSequencesBranchesLocalsLoadsStoresAndLimits()
    {
        ILGenerator il = new DynamicMethod("Core", null, null).GetILGenerator();
        Label to = il.DefineLabel();
        LocalBuilder zero = il.DeclareLocal(typeof(int)), one = il.DeclareLocal(typeof(int));
        // The code is a branch at 0 to the label on 2, then the constants 1, 2, 3, 3, and a return
        // at 5.
        List<CodeInstruction> code = [new(OpCodes.Br, to), new(OpCodes.Ldc_I4_1), new(OpCodes.Ldc_I4_2) { labels = [to] }, new(OpCodes.Ldc_I4_3), new(OpCodes.Ldc_I4_3), new(OpCodes.Ret)];

        // Site returns the one index that matches. It gives -1 when the match carries a branch
        // label (index 2) or occurs twice (the two 3s).
        Assert.Equal(1, ILMatch.Site(code, i => code[i].opcode == OpCodes.Ldc_I4_1));
        Assert.Equal(-1, ILMatch.Site(code, i => code[i].opcode == OpCodes.Ldc_I4_2));
        Assert.Equal(-1, ILMatch.Site(code, i => code[i].opcode == OpCodes.Ldc_I4_3));

        Assert.True(ILMatch.Sequence(code, 0, ILMatch.Is(OpCodes.Br)));
        Assert.True(ILMatch.Sequence(code, 4, ILMatch.Is(OpCodes.Ldc_I4_3), ILMatch.Is(OpCodes.Ret)));
        // Sequence fails when the pattern runs past the end or starts before 0.
        Assert.False(ILMatch.Sequence(code, 5, ILMatch.Is(OpCodes.Ret), ILMatch.Is(OpCodes.Ret)));
        Assert.False(ILMatch.Sequence(code, -1, ILMatch.Is(OpCodes.Br)));

        // BranchesTo needs a branch at the first index whose label sits on the second. A
        // non-branch or an index past the end gives false.
        Assert.True(ILMatch.BranchesTo(code, 0, 2));
        Assert.False(ILMatch.BranchesTo(code, 0, 3));
        Assert.False(ILMatch.BranchesTo(code, 1, 2));
        Assert.False(ILMatch.BranchesTo(code, 0, 6));

        MethodInfo locals = M(nameof(TwoLocals));
        // Locals needs the exact local count and each listed slot's type. A method without a body,
        // such as an interface method, gives false.
        Assert.True(ILMatch.Locals(locals, 2, (0, typeof(int)), (1, typeof(string))));
        Assert.False(ILMatch.Locals(locals, 3, (0, typeof(int))));
        Assert.False(ILMatch.Locals(locals, 2, (1, typeof(object))));
        Assert.False(ILMatch.Locals(typeof(IDisposable).GetMethod("Dispose"), 0));

        foreach (var (match, shortOne, shortForm, longForm, other) in new (Func<int, Func<CodeInstruction, bool>>, OpCode, OpCode, OpCode, OpCode)[]
        {
            (ILMatch.IsLoad, OpCodes.Ldloc_1, OpCodes.Ldloc_S, OpCodes.Ldloc, OpCodes.Stloc_1),
            (ILMatch.IsStore, OpCodes.Stloc_1, OpCodes.Stloc_S, OpCodes.Stloc, OpCodes.Ldloc_1),
        })
        {
            // Every form of the opcode must match: the short form, the _S form with a LocalBuilder
            // or a byte, and the long form with an int.
            Assert.True(match(1)(new(shortOne)));
            Assert.True(match(1)(new(shortForm, one)));
            Assert.True(match(1)(new(longForm, 1)));
            Assert.True(match(5)(new(shortForm, (byte)5)));
            // A different index, the opposite load or store, and a LocalBuilder for another slot
            // are all refused.
            Assert.False(match(0)(new(shortOne)));
            Assert.False(match(0)(new(shortForm, one)));
            Assert.False(match(1)(new(other)));
            Assert.False(match(1)(new(shortForm, zero)));
        }

        Assert.True(ILMatch.Limit(new(OpCodes.Ldc_R4, 2f)));
        Assert.True(ILMatch.Limit(new(OpCodes.Call, M(nameof(Bound)))));
        Assert.False(ILMatch.Limit(new(OpCodes.Call, M(nameof(Scaled)))));
        Assert.False(ILMatch.Limit(new(OpCodes.Call, M(nameof(Wide)))));
        Assert.False(ILMatch.Limit(new(OpCodes.Call, typeof(CoreRulesTests).GetMethod(nameof(Half), BindingFlags.NonPublic | BindingFlags.Instance))));
        Assert.False(ILMatch.Limit(new(OpCodes.Ldc_R8, 2.0)));
    }

    private class Counter
    {
        internal int N;
        internal int Add(int x) => N += x;
    }

    private struct Cell(int v)
    {
        internal int V = v;
        internal static int S;
        internal readonly int Get() => V;
    }

    private delegate bool OutObject(out object value);
    private delegate void RefObject(ref object value);
    private static int Square(int x) => x * x;
    private static bool Make(out string value) { value = "made"; return true; }
    private static void Fill(ref string value) => value = "filled";

    [Fact]
    public void ModAccessCastsUnboxesBoxesAndUpcastsOutsAndNamesEachMismatch()
    {
        Counter counter = new();
        // Call builds a delegate whose object parameter is cast to Counter, so a string argument
        // fails with InvalidCastException at call time.
        var add = ModAccess.Call<Func<object, int, int>>(typeof(Counter).GetMethod("Add", BindingFlags.NonPublic | BindingFlags.Instance));
        Assert.Equal(3, add(counter, 3));
        Assert.Equal(3, counter.N);
        Assert.Throws<InvalidCastException>(() => add("not a counter", 1));
        // Square's int argument and result are boxed and unboxed through object, so 3 gives 9. An
        // out string is handed back through an out object.
        Assert.Equal(9, ModAccess.Call<Func<object, object>>(M(nameof(Square)))(3));
        Assert.True(ModAccess.Call<OutObject>(M(nameof(Make)))(out object made));
        Assert.Equal("made", made);

        void Refused<T>(MethodInfo method, string problem) where T : Delegate =>
            Assert.Contains(problem, Assert.Throws<ArgumentException>(() => ModAccess.Call<T>(method)).Message);
        // Each mismatch is refused when the delegate is built, with a message naming the method,
        // the position and both types.
        Refused<Func<int>>(M(nameof(Square)), "Square takes 1 arguments, but Func`1 passes 0.");
        Refused<Func<string, int, int>>(typeof(Counter).GetMethod("Add", BindingFlags.NonPublic | BindingFlags.Instance), "Add takes Counter where the delegate passes String.");
        Refused<Func<long, int>>(M(nameof(Square)), "Square takes Int32 where the delegate passes Int64.");
        Refused<Func<int, string>>(M(nameof(Square)), "Square returns Int32 where the delegate returns String.");
        Refused<RefObject>(M(nameof(Fill)), "Fill takes String& where the delegate passes Object&.");
        Refused<Func<object, int>>(typeof(Cell).GetMethod("Get", BindingFlags.NonPublic | BindingFlags.Instance), "Get is an instance method of a struct.");

        ConstructorInfo cell = typeof(Cell).GetConstructor([typeof(int)]);
        // New builds a delegate over Cell's constructor that returns the new struct boxed. An
        // abstract type such as Stream is refused.
        Assert.Equal(4, ((Cell)ModAccess.New<Func<object, object>>(cell)(4)).V);
        Assert.Contains("can't create an instance", Assert.Throws<ArgumentException>(() =>
            ModAccess.New<Func<Stream>>(typeof(Stream).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes))).Message);

        object box = new Cell(1);
        FieldInfo v = typeof(Cell).GetField("V", BindingFlags.NonPublic | BindingFlags.Instance);
        // BoxedSetter writes into the boxed struct itself, so the box's V becomes 5, and
        // BoxedGetter reads it back.
        ModAccess.BoxedSetter<int>(v)(box, 5);
        Assert.Equal(5, ((Cell)box).V);
        Assert.Equal(5, ModAccess.BoxedGetter<int>(v)(box));
        // A getter of the wrong type, a static field and a field of a class rather than a struct
        // are all refused.
        Assert.Throws<ArgumentException>(() => ModAccess.BoxedGetter<long>(v));
        Assert.Throws<ArgumentException>(() => ModAccess.BoxedSetter<int>(typeof(Cell).GetField("S", BindingFlags.NonPublic | BindingFlags.Static)));
        Assert.Throws<ArgumentException>(() => ModAccess.BoxedGetter<int>(typeof(Counter).GetField("N", BindingFlags.NonPublic | BindingFlags.Instance)));
    }

    /// <summary>
    /// Registers only event and scope callbacks; the craft and operation openers return null.
    /// </summary>
    private static IDisposable Observe(Action<string, Container, string, int, string> onEvent, Func<string, Action> onScope = null) =>
        CompatEvents.Register(onEvent, onScope, (_, _, _, _) => null, (_, _, _) => null);

    [Fact]
    public void OneObserverAtATimeAndAStaleHandleCannotRemoveANewerOne()
    {
        List<string> seen = [];
        IDisposable first = Observe((kind, _, _, _, _) => seen.Add("first " + kind)), second = null;
        try
        {
            // While one observer is registered, another is refused with null.
            Assert.Null(Observe((kind, _, _, _, _) => seen.Add("refused " + kind)));
            CompatEvents.Emit("a", null);
            first.Dispose();
            second = Observe((kind, _, _, _, _) => seen.Add("second " + kind));
            // Disposing the first handle again after the second has registered leaves the second
            // in place, so event b still reaches it.
            first.Dispose();
            CompatEvents.Emit("b", null);
            Assert.Equal(["first a", "second b"], seen);
        }
        finally { first.Dispose(); second?.Dispose(); }
    }

    [Fact]
    public void AThrowingObserverIsLoggedOncePerSiteAndOpenersThatReturnNothingGiveNull()
    {
        ((HashSet<string>)typeof(CompatEvents).GetField("reportedFaults", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        using IDisposable handle = Observe((_, _, _, _, _) => throw new InvalidOperationException("event"),
            operation => operation == "none" ? null : () => throw new InvalidOperationException("scope"));
        CompatEvents.Emit("a", null);
        CompatEvents.Emit("b", null);
        Action close = CompatEvents.EnterScope("some");
        close();
        close();
        // Two emits and two closes log just two errors, one per throwing site. reportedFaults is
        // cleared first, so reports from earlier tests cannot hide these.
        Assert.Equal(2, errors.Count);
        Assert.StartsWith("CompatEvents observer fault in CompatEvents.OnEvent; gameplay continues. System.InvalidOperationException: event", errors[0]);
        Assert.StartsWith("CompatEvents observer fault in CompatEvents.EndScope; gameplay continues. System.InvalidOperationException: scope", errors[1]);
        // An opener that returns null makes EnterScope return null. Observe's null craft and
        // operation openers do the same for BeginCraft and BeginOperation.
        Assert.Null(CompatEvents.EnterScope("none"));
        Assert.Null(CompatEvents.BeginCraft(null, "craft", [], false));
        Assert.Null(CompatEvents.BeginOperation("operation", null, 1f));
    }

    [Fact]
    public void InstallerKeepsOutcomeOrderContainsBrokenInitializersAndThrowingPreparesAndStartsEmpty()
    {
        // Add is private and is reached by reflection. It takes the group owner, a prepare action
        // and a verify action.
        void Add(Func<PatchGroup> owner, Action prepare, Action verify) =>
            typeof(CompatibilityInstaller).GetMethod("Add", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, [owner, prepare, verify]);
        // The resolver throws for the one name given. In a plain install it returns the core
        // library for one other name, and every remaining name resolves to null.
        void Install(string throwing) => CompatibilityInstaller.Install(name => name == throwing ? throw new InvalidOperationException("resolve") :
            name == "DeepNorthCompat" && throwing == null ? typeof(object).Assembly : null, infos.Add, infos.Add, errors.Add);
        Harness.Reset();
        try
        {
            Install("akuichi.ReforgedPotential");
            // The throwing resolve fails only that group, which is logged with the exception. An
            // absent mod is logged as inactive, and the other groups still install.
            Assert.Contains(errors, l => l.StartsWith("Crafting.ReforgedPotential: NOT APPLIED; original behavior retained. System.InvalidOperationException: resolve"));
            Assert.Contains("Map.Session: BetterMap absent; inactive.", infos);
            Assert.Contains("FAILED Crafting.ReforgedPotential", CompatEvents.PatchOutcomes());

            int prepared = 0, verified = 0;
            Install(null);
            // A new Install starts with an empty outcome list.
            Assert.Equal("", CompatEvents.PatchOutcomes());
            PatchGroup later = new("Core.Later");
            // BrokenGroup's owner throws on first read, so it is logged as unresolved with nothing
            // patched. Later's prepare runs at once.
            Add(() => BrokenGroup.Group, () => { }, () => { });
            Add(() => later, () => prepared++, () => verified++);
            Assert.Contains(errors, l => l.StartsWith("BrokenGroup: NOT APPLIED; its game members did not resolve; nothing was patched. System.TypeInitializationException"));
            Assert.Equal(1, prepared);
            CompatibilityInstaller.Outcome("Core.Later", false);
            CompatibilityInstaller.Outcome("BrokenGroup", true);
            // Outcomes are listed in the order the groups were added, not the order Outcome was
            // called, and only failures get the FAILED prefix.
            Assert.Equal("BrokenGroup, FAILED Core.Later", CompatEvents.PatchOutcomes());
            CompatibilityInstaller.Verify();
            Assert.Equal(1, verified);

            // A new Install drops the groups added before it, so Verify no longer calls later's
            // verify.
            Install(null);
            CompatibilityInstaller.Verify();
            Assert.Equal(1, verified);
        }
        finally { Harness.Start(); }
    }
}
