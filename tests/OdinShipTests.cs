using System.Linq;
using BepInEx.Logging;
using PieceManager;
using UnityEngine;
using Xunit;

namespace CrossModCompat.Tests;

public class OdinShipTests
{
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
        TextInput.instance.m_visible = true;
        Input.pressed.UnionWith([KeyCode.G, KeyCode.T]);
        int changes = OdinShip.ShipCustomizationPatch.Changes;
        bool automatic = OdinShip.TurretModePatch.Automatic;
        MonoBehaviour.RunFrame();
        Assert.Equal((changes, automatic), (OdinShip.ShipCustomizationPatch.Changes, OdinShip.TurretModePatch.Automatic));
        TextInput.instance.m_visible = false;
        MonoBehaviour.RunFrame();
        Assert.Equal((changes + 1, !automatic), (OdinShip.ShipCustomizationPatch.Changes, OdinShip.TurretModePatch.Automatic));
        Input.pressed.Clear();
        Object.DestroyImmediate(player.gameObject);
    }

    [Fact]
    public void ShipConstructionLosesItsTerrainModifiersAndItsSupportsCollide()
    {
        foreach (bool late in new[] { false, true })
        {
            Start(late);
            Assert.Contains("OdinShip.Construction", Harness.Outcomes.Split(", "));
            GameObject prefab = ShipConstruction();
            Assert.Empty(prefab.GetComponentsInChildren<TerrainModifier>(true));
            BoxCollider[] boxes = prefab.transform.Find("ToHide").GetComponentsInChildren<BoxCollider>(true);
            Assert.Equal(7, boxes.Length);
            Assert.Equal(new Vector3(0.2f, 4f, 0.2f), boxes.Single(b => b.name == "wood_pole (3)").size);
        }
    }

    [Fact]
    public void AShipConstructionThatDiffersIsLeftUnchanged()
    {
        BuildPiece.registeredPieces.Clear();
        OdinShip.OdinShipPlugin.RegisterInStart = true;
        GameObject prefab = OdinShip.OdinShipPlugin.ShipConstruction();
        Object.DestroyImmediate(prefab.transform.Find("level").GetChild(3).gameObject);
        new BuildPiece(prefab);
        Harness.Start(("OdinShip", ExpectedBuilds.OdinShip));
        Assert.Contains("FAILED OdinShip.Construction", Harness.Outcomes);
        Assert.Contains(Harness.Lines(LogLevel.Error), l => l.StartsWith("OdinShip.Construction: NOT APPLIED") && l.Contains("terrain modifiers differ"));
        Assert.Equal(3, prefab.GetComponentsInChildren<TerrainModifier>(true).Length);
        Assert.Empty(prefab.GetComponentsInChildren<BoxCollider>().Where(b => b.name.StartsWith("wood_pole")));
    }
}
