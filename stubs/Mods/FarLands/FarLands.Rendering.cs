// Stand-in for FarLands (ru.ivest.farlands), rendering: hiding pieces in zones it draws from afar
// and showing them again, LOD transitions per detail level, and the materials of far pieces.
// RockTypes and TreeTypes, whose checks are compiler-made lambdas, are in FarLands.Rendering.il.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FarLands
{
    public static class PieceHider
    {
        public const int RestorePerFrame = 16;
        private static readonly List<Zone> zones = new();

        public class Zone
        {
            public readonly List<Renderer> hidden = new();
        }

        public static void SwitchOff(Renderer renderer, Zone zone)
        {
            renderer.forceRenderingOff = true;
            zone.hidden.Add(renderer);
            if (!zones.Contains(zone)) zones.Add(zone);
        }

        /// <summary>Shows up to RestorePerFrame of the zone's hidden renderers; true once none is left.</summary>
        public static bool RestoreSome(Zone zone)
        {
            for (int n = 0; n < RestorePerFrame && zone.hidden.Count > 0; n++)
            {
                Renderer renderer = zone.hidden[^1];
                zone.hidden.RemoveAt(zone.hidden.Count - 1);
                if (renderer != null) renderer.forceRenderingOff = false;
            }
            if (zone.hidden.Count > 0) return false;
            zones.Remove(zone);
            return true;
        }

        public static void RestoreAll()
        {
            foreach (Renderer renderer in zones.SelectMany(z => z.hidden))
                if (renderer != null) renderer.forceRenderingOff = false;
            foreach (Zone zone in zones) zone.hidden.Clear();
            zones.Clear();
        }
    }

    public static class GameLods
    {
        /// <summary>Sets a piece's LOD transitions for a detail level: each level halves them.</summary>
        public static void Set(GameObject root, int level)
        {
            if (root.GetComponent<LODGroup>() is not { } group) return;
            LOD[] lods = group.GetLODs();
            for (int i = 0; i < lods.Length; i++) lods[i].screenRelativeTransitionHeight = 0.5f / (1 << (i + level));
            group.SetLODs(lods);
        }
    }

    public static class GameLooks
    {
        /// <summary>The materials a piece is drawn with from afar: its renderer's (or else its first renderer's), without empty slots.</summary>
        public static Material[] Materials(GameObject piece, MeshRenderer renderer, bool distinct)
        {
            IEnumerable<Material> materials = (renderer ?? piece.GetComponentInChildren<MeshRenderer>()).sharedMaterials.Where(m => m != null);
            return (distinct ? materials.Distinct() : materials).ToArray();
        }
    }

    public static class FarPieceMaterials
    {
        private static readonly Dictionary<Material, (Material, int)> made = new();

        /// <summary>The far material standing for a piece material, and its slot in the far atlas: one for each source.</summary>
        public static (Material, int) Of(Material material)
        {
            if (!made.TryGetValue(material, out var far))
                made[material] = far = (new Material(material) { name = material.name + " (far)" }, made.Count);
            return far;
        }
    }
}
