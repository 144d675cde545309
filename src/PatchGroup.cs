/*
 * Groups the Harmony hooks of one compatibility so they are installed, verified and removed as a
 * unit under a single Harmony owner id. Each Prefix, Postfix, Finalizer, Transpiler or
 * ILManipulator call moves the group from Idle to Pending and records the hook, and the first hook
 * on a target also attaches a build marker that notes when HarmonyX rebuilds that target.
 * Transpile and Manipulate report whether each rewrite succeeded. Confirm then checks rewrites,
 * builds and registrations and moves the group to Enabled, while a failure rolls everything back
 * to Idle and restores hooks taken from other owners by Remove. Losing an Enabled group also loses
 * every group that named it as required.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;

using HarmonyLib;

using MonoMod.Cil;

namespace CrossModCompat;

internal class PatchGroup
{
    /// <summary>
    /// Default wording for what stays in effect when the group is not, or is no longer, applied; it
    /// is appended to failure and loss messages.
    /// </summary>
    internal const string OriginalRetained = "original behavior retained";

    private readonly string retained;
    private readonly Action? clearState;
    /// <summary>
    /// Group that must be Pending or Enabled when this one registers a hook and Enabled when this
    /// one is confirmed; losing it also loses this group.
    /// </summary>
    private readonly PatchGroup? requires;
    private readonly List<PatchGroup> dependents = [];
    /// <summary>
    /// Idle until a hook is registered, Pending until Confirm, then Enabled; Lost after a runtime
    /// loss and during rollback, which ends by returning to Idle.
    /// </summary>
    private Stage stage = Stage.Idle;

    internal PatchGroup(string name, string retained = OriginalRetained, Action? clearState = null, PatchGroup? requires = null)
    {
        Name = name;
        // Every patch and unpatch uses this Harmony id, so owner-filtered counts and Unpatch by
        // owner touch only this group's hooks.
        Owner = $"CrossModCompat.{name}";
        this.retained = retained;
        this.clearState = clearState;
        this.requires = requires;
        requires?.dependents.Add(this);
    }

    internal string Name { get; }
    internal string Owner { get; }
    internal bool Pending => stage == Stage.Pending;
    internal bool Enabled => stage == Stage.Enabled;
    internal bool Installed => stage != Stage.Idle;
    internal bool Lost => stage == Stage.Lost;

    internal void Inactive(string reason) => CompatibilityInstaller.Info($"{Name}: {reason}; inactive.");

    /// <summary>
    /// Returns true and logs the group as inactive when the mod assembly is null; a false result
    /// tells the compiler mod is non-null.
    /// </summary>
    internal bool Absent([NotNullWhen(false)] Assembly? mod, string name)
    {
        if (mod != null) return false;
        Inactive($"{name} absent");
        return true;
    }

    internal bool OnServer()
    {
        if (!Guard.KnownServerBuild()) return false;
        CompatibilityInstaller.Info($"{Name}: client-only; inactive on dedicated server.");
        return true;
    }

    internal void Await()
    {
        // Only Idle advances; calling this while Pending, Enabled or Lost leaves the stage
        // unchanged.
        if (stage == Stage.Idle) stage = Stage.Pending;
    }

    private void Register()
    {
        // A required group counts as present while Pending or Enabled; a null requires always
        // passes.
        if (requires is { Pending: false, Enabled: false }) throw new InvalidOperationException($"{requires.Name} is not applied.");
        Await();
    }

    internal void Prefix(MethodBase target, Delegate hook, int priority = Priority.Normal) =>
        Add(target, new HarmonyMethod(hook.Method) { priority = priority }, HarmonyPatchType.Prefix);

    internal void Prefix(MethodBase target, HarmonyMethod hook) => Add(target, hook, HarmonyPatchType.Prefix);

    internal void Postfix(MethodBase target, Delegate hook, int priority = Priority.Normal) =>
        Add(target, new HarmonyMethod(hook.Method) { priority = priority }, HarmonyPatchType.Postfix);

    internal void Postfix(MethodBase target, HarmonyMethod hook) => Add(target, hook, HarmonyPatchType.Postfix);

    internal void Finalizer(MethodBase target, Delegate hook, int priority = Priority.Normal) =>
        Add(target, new HarmonyMethod(hook.Method) { priority = priority }, HarmonyPatchType.Finalizer);

    internal void Transpiler(MethodBase target, Delegate hook) =>
        Add(target, new HarmonyMethod(hook.Method), HarmonyPatchType.Transpiler);

    internal void Transpiler(MethodBase target, HarmonyMethod hook) => Add(target, hook, HarmonyPatchType.Transpiler);

    internal void ILManipulator(MethodBase target, Delegate hook) =>
        Add(target, new HarmonyMethod(hook.Method), HarmonyPatchType.ILManipulator);

    /// <summary>
    /// Registers one hook and records what Confirm later checks. For example, a first prefix on M
    /// records the build marker and the prefix in hooks, sets builds[M] to false, and patches both
    /// in one call with the marker as the IL manipulator.
    /// </summary>
    private void Add(MethodBase target, HarmonyMethod hook, HarmonyPatchType kind)
    {
        Register();
        Harmony harmony = new(Owner);
        HarmonyMethod? buildHook = null;
        if (kind is HarmonyPatchType.Transpiler or HarmonyPatchType.ILManipulator)
        {
            // Only one rewrite per target per group is allowed; its entry stays false until Report
            // sees a successful edit.
            if (rewrites.ContainsKey(target))
                throw new InvalidOperationException($"{Name} already rewrites {Guard.Name(target)}.");
            rewrites[target] = false;
        }
        // The build marker is attached once per group and target, and is also recorded in hooks so
        // the owner registration count in Failure includes it.
        if (!builds.ContainsKey(target))
        {
            Watch(target);
            hooks.Add((target, built, HarmonyPatchType.ILManipulator));
            buildHook = new HarmonyMethod(built);
        }
        // Patch takes a single IL manipulator, so when the new hook is itself one, the marker is
        // patched first in its own call.
        if (kind == HarmonyPatchType.ILManipulator && buildHook != null)
        {
            harmony.Patch(target, ilmanipulator: buildHook);
            buildHook = null;
        }
        // Reset on every new hook, so Confirm succeeds only after a build that includes the latest
        // patch.
        builds[target] = false;
        hooks.Add((target, hook.method, kind));
        harmony.Patch(target,
            kind == HarmonyPatchType.Prefix ? hook : null,
            kind == HarmonyPatchType.Postfix ? hook : null,
            kind == HarmonyPatchType.Transpiler ? hook : null,
            kind == HarmonyPatchType.Finalizer ? hook : null,
            kind == HarmonyPatchType.ILManipulator ? hook : buildHook);
    }

    private void Watch(MethodBase target)
    {
        if (!watchers.TryGetValue(target, out List<PatchGroup>? values)) watchers[target] = values = [];
        values.Add(this);
    }

    private void Unwatch(MethodBase target)
    {
        if (watchers.TryGetValue(target, out List<PatchGroup>? values) && values.Remove(this) && values.Count == 0)
            watchers.Remove(target);
    }

    /// <summary>
    /// Shared by all groups: each hooked target lists every group whose build marker watches it.
    /// </summary>
    private static readonly Dictionary<MethodBase, List<PatchGroup>> watchers = [];

    private static readonly MethodInfo built = AccessTools.DeclaredMethod(typeof(PatchGroup), nameof(Built))!;

    /// <summary>
    /// Runs as an IL manipulator while HarmonyX builds original; it leaves the IL untouched and
    /// marks the build as seen for every watching group, not only the group whose marker ran.
    /// </summary>
    private static void Built(MethodBase original)
    {
        if (watchers.TryGetValue(original, out List<PatchGroup>? groups))
            foreach (PatchGroup group in groups) group.builds[original] = true;
    }

    /// <summary>
    /// Takes another owner's prefix or postfix off target and keeps the Patch returned by
    /// Guard.Sole so a failed rollback path can put it back.
    /// </summary>
    internal void Remove(MethodBase target, MethodInfo hook, string owner, HarmonyPatchType kind)
    {
        if (kind is not (HarmonyPatchType.Prefix or HarmonyPatchType.Postfix))
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "Only prefixes and postfixes can be restored.");
        Register();
        removed.Add((target, Guard.Sole(target, hook, owner, kind), kind));
        new Harmony(Owner).Unpatch(target, hook);
        // Unpatching by method removes that hook whatever its owner, so any registration left
        // afterwards is treated as an error.
        if (Guard.Registrations(target, hook) != 0)
            throw new InvalidOperationException($"{Guard.Name(hook)} remained registered on {Guard.Name(target)}.");
    }

    private readonly List<(MethodBase Target, MethodInfo Hook, HarmonyPatchType Kind)> hooks = [];
    private readonly List<(MethodBase Target, Patch Patch, HarmonyPatchType Kind)> removed = [];
    private readonly Dictionary<MethodBase, bool> rewrites = [];
    /// <summary>
    /// Last rejection text per target, used by Failure to explain a rewrite that did not succeed.
    /// </summary>
    private readonly Dictionary<MethodBase, string> rejections = [];
    private readonly Dictionary<MethodBase, bool> builds = [];
    /// <summary>
    /// Targets whose rewrite already threw, so the full exception is logged once per target while
    /// every rebuild still counts as a failure.
    /// </summary>
    private readonly HashSet<MethodBase> threw = [];

    internal IEnumerable<CodeInstruction> Transpile(MethodBase target,
        IEnumerable<CodeInstruction> instructions, string lost,
        Func<List<CodeInstruction>, bool> edit) =>
        Transpile(target, instructions,
            code => edit(code) ? null : lost);

    internal IEnumerable<CodeInstruction> Transpile(MethodBase target,
        IEnumerable<CodeInstruction> instructions, Func<List<CodeInstruction>, string?> rejection)
    {
        // The edit works on clones, so a rejected edit returns the untouched original list and the
        // method keeps its unmodified body.
        List<CodeInstruction> original = [.. instructions];
        List<CodeInstruction> code = [.. original.Select(i => new CodeInstruction(i))];
        return Report(target, () => rejection(code)) ? code : original;
    }

    internal IEnumerable<CodeInstruction> Transpile(MethodBase target,
        IEnumerable<CodeInstruction> instructions, Func<CodeMatcher, string?> rejection)
    {
        List<CodeInstruction> original = [.. instructions];
        CodeMatcher matcher = new(original);
        // On rejection the original list is returned instead of whatever the matcher holds.
        return Report(target, () => rejection(matcher)) ? matcher.InstructionEnumeration() : original;
    }

    internal void Manipulate(MethodBase target, ILContext il, string lost, Func<ILContext, bool> edit) =>
        Report(target, () => edit(il) ? null : lost);

    /// <summary>
    /// Returns true when the edit produced no rejection text; a thrown exception is turned into a
    /// rejection.
    /// </summary>
    private bool Report(MethodBase target, Func<string?> edit)
    {
        string? rejection;
        try { rejection = edit(); }
        catch (Exception ex)
        {
            if (threw.Add(target))
                CompatibilityInstaller.Error($"{Name}: the rewrite of {Guard.Name(target)} threw. {ex}");
            rejection = $"the rewrite of {Guard.Name(target)} threw";
        }
        // Only targets registered through Transpiler or ILManipulator are tracked here.
        if (rewrites.ContainsKey(target)) rewrites[target] = rejection is null;
        if (rejection is null)
        {
            rejections.Remove(target);
            return true;
        }
        rejections[target] = rejection;
        // Before confirmation Lose does nothing and Failure reports the rejection instead; after
        // confirmation a failing rebuild marks the group Lost.
        Lose(rejection);
        return false;
    }

    internal void Lose(string reason)
    {
        // Only an Enabled group can be lost, so repeated losses, or losses during rollback, log
        // nothing.
        if (stage != Stage.Enabled) return;
        stage = Stage.Lost;
        CompatibilityInstaller.Error($"{Name}: NO LONGER APPLIED; {reason}; {retained}.");
        CompatibilityInstaller.Outcome(Name, false);
        EndDependents();
    }

    private void EndDependents()
    {
        foreach (PatchGroup group in dependents) group.Lose($"{Name} is no longer applied");
    }

    /// <summary>
    /// Returns true only when a Pending group passes the required-group check, the optional check
    /// callback and Failure; each failure calls Fail, which rolls the group back.
    /// </summary>
    internal bool Confirm(string applied, Action? check = null)
    {
        if (stage != Stage.Pending) return false;
        if (requires is { Enabled: false })
        {
            Fail($"{requires.Name} is not applied");
            return false;
        }
        try { check?.Invoke(); }
        catch (Exception ex)
        {
            Fail(ex);
            return false;
        }
        // The check may itself have failed or reset the group, so the stage is tested again.
        if (stage != Stage.Pending) return false;
        string? failure = Failure();
        if (failure != null)
        {
            Fail(failure);
            return false;
        }
        stage = Stage.Enabled;
        CompatibilityInstaller.Info($"{Name}: APPLIED; {applied}");
        CompatibilityInstaller.Outcome(Name, true);
        return true;
    }

    /// <summary>
    /// Returns the first problem found, or null. Counting example: a prefix and a transpiler on M
    /// give hooks entries for the marker, the prefix and the transpiler, so exactly three
    /// registrations under Owner must exist on M, each hook method once.
    /// </summary>
    private string? Failure()
    {
        foreach (var rewrite in rewrites)
            if (!rewrite.Value)
                return rejections.TryGetValue(rewrite.Key, out string? rejection)
                    ? rejection
                    : $"the rewrite of {Guard.Name(rewrite.Key)} did not run";
        foreach (var build in builds)
            if (!build.Value)
                return $"HarmonyX did not build {Guard.Name(build.Key)} with this group's hooks";
        foreach ((MethodBase target, MethodInfo hook, HarmonyPatchType kind) in hooks)
        {
            Patches patches = Harmony.GetPatchInfo(target);
            IEnumerable<Patch> copies = Guard.Of(patches, kind);
            if (copies.Count(p => p.owner == Owner && p.PatchMethod == hook) != 1)
                return $"{Guard.Name(hook)} is not registered exactly once on {Guard.Name(target)}";
        }
        foreach (var group in hooks.Select(h => h.Target).GroupBy(t => t))
        {
            Patches patches = Harmony.GetPatchInfo(group.Key);
            if (Guard.All(patches).Count(p => p.owner == Owner) != group.Count())
                return $"unexpected {Owner} registrations on {Guard.Name(group.Key)}";
        }
        return null;
    }

    /// <summary>
    /// Forces HarmonyX to rebuild target for this owner while Pending, failing the group if no
    /// replacement is produced.
    /// </summary>
    internal void Rebuild(MethodBase target, string mod)
    {
        if (!Pending) return;
        if (new Harmony(Owner).CreateProcessor(target).Patch() == null)
            Fail($"HarmonyX did not rebuild {Guard.Name(target)} after hooking {mod}");
    }

    internal void Fail(string reason) => Stop(reason + "; " + retained + ".");

    internal void Fail(Exception exception) => Stop($"{retained}. {exception}");

    /// <summary>
    /// The outcome is reported before rollback; if the rollback itself throws, the logged message
    /// warns that hooks may remain.
    /// </summary>
    private void Stop(string cause)
    {
        CompatibilityInstaller.Outcome(Name, false);
        try { Rollback(true); }
        catch (Exception rollback)
        {
            CompatibilityInstaller.Error($"{Name}: NOT APPLIED; rollback failed and some hooks may remain, inspect Harmony state; {cause} {rollback}");
            return;
        }
        CompatibilityInstaller.Error($"{Name}: NOT APPLIED; {cause}");
    }

    /// <summary>
    /// Clears everything without restoring removed hooks and without reporting an outcome.
    /// </summary>
    internal void Reset() => Rollback(false);

    private void Rollback(bool restore)
    {
        // Lost is set first so any Lose on this group during rollback is ignored, and dependents
        // are ended before the hooks go away.
        stage = Stage.Lost;
        EndDependents();
        foreach (var group in builds.Keys) Unwatch(group);
        Harmony harmony = new(Owner);
        // Each target is unpatched once, removing every patch type under Owner, build markers
        // included.
        foreach (MethodBase target in hooks.Select(hook => hook.Target).Distinct())
            harmony.Unpatch(target, HarmonyPatchType.All, Owner);
        hooks.Clear();
        rewrites.Clear();
        rejections.Clear();
        threw.Clear();
        builds.Clear();
        // An exception from RestoreRemoved propagates to Stop before the remaining steps run.
        if (restore) RestoreRemoved();
        removed.Clear();
        clearState?.Invoke();
        Forget();
        stage = Stage.Idle;
    }

    private void RestoreRemoved()
    {
        Exception? failure = null;
        // Iterates a copy because successful entries are removed from the list; every entry is
        // tried, failed ones stay in removed, and the first exception is rethrown after the loop.
        foreach ((MethodBase target, Patch patch, HarmonyPatchType kind) in removed.ToArray())
            try
            {
                Guard.Restore(target, patch, kind);
                removed.Remove((target, patch, kind));
            }
            catch (Exception ex)
            {
                failure ??= ex;
            }
        if (failure != null) throw failure;
    }

    private protected virtual void Forget()
    {
    }

    private enum Stage { Idle, Pending, Enabled, Lost }
}

/// <summary>A compatibility with resolved members shared by its methods.</summary>
internal sealed class PatchGroup<T>(string name, string retained = PatchGroup.OriginalRetained,
    Action? clearState = null, PatchGroup? requires = null)
    : PatchGroup(name, retained, clearState, requires) where T : class
{
    private T? state = null;

    internal T State
    {
        // Throws while unassigned, including after a rollback has cleared it through Forget.
        get => state ?? throw new InvalidOperationException($"{Name} has no resolved members.");
        set => state = value;
    }

    internal bool Active([NotNullWhen(true)] out T? members)
    {
        // Yields members only while the group is Enabled and members are assigned; Idle, Pending
        // and Lost all give false.
        members = Enabled ? state : null;
        return members != null;
    }

    private protected override void Forget() => state = null;
}
