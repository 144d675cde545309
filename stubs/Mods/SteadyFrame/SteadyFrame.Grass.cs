// Stand-in for SteadyFrame (ru.ivest.steadyframe): its shared GPU grass code, which decides whether
// the ground under the grass is another mod's build (FarLands carries the same class).
namespace ValheimMods.Shared
{
    public static class GpuGrass
    {
        /// <summary>
        /// True when no game heightmap lies within grass distance of the camera: the ground there is
        /// another mod's build, so grass is placed on its colliders.
        /// </summary>
        public static bool ForeignBuild(ClutterSystem clutter)
        {
            foreach (Heightmap map in Heightmap.GetAllHeightmaps())
                if (map.IsPointInside(GameCamera.m_position, clutter.m_distance)) return false;
            return true;
        }
    }
}
