using System;
using System.Collections.Generic;

namespace CrossModCompat;

/// <summary>
/// The compat layer's one way to observe: events with an optional chest, a
/// severity and extra metadata, plus operation scopes, craft contexts and
/// workload operations.
///
/// At most one observer; a second registration returns null. Disposing the
/// returned handle removes the observer only if it is still the registered
/// one. A faulting observer is contained and logged once per site; the
/// exception never propagates to the caller.
/// </summary>
public static class CompatEvents
{
    private static readonly object gate = new();
    /// <summary>
    /// Sites already logged by ReportFault, keyed by the site string. Each site is logged at most
    /// once however many faults it raises, and nothing here clears the set.
    /// </summary>
    private static readonly HashSet<string> reportedFaults = new(StringComparer.Ordinal);
    private static Observer observer;

    internal const int Info = 0;
    internal const int Warning = 1;
    internal const int Problem = 2;

    /// <summary>
    /// This is read without the lock, so the answer can be stale by the time the caller acts on it.
    /// </summary>
    internal static bool HasObserver => observer != null;

    internal sealed class OperationHandle
    {
        private readonly Action<IReadOnlyList<Container>, IReadOnlyList<(Container Chest, float Range)>> track;
        private readonly Action<Exception> end;

        internal OperationHandle(Action<IReadOnlyList<Container>, IReadOnlyList<(Container Chest, float Range)>> track, Action<Exception> end)
        {
            this.track = track;
            this.end = end;
        }

        internal void TrackChests(IReadOnlyList<Container> refreshed, IReadOnlyList<(Container Chest, float Range)> outside)
        {
            // Either callback may be null when the observer supplied only one of the pair.
            if (track != null)
                Safe("CompatEvents.TrackChests", () => track(refreshed, outside));
        }

        internal void End(Exception exception)
        {
            if (end != null)
                Safe("CompatEvents.EndOperation", () => end(exception));
        }
    }

    private sealed class Observer
    {
        /// <summary>(kind, chest-or-null, details, severity, extra).</summary>
        internal required Action<string, Container, string, int, string> OnEvent { get; init; }
        /// <summary>Opens an observer's operation scope; the returned action closes it.</summary>
        internal required Func<string, Action> OnOperationScope { get; init; }
        /// <summary>(player, description, inventories, unmeasured): opens a craft context; the returned action is invoked with the thrown exception or null.</summary>
        internal required Func<Player, string, IReadOnlyList<Inventory>, bool, Action<Exception>> OnCraft { get; init; }
        /// <summary>(operation, player, range): opens an operation and supplies its chest-track and end callbacks.</summary>
        internal required Func<string, Player, float, (Action<IReadOnlyList<Container>, IReadOnlyList<(Container Chest, float Range)>>, Action<Exception>)?> OnOperation { get; init; }
    }

    private sealed class Registration : IDisposable
    {
        private readonly Observer owned;

        internal Registration(Observer owned)
        {
            this.owned = owned;
        }

        public void Dispose()
        {
            lock (gate)
            {
                // Only the handle that installed the current observer clears it, so a handle left
                // from an earlier registration cannot remove a newer observer. A second Dispose
                // does nothing.
                if (ReferenceEquals(observer, owned))
                    observer = null;
            }
        }
    }

    /// <summary>Atomic install: null (nothing changed) if an observer already exists.</summary>
    public static IDisposable Register(
        Action<string, Container, string, int, string> onEvent,
        Func<string, Action> onOperationScope,
        Func<Player, string, IReadOnlyList<Inventory>, bool, Action<Exception>> onCraft,
        Func<string, Player, float, (Action<IReadOnlyList<Container>, IReadOnlyList<(Container Chest, float Range)>>, Action<Exception>)?> onOperation)
    {
        lock (gate)
        {
            // A second observer is refused rather than replacing the first.
            if (observer != null)
                return null;
            observer = new Observer
            {
                OnEvent = onEvent,
                OnOperationScope = onOperationScope,
                OnCraft = onCraft,
                OnOperation = onOperation
            };
            return new Registration(observer);
        }
    }

