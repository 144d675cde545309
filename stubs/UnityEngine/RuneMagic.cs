// Stand-in for the engine: the material colour that RuneMagic's sprite fade writes.
namespace UnityEngine
{
    public partial class Material
    {
        public Color color { get; set; } = new(1f, 1f, 1f);
    }
}
