/*
 * Checks the rendering integration groups among VPO, its indirect rendering add-on,
 * ValheimVisuals, ZenModLib, FarLands and SteadyFrame. Each test starts the harness with the mods
 * it needs, confirms the group logged APPLIED or a refusal, and then drives game objects in
 * memory. Static state is shared across tests, so tests set it deliberately before the start: the
 * ThreadedCollision config, PieceMaterialReplacer's replacement map, the clutter instance and the
 * camera. Several tests use reflection or Harmony's instruction readers to check a refusal when
 * the code a group matched has changed.
 */
extern alias lib;

using System.Linq;
using BepInEx.Logging;
using FarLands;
using IndirectRendering;
using UnityEngine;
using ValheimPerformanceOptimizations;
using ValheimPerformanceOptimizations.Patches.HeightmapGeneration;
using ValheimPerformanceOptimizations.Patches.IndirectRendering;
using ValheimVisuals;
using Xunit;
using Zen.FixVanilla;

namespace CrossModCompat.Tests;

public class RenderingTests
{
    private static void Applied(string group) => Assert.Contains(Harness.Lines(LogLevel.Info), l => l.StartsWith(group + ": APPLIED"));

    /// <summary>
    /// Places a heightmap at z 5000 with a chosen x, so tests can set one under the camera and
    /// another 32 units beside it.
    /// </summary>
    private static Heightmap Terrain(float x)
    {
        Heightmap heightmap = new GameObject("terrain").AddComponent<Heightmap>();
        heightmap.transform.position = new Vector3(x, 0f, 5000f);
        return heightmap;
    }

    [Fact]
    public void GrassWaitsUntilEveryHeightmapInRangeIsBaked()
    {
        // The grass group only becomes active with threaded collision on, as the next test shows,
        // so the config is set before the start.
        ValheimPerformanceOptimizationsPlugin.ThreadedCollision.Value = true;
        Harness.Start(("Vpo", ExpectedBuilds.Vpo));
        Applied("VPO.TerrainGrass");
        ClutterSystem clutter = ClutterSystem.instance = new GameObject("clutter").AddComponent<ClutterSystem>();
        (Player.m_localPlayer, GameCamera.m_freeFly, GameCamera.m_position) = (null, false, new Vector3(5000f, 0f, 5000f));
        Heightmap under = Terrain(5000f), beside = Terrain(5032f);
        under.RebuildCollisionMesh();
        MonoBehaviour.RunFrame();
        // VPO alone asks only about the heightmap under the camera; beside is in grass range too.
        Assert.False(clutter.IsHeightmapReady());
        // Rebuilding beside is not enough on its own: readiness shows only after the next frame.
        beside.RebuildCollisionMesh();
        Assert.False(clutter.IsHeightmapReady());
        MonoBehaviour.RunFrame();
        Assert.True(clutter.IsHeightmapReady());
        // The heightmaps are destroyed so later tests do not find them in range.
        Object.Destroy(under.gameObject);
        Object.Destroy(beside.gameObject);
    }

    [Fact]
    public void GrassGroupIsInactiveAndResetWithoutThreadedCollision()
    {
        ValheimPerformanceOptimizationsPlugin.ThreadedCollision.Value = false;
        // The finally restores the static config even if the start throws, so other tests keep
        // threaded collision on.
        try { Harness.Start(("Vpo", ExpectedBuilds.Vpo)); }
        finally { ValheimPerformanceOptimizationsPlugin.ThreadedCollision.Value = true; }
        Assert.Contains("VPO.TerrainGrass: VPO threaded terrain collision is inactive; inactive.", Harness.Lines(LogLevel.Info));
        // No patch left on VPO's IsHeightmapReady shows that the inactive group reset its state.
        Assert.Empty(Guard.All(HarmonyLib.Harmony.GetPatchInfo(typeof(ThreadedHeightmapCollisionBakePatch).GetMethod("IsHeightmapReady"))));
    }

