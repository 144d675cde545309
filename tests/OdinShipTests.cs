/*
 * Covers the OdinShip groups, which suppress hotkeys while typing, let a player fish from a ship
 * seat, and strip terrain modifiers from the ship construction piece while its supports collide,
 * and checks that a changed build or an altered piece is refused. PieceManager's static
 * registeredPieces is cleared before every start, because ShipConstruction takes the single
 * registered piece and leftovers from earlier tests would break that. RegisterInStart decides when
 * OdinShip registers the piece, and the construction test runs under both settings.
 * PathsAndAnimalsTests covers fishing from a seat, UsefulPaths together with ImpactfulSkills, and
 * the drop positions of sea and air creatures.
 */
using System.Linq;
using BepInEx.Logging;
using PieceManager;
using UnityEngine;
using Xunit;

namespace CrossModCompat.Tests;

public class OdinShipTests
{
    /// <summary>
    /// Single throws when no piece or more than one piece is registered, which is why every start
    /// clears the list first.
    /// </summary>
    private static GameObject ShipConstruction() => BuildPiece.registeredPieces.Single().Prefab;

    private static void Start(bool late)
    {
        BuildPiece.registeredPieces.Clear();
        OdinShip.OdinShipPlugin.RegisterInStart = late;
        Harness.Start(("OdinShip", ExpectedBuilds.OdinShip));
    }

    [Fact]
    public void OdinShipsHotkeysDoNothingWhileThePlayerTypes()
    {
        Start(false);
        Assert.Contains("OdinShip.Core", Harness.Outcomes.Split(", "));
        Assert.Contains("OdinShip.Input", Harness.Outcomes.Split(", "));
        Player player = Player.m_localPlayer = new GameObject("player").AddComponent<Player>();
        TextInput.instance = new GameObject("text").AddComponent<TextInput>();
        // A visible TextInput stands for the player typing; G and T are held through the static
        // pressed set.
        TextInput.instance.m_visible = true;
        Input.pressed.UnionWith([KeyCode.G, KeyCode.T]);
        int changes = OdinShip.ShipCustomizationPatch.Changes;
        bool automatic = OdinShip.TurretModePatch.Automatic;
        MonoBehaviour.RunFrame();
        // While typing, a frame with both keys held must leave the customization counter and the
        // turret mode untouched.
        Assert.Equal((changes, automatic), (OdinShip.ShipCustomizationPatch.Changes, OdinShip.TurretModePatch.Automatic));
        TextInput.instance.m_visible = false;
        MonoBehaviour.RunFrame();
        // Once typing ends, the same held keys count one customization change and flip the turret
        // mode.
        Assert.Equal((changes + 1, !automatic), (OdinShip.ShipCustomizationPatch.Changes, OdinShip.TurretModePatch.Automatic));
        // Input.pressed and the local player are static, so they are cleared here to keep the keys
        // and the player out of later tests.
        Input.pressed.Clear();
        Object.DestroyImmediate(player.gameObject);
    }

    [Fact]
    public void ShipConstructionLosesItsTerrainModifiersAndItsSupportsCollide()
    {
        // Runs the same checks for both registration timings, so the cleanup must hold whether the
        // piece is registered early or late.
        foreach (bool late in new[] { false, true })
        {
            Start(late);
            Assert.Contains("OdinShip.Construction", Harness.Outcomes.Split(", "));
            GameObject prefab = ShipConstruction();
            Assert.Empty(prefab.GetComponentsInChildren<TerrainModifier>(true));
            BoxCollider[] boxes = prefab.transform.Find("ToHide").GetComponentsInChildren<BoxCollider>(true);
            // Seven box colliders under ToHide, counted including inactive ones, and the pole
            // named wood_pole (3) must have a collider 0.2 by 4 by 0.2.
            Assert.Equal(7, boxes.Length);
            Assert.Equal(new Vector3(0.2f, 4f, 0.2f), boxes.Single(b => b.name == "wood_pole (3)").size);
        }
    }

    [Fact]
    public void AnOdinShipBuildThatChangedIsRefusedByEveryOdinShipGroup()
    {
        BuildPiece.registeredPieces.Clear();
        OdinShip.OdinShipPlugin.RegisterInStart = false;
        // A null expected build means the running OdinShip does not match, so all four groups must
        // refuse, and the piece keeps its 4 terrain modifiers.
        Harness.Start(("OdinShip", null));
        foreach (string group in new[] { "Core", "Input", "Fish", "Construction" })
            Assert.Contains(Harness.Lines(LogLevel.Error), l => l.StartsWith($"OdinShip.{group}: NOT APPLIED") && l.Contains("OdinShip build changed"));
        Assert.Equal(4, ShipConstruction().GetComponentsInChildren<TerrainModifier>(true).Length);
    }

