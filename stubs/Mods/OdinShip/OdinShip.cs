// Stand-in for OdinShip (marlthon.OdinShip): its player hotkeys for ship customisation and turret
// mode (postfixes on Player.Update under its Harmony id), and its piece registry (PieceManager's
// BuildPiece) holding the ShipConstruction piece, a decorative hull on poles whose "level" child
// carries four terrain modifiers.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace OdinShip
{
    [BepInPlugin("marlthon.OdinShip", "OdinShip", "1.0.0")]
    public class OdinShipPlugin : BaseUnityPlugin
    {
        /// <summary>Whether the pieces are registered in Start rather than Awake, as after a late load.</summary>
        public static bool RegisterInStart;

        private void Awake()
        {
            Harmony harmony = new("marlthon.OdinShip");
            harmony.Patch(AccessTools.Method(typeof(Player), "Update"), postfix: new HarmonyMethod(typeof(ShipCustomizationPatch), nameof(ShipCustomizationPatch.Player_Update_Postfix)));
            harmony.Patch(AccessTools.Method(typeof(Player), "Update"), postfix: new HarmonyMethod(typeof(TurretModePatch), nameof(TurretModePatch.Player_Update_Postfix)));
            if (!RegisterInStart) Register();
        }

        private void Start()
        {
            if (RegisterInStart) Register();
        }

        private static void Register() => new PieceManager.BuildPiece(ShipConstruction());

        /// <summary>The ShipConstruction prefab as OdinShip ships it.</summary>
        public static GameObject ShipConstruction()
        {
            GameObject root = new("ShipConstruction");
            root.AddComponent<Piece>();
            root.AddComponent<ZNetView>();
            Transform level = Child(root.transform, "level");
            for (int i = 0; i < 4; i++)
            {
                TerrainModifier modifier = Child(level, "mod" + i).gameObject.AddComponent<TerrainModifier>();
                modifier.m_level = true;
                modifier.m_smooth = true;
            }
            Transform hidden = Child(root.transform, "ToHide");
            Child(hidden, "hull").gameObject.AddComponent<MeshCollider>().sharedMesh = new Mesh();
            Transform volume = Child(hidden, "GameObject");
            volume.gameObject.AddComponent<BoxCollider>();
            volume.gameObject.SetActive(false);
            for (int i = 1; i <= 6; i++)
                Child(hidden, $"wood_pole ({i})").gameObject.AddComponent<MeshFilter>().sharedMesh =
                    new Mesh { bounds = new Bounds(new Vector3(0f, 2f, 0f), new Vector3(0.2f, 4f, 0.2f)) };
            return root;
        }

        private static Transform Child(Transform parent, string name)
        {
            Transform child = new GameObject(name).transform;
            child.SetParent(parent);
            return child;
        }
    }

    /// <summary>G, H, J, K and L cycle the customisation of the ship the player stands on.</summary>
    public static class ShipCustomizationPatch
    {
        public static int Changes;

        public static void Player_Update_Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            foreach (KeyCode key in new[] { KeyCode.G, KeyCode.H, KeyCode.J, KeyCode.K, KeyCode.L })
                if (Input.GetKeyDown(key)) Changes++;
        }
    }

    /// <summary>T switches the ship's turrets between manual and automatic.</summary>
    public static class TurretModePatch
    {
        public static bool Automatic;

        public static void Player_Update_Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer && Input.GetKeyDown(KeyCode.T)) Automatic = !Automatic;
        }
    }
}

namespace PieceManager
{
    public class BuildPiece
    {
        public static readonly List<BuildPiece> registeredPieces = new();
        public readonly GameObject Prefab;

        public BuildPiece(GameObject prefab)
        {
            Prefab = prefab;
            registeredPieces.Add(this);
        }
    }
}

namespace OdinShip
{
    /// <summary>A seat on one of OdinShip's ships, where the player sits attached.</summary>
    public class ShipSeat : MonoBehaviour { }
}