    [Fact]
    public void VpoCopyGetsItsSourcesNormalStrength()
    {
        // Clears copies left by other tests, which would otherwise trip the refusal for copies
        // that already exist at start.
        PieceMaterialReplacer.ReplacementByMaterial.Clear();
        Harness.Start(("Vpo", ExpectedBuilds.Vpo), ("ValheimVisuals", ExpectedBuilds.Visuals));
        Applied("VPO.Materials");
        Material piece = new(new Shader { name = "Custom/Piece" });
        piece.SetFloat(Materials.Bump, 0.7f);
        Materials.Track(piece);
        Assert.True(PieceMaterialReplacer.TryCreate(piece, out Material copy));
        MonoBehaviour.RunFrame();
        // Expected strength is the source's 0.7 scaled by the configured NormalStrength; after one
        // frame both the source and the VPO copy must carry it.
        float scaled = 0.7f * ValheimVisualsPlugin.NormalStrength.Value;
        Assert.Equal(scaled, piece.GetFloat(Materials.Bump));
        Assert.Equal(scaled, copy.GetFloat(Materials.Bump));
    }

    [Fact]
    public void VpoCopiesMadeBeforeLoadingAreRefusedAndNoShaderNameIsAdded()
    {
        // Making a copy before the start leaves VPO copies in place, which the group must refuse;
        // the refusal also keeps VPO/Piece out of NormalMapped while Custom/Piece stays.
        PieceMaterialReplacer.TryCreate(new Material(new Shader { name = "Standard" }), out _);
        Harness.Start(("Vpo", ExpectedBuilds.Vpo), ("ValheimVisuals", ExpectedBuilds.Visuals));
        Assert.Contains(Harness.Lines(LogLevel.Error), l => l.StartsWith("VPO.Materials: NOT APPLIED")
            && l.Contains("VPO material copies already exist before the integration loaded."));
        Assert.False(GameShaders.NormalMapped.Contains(new Shader { name = "VPO/Piece" }));
        Assert.True(GameShaders.NormalMapped.Contains(new Shader { name = "Custom/Piece" }));
    }

    [Fact]
    public void ZensAnimationFixReachesTheVpoCache()
    {
        // VPO loads first, so without the group its cache would run before Zen's change.
        Harness.Start(("Vpo", ExpectedBuilds.Vpo), ("ZenModLib", ExpectedBuilds.ZenModLib));
        Applied("VPO.Animation");
        ZSyncAnimation animation = new GameObject("animated").AddComponent<ZSyncAnimation>();
        // While attacking, a request to block must be stored as false.
        animation.SetBool(FixExploitAttackAnim.Attacking, true);
        animation.SetBool(FixExploitAttackAnim.Blocking, true);
        Assert.False(animation.m_bools[FixExploitAttackAnim.Blocking]);
        // After the attack ends, the same block request is kept.
        animation.SetBool(FixExploitAttackAnim.Attacking, false);
        animation.SetBool(FixExploitAttackAnim.Blocking, true);
        Assert.True(animation.m_bools[FixExploitAttackAnim.Blocking]);
    }

    private static (VPOBatchedPrefab Batch, MeshRenderer Renderer, IndirectInstance Instance) FarLandsPiece()
    {
        // Starts all three mods, then builds a root carrying VPOBatchedPrefab whose single
        // indirect instance shares a child object with the returned renderer.
        Harness.Start(("FarLands", ExpectedBuilds.FarLands), ("Vpo", ExpectedBuilds.Vpo), ("VpoIndirect", ExpectedBuilds.VpoIndirect));
        GameObject root = new("piece"), mesh = new("mesh");
        mesh.transform.SetParent(root.transform);
        VPOBatchedPrefab batch = root.AddComponent<VPOBatchedPrefab>();
        IndirectInstance instance = mesh.AddComponent<IndirectInstance>();
        batch.instances = [instance];
        return (batch, mesh.AddComponent<MeshRenderer>(), instance);
    }