    [Fact]
    public void AShipConstructionThatDiffersIsLeftUnchanged()
    {
        BuildPiece.registeredPieces.Clear();
        OdinShip.OdinShipPlugin.RegisterInStart = true;
        GameObject prefab = OdinShip.OdinShipPlugin.ShipConstruction();
        // Removing the fourth child of level takes one terrain modifier away, leaving 3, so the
        // piece no longer has the modifiers the group expects.
        Object.DestroyImmediate(prefab.transform.Find("level").GetChild(3).gameObject);
        new BuildPiece(prefab);
        Harness.Start(("OdinShip", ExpectedBuilds.OdinShip));
        Assert.Contains("FAILED OdinShip.Construction", Harness.Outcomes);
        Assert.Contains(Harness.Lines(LogLevel.Error), l => l.StartsWith("OdinShip.Construction: NOT APPLIED") && l.Contains("terrain modifiers differ"));
        Assert.Equal(3, prefab.GetComponentsInChildren<TerrainModifier>(true).Length);
        // Only active colliders are searched here, so no wood_pole collider means the supports
        // were not enabled.
        Assert.Empty(prefab.GetComponentsInChildren<BoxCollider>().Where(b => b.name.StartsWith("wood_pole")));
    }
}

public class PathsAndAnimalsTests
{
    [Fact]
    public void APlayerSeatedOnAnOdinShipKeepsFishing()
    {
        Harness.Start(("OdinShip", ExpectedBuilds.OdinShip));
        Assert.Contains("OdinShip.Fish", Harness.Outcomes.Split(", "));
        Player player = new GameObject("fisher").AddComponent<Player>();
        // The player is attached to a chair that has no ship above it, so the first float must be
        // gone after one frame.
        player.m_attached = true;
        player.m_attachPoint = new GameObject("chair").transform;
        FishingFloat ashore = new GameObject("float").AddComponent<FishingFloat>();
        ashore.m_owner = player;
        MonoBehaviour.RunFrame();
        // Unity's bool conversion is false for a destroyed object.
        Assert.False(ashore);
        GameObject ship = new("OdinShip_Drakkar");
        ship.AddComponent<OdinShip.ShipSeat>();
        // Moving the chair under an object carrying ShipSeat puts the seat on an OdinShip, so the
        // second float must survive the frame.
        player.m_attachPoint.SetParent(ship.transform);
        FishingFloat aboard = new GameObject("float").AddComponent<FishingFloat>();
        aboard.m_owner = player;
        MonoBehaviour.RunFrame();
        Assert.True(aboard);
        Object.DestroyImmediate(ship);
        Object.DestroyImmediate(aboard.gameObject);
        Object.DestroyImmediate(player.gameObject);
    }

    [Fact]
    public void ThePathEffectIsGivenOnceAndACartKeepsBothLightenings()
    {
        Harness.Start(("UsefulPaths", ExpectedBuilds.UsefulPaths), ("ImpactfulSkills", ExpectedBuilds.ImpactfulSkills));
        Assert.Contains("UsefulPaths.Effects", Harness.Outcomes.Split(", "));
        Assert.Contains("UsefulPaths.Cart", Harness.Outcomes.Split(", "));
        Player player = new GameObject("walker").AddComponent<Player>();
        player.m_groundMaterial = "Paved";
        player.m_skillFactors[Skills.SkillType.Run] = 1f;
        Vagon cart = new GameObject("cart").AddComponent<Vagon>();
        cart.m_puller = player;
        // Three frames on Paved with a cart being pulled; Single proves the two mods did not add
        // the path effect twice.
        for (int i = 0; i < 3; i++) MonoBehaviour.RunFrame();
        Assert.True(player.GetSEMan().m_statusEffects.Single().m_time > 0f);
        Assert.Equal(5f, cart.m_mass);
        player.m_groundMaterial = "Grass";
        MonoBehaviour.RunFrame();
        // Leaving the paved ground removes the effect within one frame.
        Assert.Empty(player.GetSEMan().m_statusEffects);
        Object.DestroyImmediate(cart.gameObject);
        Object.DestroyImmediate(player.gameObject);
    }

    [Fact]
    public void SeaAndAirCreaturesDropsLandTogether()
    {
        Harness.Start(("SeaAnimals", ExpectedBuilds.SeaAnimals), ("AirAnimals", ExpectedBuilds.AirAnimals));
        Assert.Contains("DropRange.SeaAnimals", Harness.Outcomes.Split(", "));
        Assert.Contains("DropRange.AirAnimals", Harness.Outcomes.Split(", "));
        // Each creature type is tested on a fresh body that carries a Trophy and a Meat drop.
        foreach (System.Type creature in new[] { typeof(SeaAnimals.SeaCreature), typeof(AirAnimals.AirCreature) })
        {
            GameObject body = new("creature");
            body.AddComponent(creature);
            CharacterDrop drop = body.AddComponent<CharacterDrop>();
            drop.m_drops.AddRange([new GameObject("Trophy"), new GameObject("Meat")]);
            // OnDeath is private, so it is called through reflection; s_lastDropped is the static
            // list the check reads afterwards.
            typeof(CharacterDrop).GetMethod("OnDeath", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(drop, null);
            // Every drop must land 0.5 from the body, compared to 3 decimal places.
            Assert.All(CharacterDrop.s_lastDropped, item => Assert.Equal(0.5f, Vector3.Distance(item.transform.position, body.transform.position), 3));
            Object.DestroyImmediate(body);
        }
    }
}
