// Stand-in for the engine (UnityEngine), rendering area: material float properties, object
// instance ids, and LOD groups with their levels.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public partial class Object
    {
        /// <summary>
        /// Unlike the engine, whose instance ids are unique among live objects, this stub uses the
        /// runtime hash code, which two objects can share.
        /// </summary>
        public int GetInstanceID() => RuntimeHelpers.GetHashCode(this);
    }

    public partial class Material
    {
        private readonly Dictionary<string, float> floats = new();
        public float GetFloat(string name) => floats.TryGetValue(name, out float value) ? value : 0f;
        public void SetFloat(string name, float value) => floats[name] = value;
    }

    public partial struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public partial class LODGroup : Component
    {
        private LOD[] lods = System.Array.Empty<LOD>();
        public int lodCount => lods.Length;
        public LOD[] GetLODs() => lods.ToArray();
        public void SetLODs(LOD[] value) => lods = value.ToArray();
    }
}
