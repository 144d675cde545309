extern alias lib;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using Xunit;
using CodeInstruction = lib::HarmonyLib.CodeInstruction;
using HarmonyMethod = lib::HarmonyLib.HarmonyMethod;
using LibHarmony = lib::HarmonyLib.Harmony;

namespace CrossModCompat.Tests;

/// <summary>A group owner whose type initializer throws, as when its game members do not resolve.</summary>
internal static class BrokenGroup
{
    internal static readonly PatchGroup Group = Resolve();

    private static PatchGroup Resolve() => throw new MissingMethodException("Game", "Gone");
}

/// <summary>The rules every group rests on, on small local targets patched through PatchGroup.</summary>
public class CoreRulesTests
{
    private readonly List<string> infos = [], errors = [];

    public CoreRulesTests()
    {
        CompatibilityInstaller.Info = infos.Add;
        CompatibilityInstaller.Error = errors.Add;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] private static int Staged(int x) => x + 1;
    [MethodImpl(MethodImplOptions.NoInlining)] private static int Confirmed(int x) => x + 1;
    [MethodImpl(MethodImplOptions.NoInlining)] private static int Required(int x) => x + 1;
    [MethodImpl(MethodImplOptions.NoInlining)] private static int Removed(int x) => x + 1;
    [MethodImpl(MethodImplOptions.NoInlining)] private static void Plain() { }

    private static bool Skip(ref int __result) { __result = -1; return false; }
    private static void Twice(ref int __result) => __result *= 2;
    private static void First() { }
    private static void Second() { }

    private static PatchGroup rewriting;
    private static Func<List<CodeInstruction>, bool> edit;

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
            group.Prefix(M(nameof(Staged)), Skip);
            Assert.True(group.Pending);
            Assert.Equal(-1, Staged(1));
            Assert.True(group.Confirm("skips"));
            Assert.True(group.Enabled);
            Assert.False(group.Confirm("again"));
            Assert.Equal(["Core.Stages: APPLIED; skips"], infos);
            Assert.Matches(@"(^|, )Core\.Stages(,|$)", CompatEvents.PatchOutcomes());
        }
        finally { group.Reset(); }
        Assert.Equal(2, Staged(1));
    }

    [Fact]
    public void ConfirmFailsAndRollsBackOnARejectedOrThrowingRewriteAMissedBuildOrAHookNotRegisteredOnce()
    {
        MethodInfo target = M(nameof(Confirmed)), skip = M(Skip), twice = M(Twice);
        string name = Guard.Name(target);
        var cases = new (string Reason, Action<PatchGroup> Break)[]
        {
            ("the sum moved", g => { edit = _ => false; g.Transpiler(target, Rewrite); }),
            ($"the rewrite of {name} threw", g => { edit = _ => throw new InvalidOperationException("edit"); g.Transpiler(target, Rewrite); g.Postfix(target, Twice); }),
            ($"HarmonyX did not build {name} with this group's hooks", g =>
            {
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
            errors.Clear();
            try
            {
                group.Prefix(target, Skip);
                breakIt(group);
                Assert.False(group.Confirm("never"));
                Assert.Contains($"Core.Confirm: NOT APPLIED; {reason}; original behavior retained.", errors);
                Assert.False(group.Installed);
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
            Assert.Throws<InvalidOperationException>(() => dependent.Prefix(target, Skip));
            required.Await();
            dependent.Prefix(target, Skip);
            Assert.False(dependent.Confirm("early"));
            Assert.Contains("Core.Dependent: NOT APPLIED; Core.Required is not applied; original behavior retained.", errors);
            Assert.Equal(2, Required(1));

            Assert.True(required.Confirm("first"));
            dependent.Prefix(target, Skip);
            Assert.True(dependent.Confirm("second"));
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
            group.Remove(target, skip, "Core.Foreign", HarmonyPatchType.Prefix);
            Assert.Equal(2, Removed(1));
            group.Fail("test");
            lib::HarmonyLib.Patch back = Assert.Single(Harmony.GetPatchInfo(target).Prefixes);
            Assert.Equal(("Core.Foreign", 700, skip), (back.owner, back.priority, back.PatchMethod));
            Assert.Equal(-1, Removed(1));

            group.Remove(target, skip, "Core.Foreign", HarmonyPatchType.Prefix);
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
            Assert.Equal(first, Guard.Sole(target, first, "Core.B", HarmonyPatchType.Prefix).PatchMethod);
            Assert.Throws<NotSupportedException>(() => Guard.Sole(target, first, "Core.A", HarmonyPatchType.Prefix));
            Assert.True(Guard.RunsBefore(target, first, second));
            Assert.False(Guard.RunsBefore(target, second, first));
            Assert.False(Guard.RunsBefore(target, first, M(Skip)));
            b.Patch(target, postfix: new HarmonyMethod(first));
            Assert.Throws<NotSupportedException>(() => Guard.Sole(target, first, "Core.B", HarmonyPatchType.Prefix));
        }
        finally { a.UnpatchAll(a.Id); b.UnpatchAll(b.Id); }
    }

    [Fact]
    public void BuildRefusesAnUnlistedHashAndNamesExpectedAndFound()
    {
        Assembly assembly = typeof(CoreRulesTests).Assembly;
        string found = Guard.Sha256(assembly.Location);
        Guard.Build(assembly, "AA", found);
        var ex = Assert.Throws<NotSupportedException>(() => Guard.Build(assembly, "AA", "BB"));
        Assert.Equal($"CrossModCompat.Tests build changed; expected AA or BB, found {found}. Re-audit required.", ex.Message);
        Assert.Throws<NotSupportedException>(() => Guard.Build(assembly));
    }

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
        Assert.Equal("Get", Guard.Method(type, "Get", typeof(int), typeof(int)).Name);
        Assert.Throws<MissingMethodException>(() => Guard.Method(type, "Get", typeof(long), typeof(int)));
        Assert.Throws<MissingMethodException>(() => Guard.Method(type, "Get", typeof(int), typeof(short)));
        Assert.Equal("count", Guard.Field(type, "count", typeof(int), false).Name);
        Assert.Throws<MissingFieldException>(() => Guard.Field(type, "count", typeof(long)));
        Assert.Throws<MissingFieldException>(() => Guard.Field(type, "total", typeof(int), false));
        Assert.NotNull(Guard.Getter(type, "Size", typeof(int)));
        Assert.Throws<MissingMethodException>(() => Guard.Getter(type, "Size", typeof(long)));
        Assert.NotNull(Guard.Setter(type, "Size", typeof(int)));
        Assert.Throws<MissingMethodException>(() => Guard.Setter(type, "Size", typeof(long)));
    }
}