    [Fact]
    public void FarLandsVisibilityLodsAndMaterialsFollowVpo()
    {
        var (batch, renderer, instance) = FarLandsPiece();
        Applied("FarLands.Rendering");
        PieceHider.Zone zone = new();
        PieceHider.SwitchOff(renderer, zone);
        // Resuming indirect rendering must not re-enable an instance whose renderer was switched
        // off.
        batch.ResumeIndirectRendering();
        Assert.True(renderer.forceRenderingOff);
        Assert.False(instance.enabled);
        // Restoring returns true and brings the indirect instance back.
        Assert.True(PieceHider.RestoreSome(zone));
        Assert.True(instance.enabled);
        // In fallback the renderer draws by itself, so restoring clears forceRenderingOff and
        // leaves the instance disabled.
        batch.fallback = true;
        PieceHider.SwitchOff(renderer, zone);
        PieceHider.RestoreSome(zone);
        Assert.False(renderer.forceRenderingOff);
        Assert.False(instance.enabled);

        LODGroup lods = batch.gameObject.AddComponent<LODGroup>();
        lods.SetLODs([new LOD(0.5f, [renderer]), new LOD(0.1f, [renderer])]);
        // Setting the LOD level must pass the adjusted ranges 0.25 and 0.125 to the indirect
        // instance.
        GameLods.Set(batch.gameObject, 1);
        Assert.Equal([0.25f, 0.125f], instance.lodRanges);

        Material rock = new(new Shader { name = "Custom/StaticRock" });
        Assert.True(PieceMaterialReplacer.TryCreate(rock, out Material copy));
        (renderer.sharedMaterials, renderer.bounds) = ([copy], new Bounds(Vector3.zero, new Vector3(2f, 5f, 2f)));
        // FarLands must see through the VPO copy to the source rock material, give both the same
        // far materials, and treat 2 by 5 by 2 bounds as a big rock.
        Assert.Same(rock, GameLooks.Materials(batch.gameObject, renderer, true).Single());
        Assert.Equal(FarPieceMaterials.Of(rock), FarPieceMaterials.Of(copy));
        Assert.True(RockTypes.IsBigRock(renderer));
    }

    [Fact]
    public void AForeignHideShapeIsRefusedAndHiddenInstancesComeBack()
    {
        var (_, renderer, instance) = FarLandsPiece();
        PieceHider.SwitchOff(renderer, new PieceHider.Zone());
        Assert.False(instance.enabled);
        var switchOff = typeof(PieceHider).GetMethod(nameof(PieceHider.SwitchOff));
        // RestoreSome's instructions contain no visibility setter, so RewriteHide must return them
        // unchanged and log that the group withdrew.
        var foreign = lib::HarmonyLib.PatchProcessor.GetOriginalInstructions(typeof(PieceHider).GetMethod(nameof(PieceHider.RestoreSome)));
        Assert.Equal(foreign, FarLandsRenderingPatch.RewriteHide(foreign, switchOff));
        Assert.Contains("FarLands.Rendering: NO LONGER APPLIED; the native visibility setter changed; original behavior retained.", Harness.Lines(LogLevel.Error));
        // One frame after the withdrawal, the instance hidden earlier is enabled again.
        MonoBehaviour.RunFrame();
        Assert.True(instance.enabled);
    }

    [Fact]
    public void VpoSupportThrottleSitsOutForSteadyFrame()
    {
        Harness.Start(("SteadyFrame", ExpectedBuilds.SteadyFrame), ("Vpo", ExpectedBuilds.Vpo));
        Applied("Rendering.StructureSupport");
        WearNTear piece = new GameObject("wall").AddComponent<WearNTear>();
        piece.m_grounded = true;
        piece.UpdateSupport();
        // A grounded piece gets its full support.
        Assert.Equal(piece.m_maxSupport, piece.m_support);
        piece.m_grounded = false;
        // Within VPO's one-second throttle: the update still runs.
        MonoBehaviour.RunFrame();
        piece.UpdateSupport();
        // Ungrounding drops the support to 0 on the very next update, so VPO's throttle does not
        // delay it when SteadyFrame is present.
        Assert.Equal(0f, piece.m_support);
    }
}
