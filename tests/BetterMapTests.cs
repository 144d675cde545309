using System.Linq;
using BepInEx.Logging;
using Xunit;
using Xunit.Abstractions;

namespace CrossModCompat.Tests;

public class BetterMapTests(ITestOutputHelper output)
{
    [Fact]
    public void Probe()
    {
        Harness.Start(("BetterMap", ExpectedBuilds.BetterMap), ("CartographySkill", ExpectedBuilds.Cartography));
        foreach (var l in Harness.Log.Where(l => l.Message.Contains("Map."))) output.WriteLine(l.Level + " " + l.Message);
        output.WriteLine(Harness.Outcomes);
    }
}
