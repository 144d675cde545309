// Stand-in for Multi User Chest (com.maxsch.valheim.MultiUserChest): several users may hold one chest
// at once, and a chest changed while others hold it is refreshed for them.
using BepInEx;

namespace MultiUserChest
{
    [BepInPlugin("com.maxsch.valheim.MultiUserChest", "MultiUserChest", "0.6.2")]
    public class Plugin : BaseUnityPlugin { }

    public static class InventoryHandler
    {
        /// <summary>Writes a held chest's current items where its other users read them.</summary>
        public static void RefreshContainer(Container container)
        {
            if (container.IsInUse()) container.Save();
        }
    }
}
