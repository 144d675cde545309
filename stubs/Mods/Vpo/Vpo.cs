// Stand-in for Valheim Performance Optimizations (dev.ontrigger.vpo): threaded terrain collision
// bakes and its own readiness answer for grass, an animator parameter cache, a structural support
// throttle, and indirect rendering (batches of instances, LOD ranges, replacement piece materials).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using IndirectRendering;
using UnityEngine;
using ValheimPerformanceOptimizations.Patches;
using ValheimPerformanceOptimizations.Patches.HeightmapGeneration;

namespace ValheimPerformanceOptimizations
{
    [BepInPlugin("dev.ontrigger.vpo", "ValheimPerformanceOptimizations", "0.7.9")]
    public class ValheimPerformanceOptimizationsPlugin : BaseUnityPlugin
    {
        /// <summary>Kept in a static file: like the config file on disk, it outlives one plug-in instance.</summary>
        public static readonly ConfigFile Settings = new("dev.ontrigger.vpo.cfg", true);
        public static readonly ConfigEntry<bool> ThreadedCollision =
            Settings.Bind("Terrain", "Threaded collision", true, "Bake terrain collision off the main thread.");

        private void Awake()
        {
            Harmony harmony = new("dev.ontrigger.vpo");
            if (ThreadedCollision.Value)
            {
                Patch(harmony, typeof(Heightmap), "RebuildCollisionMesh", typeof(ThreadedHeightmapCollisionBakePatch), "RebuildCollisionMeshPatch", true);
                Patch(harmony, typeof(ClutterSystem), "IsHeightmapReady", typeof(ThreadedHeightmapCollisionBakePatch), "IsHeightmapReadyPatch", false);
            }
            Patch(harmony, typeof(ZSyncAnimation), "SetBool", typeof(AnimatorParameterCachePatch), "SetBoolPrefix", true);
            Patch(harmony, typeof(WearNTear), "UpdateSupport", typeof(WearNTearSupportPatch), "UpdateSupportPrefix", true);
        }

        private static void Patch(Harmony harmony, System.Type type, string name, System.Type patches, string hook, bool prefix)
        {
            HarmonyMethod method = new(AccessTools.Method(patches, hook));
            harmony.Patch(AccessTools.Method(type, name), prefix: prefix ? method : null, postfix: prefix ? null : method);
        }

        /// <summary>Picks up finished bakes on the main thread.</summary>
        private void Update() => ThreadedHeightmapCollisionBakePatch.PickUpBakes();
    }
}

namespace ValheimPerformanceOptimizations.Patches.HeightmapGeneration
{
    public static class ThreadedHeightmapCollisionBakePatch
    {
        /// <summary>Each heightmap VPO took a rebuild of, and whether its bake is done.</summary>
        public static readonly Dictionary<Heightmap, bool> HeightmapFinished = new();
        private static readonly Queue<Heightmap> baking = new();

        /// <summary>Takes the game's rebuild: the heightmap is no longer dirty and bakes on a worker (here, until the next frame).</summary>
        public static bool RebuildCollisionMeshPatch(Heightmap __instance)
        {
            __instance.m_collisionDirty = false;
            HeightmapFinished[__instance] = false;
            baking.Enqueue(__instance);
            return false;
        }

        public static void PickUpBakes()
        {
            while (baking.Count > 0)
                if (baking.Dequeue() is { } heightmap && heightmap) HeightmapFinished[heightmap] = true;
        }

        /// <summary>Ready unless a heightmap under the position has a bake in flight.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsHeightmapReady(Vector3 position) =>
            !Heightmap.GetAllHeightmaps().Any(h => h.IsPointInside(position) && HeightmapFinished.TryGetValue(h, out bool done) && !done);

        /// <summary>The game's dirty flags say nothing of bakes in flight, so VPO answers instead.</summary>
        public static void IsHeightmapReadyPatch(ClutterSystem __instance, ref bool __result) =>
            __result = IsHeightmapReady(GameCamera.m_position);
    }
}

namespace ValheimPerformanceOptimizations.Patches
{
    /// <summary>Skips an animator bool that already has the value last sent.</summary>
    public static class AnimatorParameterCachePatch
    {
        private static readonly Dictionary<(ZSyncAnimation, int), bool> sent = new();

        public static bool SetBoolPrefix(ZSyncAnimation __instance, int hash, bool value)
        {
            if (sent.TryGetValue((__instance, hash), out bool last) && last == value) return false;
            sent[(__instance, hash)] = value;
            return true;
        }
    }

    /// <summary>Recomputes a piece's support at most once a second.</summary>
    public static class WearNTearSupportPatch
    {
        public const float Interval = 1f;
        private static readonly Dictionary<WearNTear, float> last = new();

        public static bool UpdateSupportPrefix(WearNTear __instance)
        {
            if (last.TryGetValue(__instance, out float time) && Time.time - time < Interval) return false;
            last[__instance] = Time.time;
            return true;
        }
    }
}

namespace ValheimPerformanceOptimizations.Patches.IndirectRendering
{
    /// <summary>A batch drawing its pieces through indirect instances, or through the engine's renderers in fallback.</summary>
    public class VPOBatchedPrefab : MonoBehaviour
    {
        public IndirectInstance[] instances = System.Array.Empty<IndirectInstance>();
        public bool fallback;

        public void ResumeIndirectRendering()
        {
            foreach (IndirectInstance instance in instances) instance.enabled = !fallback;
        }
    }

    public static class LodRanges
    {
        /// <summary>Copies the root's LOD transitions to every indirect instance under it.</summary>
        public static void Assign(GameObject root)
        {
            float[] ranges = root.GetComponent<LODGroup>() is { } group ? group.GetLODs().Select(l => l.screenRelativeTransitionHeight).ToArray() : System.Array.Empty<float>();
            foreach (IndirectInstance instance in root.GetComponentsInChildren<IndirectInstance>(true)) instance.lodRanges = ranges;
        }
    }

    public static class PieceMaterialReplacer
    {
        /// <summary>Each original material and the copy VPO draws instead.</summary>
        public static readonly Dictionary<Material, Material> ReplacementByMaterial = new();
        private static readonly Dictionary<string, Shader> shaders = new();
        private static readonly string[] replaced = { "Custom/Piece", "Custom/StaticRock", "Custom/Vegetation", "Custom/Creature", "Standard" };

        /// <summary>A copy with VPO's shader for a material whose shader VPO replaces; otherwise the material itself.</summary>
        public static bool TryCreate(Material source, out Material replacement)
        {
            replacement = source;
            if (source == null || source.shader == null || !replaced.Contains(source.shader.name)) return false;
            if (!ReplacementByMaterial.TryGetValue(source, out replacement))
            {
                string name = "VPO/" + source.shader.name.Split('/').Last();
                if (!shaders.TryGetValue(name, out Shader shader)) shaders[name] = shader = new Shader { name = name };
                ReplacementByMaterial[source] = replacement = new Material(source) { shader = shader };
            }
            return true;
        }
    }
}