    /// <summary>The patch groups reported so far, failed ones prefixed with "FAILED".</summary>
    public static string PatchOutcomes() => CompatibilityInstaller.Outcomes();

    /// <summary>Host-local access-settings description.</summary>
    public static Func<string> ChestSettingsSummary { get; internal set; }

    /// <summary>True when the given sync component last resolved as settled.</summary>
    public static Func<ZSyncTransform, bool> IsIdleSettled { get; internal set; }

    /// <summary>Returns the idle-sync switch plus the settled, skipped and
    /// checked counters.</summary>
    public static Func<(bool Active, int Settled, long Skipped, long Checked)> IdleSyncStats { get; internal set; }

    internal static void Emit(string kind, Container chest, string details = "", int severity = Info, string extra = "")
    {
        // Read the observer once so a Dispose on another thread between the check and the call
        // cannot null it mid-call. The observer read here may still receive this one event after
        // it was removed.
        var current = observer;
        if (current == null)
            return;
        Safe("CompatEvents.OnEvent", () => current.OnEvent(kind, chest, details, severity, extra));
    }

    internal static Action EnterScope(string operation)
    {
        var current = observer;
        if (current == null)
            return null;
        // A throwing scope opener yields null here, so the caller gets no closer, the same as with
        // no observer.
        var restore = Safe("CompatEvents.OnOperationScope", () => current.OnOperationScope(operation));
        return restore == null
            ? null
            : (() => Safe("CompatEvents.EndScope", restore));
    }

    /// <summary>Opens a craft context with the observer. Returns null when there
    /// is no observer or it opened nothing; otherwise a delegate that forwards
    /// the exception (or null) to the observer's end callback, with any fault
    /// in that callback contained.</summary>
    internal static Action<Exception> BeginCraft(Player player, string description, IReadOnlyList<Inventory> inventories, bool unmeasured)
    {
        var current = observer;
        if (current == null)
            return null;
        var end = Safe("CompatEvents.OnCraft", () => current.OnCraft(player, description, inventories, unmeasured));
        return end == null
            ? null
            : (exception => Safe("CompatEvents.EndCraft", () => end(exception)));
    }

    /// <summary>Opens a named operation with the observer. Returns null when
    /// there is no observer or it supplied no callbacks.</summary>
    internal static OperationHandle BeginOperation(string operation, Player player, float range)
    {
        var current = observer;
        if (current == null)
            return null;
        // This is null both when the observer returns null and when it throws, since Safe returns
        // default for the nullable tuple.
        var handle = Safe("CompatEvents.OnOperation", () => current.OnOperation(operation, player, range));
        return handle == null
            ? null
            : new OperationHandle(handle.Value.Item1, handle.Value.Item2);
    }

    /// <summary>
    /// Keeps the first 12 characters: a 40-character hash gives 12, and a 9-character one is
    /// returned whole. The hash must not be null.
    /// </summary>
    internal static string Short(string hash) => hash.Length <= 12 ? hash : hash[..12];

    private static void Safe(string site, Action call)
    {
        try { call(); }
        catch (Exception exception) { ReportFault(site, exception); }
    }

    private static T Safe<T>(string site, Func<T> call)
    {
        try
        {
            return call();
        }
        catch (Exception exception)
        {
            ReportFault(site, exception);
            // The default is null for every result type used here, which callers read as nothing
            // opened.
            return default;
        }
    }

    private static void ReportFault(string site, Exception error)
    {
        bool first;
        // Only the set update holds the lock. The Error callback runs outside it, so logging never
        // happens while gate is held.
        lock (gate) first = reportedFaults.Add(site);
        if (first)
            CompatibilityInstaller.Error(
                "CompatEvents observer fault in " + site + "; gameplay continues. " + error);
    }
}
