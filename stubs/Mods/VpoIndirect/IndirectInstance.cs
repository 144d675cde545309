// Stand-in for VPO's IndirectRendering assembly (Valheim Performance Optimizations' second
// assembly): one instanced draw of a piece's renderer, with the LOD ranges it draws at.
using UnityEngine;

namespace IndirectRendering
{
    public class IndirectInstance : MonoBehaviour
    {
        public float[] lodRanges = System.Array.Empty<float>();
    }
}
