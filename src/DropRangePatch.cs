using System.Reflection;

namespace CrossModCompat;

/// <summary>Keeps the range over which a sea or air creature's drops are scattered.</summary>
internal static class DropRangePatch
{
    internal static readonly PatchGroup SeaAnimals = new("DropRange.SeaAnimals");
    internal static readonly PatchGroup AirAnimals = new("DropRange.AirAnimals");

    internal static void PrepareSeaAnimals(Assembly? seaAnimals)
    {
        if (SeaAnimals.Installed || SeaAnimals.Absent(seaAnimals, "SeaAnimals")) return;
        SeaAnimals.Inactive("not yet supported");
    }

    internal static void PrepareAirAnimals(Assembly? airAnimals)
    {
        if (AirAnimals.Installed || AirAnimals.Absent(airAnimals, "AirAnimals")) return;
        AirAnimals.Inactive("not yet supported");
    }

    internal static void VerifySeaAnimals() => SeaAnimals.Confirm("sea creatures' drops scatter within their range.");

    internal static void VerifyAirAnimals() => AirAnimals.Confirm("air creatures' drops scatter within their range.");
}
