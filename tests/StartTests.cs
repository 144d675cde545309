/*
 * Starts the harness with different sets of other mods, then checks the logged lines and the
 * outcome summary to see which compatibility groups activate, stay inactive or are refused.
 */
using System.Linq;
using BepInEx.Logging;
using Xunit;

namespace CrossModCompat.Tests;

public class StartTests
{
    [Fact]
    public void WithNoOtherModEachGroupThatNeedsOneIsInactive()
    {
        Harness.Start();
        // Only Info lines ending in the inactive suffix are counted. Exactly 50 groups must report
        // that, and no Error line may mention absence.
        string[] absent = Harness.Lines(LogLevel.Info).Where(l => l.EndsWith(" absent; inactive.")).ToArray();
        Assert.Contains("Map.Session: BetterMap absent; inactive.", absent);
        Assert.Contains("NoSmokeStayLit.Controls: NoSmokeStayLit absent; inactive.", absent);
        Assert.Equal(50, absent.Length);
        Assert.DoesNotContain(Harness.Lines(LogLevel.Error), l => l.Contains("absent"));
    }

    [Fact]
    public void WithDeepNorthCompatNothingIsInstalled()
    {
        // With DeepNorthCompat loaded, only its conflict error is logged, with no Info lines and
        // no outcomes.
        Harness.Start(("DeepNorthCompat", null));
        Assert.Equal([CompatibilityInstaller.DeepNorthCompatConflict], Harness.Lines(LogLevel.Error));
        Assert.Empty(Harness.Lines(LogLevel.Info));
        Assert.Equal("", Harness.Outcomes);
    }

    [Fact]
    public void AModWhoseBuildIsNotRecordedIsRefused()
    {
        // A null build counts as unrecorded, so the group logs NOT APPLIED and is listed as
        // FAILED.
        Harness.Start(("NoSmokeStayLit", null));
        Assert.Contains(Harness.Lines(LogLevel.Error), l => l.StartsWith("NoSmokeStayLit.Controls: NOT APPLIED") && l.Contains("NoSmokeStayLit build changed"));
        Assert.Contains("FAILED NoSmokeStayLit.Controls", Harness.Outcomes);
    }
}
