// Stand-in for HearthBelow (Azumatt.HearthBelow): a voxel zone's swap of its ground between the
// game's heightmap and HearthBelow's voxel mesh.
namespace HearthBelow.VoxelMagic
{
    public partial class VoxelZone
    {
        private bool voxelGround;

        /// <summary>Swaps the zone's ground between the heightmap and the voxel mesh.</summary>
        public void Swap() => voxelGround = !voxelGround;
    }
}
