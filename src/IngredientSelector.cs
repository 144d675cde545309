namespace CrossModCompat;

/// <summary>How many of a chest's ingredients a craft may take.</summary>
internal static class IngredientSelector
{
    /// <summary>With leave-one on, one of each stack stays in the chest.</summary>
    internal static int Available(int count, bool leavingOne) => leavingOne ? System.Math.Max(0, count - 1) : count;
}
