/*
 * Finds the one registered building piece whose prefab is named "ShipConstruction" and checks its
 * hierarchy against an expected layout. If the layout matches, it deletes the prefab's
 * terrain-levelling child and gives each of six support poles a box collider. Prepare reads the
 * piece registry and prefab field through reflection into shared group state, then tries the
 * repair at once. Verify retries later and fails the group if the prefab is still unregistered.
 * Each check in Repair runs before any change, so a mismatch throws with the prefab untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CrossModCompat
{
    internal static class OdinShipConstructionPatch
    {
        internal static readonly PatchGroup<Members> Group = new PatchGroup<Members>(
            "OdinShip.Construction",
            "OdinShip prefab retained");

        internal sealed class Members
        {
            /// <summary>
            /// Holds the list object the static registry field referenced when Prepare ran; pieces
            /// added to that same list later are still seen by TryRepair.
            /// </summary>
            internal required System.Collections.IList Registered { get; init; }
            /// <summary>
            /// Reads the Prefab field from any BuildPiece instance, typed as object because
            /// BuildPiece is reached only by reflection.
            /// </summary>
            internal required AccessTools.FieldRef<object, GameObject> Prefab { get; init; }
        }

        private const string Prefab = "ShipConstruction";
        private const int Supports = 6;
        private const string Applied = "decorative ship construction no longer reshapes terrain, and its supports collide.";

        internal static void Prepare(Assembly assembly)
        {
            if (Group.Installed || Group.Absent(assembly, "OdinShip")) return;
            OdinShipCorePatch.CheckBuild(assembly);
            Type piece = Guard.Type(assembly, "PieceManager.BuildPiece");
            FieldInfo registry = Guard.Field(piece, "registeredPieces",
                typeof(List<>).MakeGenericType(piece),
                isStatic: true);
            FieldInfo prefab = Guard.Field(piece, "Prefab", typeof(GameObject));
            Group.State = new Members
            {
                Registered = AccessTools.StaticFieldRefAccess<System.Collections.IList>(registry)(),
                Prefab = AccessTools.FieldRefAccess<object, GameObject>(prefab)
            };
            Group.Await();
            // An unregistered prefab makes TryRepair return false, leaving confirmation to Verify.
            if (TryRepair()) Group.Confirm(Applied);
        }

        internal static void Verify()
        {
            Group.Confirm(Applied, () =>
            {
                if (!TryRepair()) Group.Fail("ShipConstruction prefab was not registered");
            });
        }

        private static bool TryRepair()
        {
            Members members = Group.State;
            GameObject[] found = members.Registered.Cast<object>()
                .Select(p => members.Prefab(p)).Where(p => p != null && p.name == Prefab).ToArray();
            if (found.Length == 0) return false;
            // Two or more matches throw rather than patch an arbitrary one.
            if (found.Length != 1) throw new InvalidOperationException(
                $"Expected one {Prefab} prefab, found {found.Length}.");
            Repair(found[0]);
            return true;
        }

        private static void Repair(GameObject prefab)
        {
            Transform root = prefab.transform;
            if (prefab.GetComponent<Piece>() == null || prefab.GetComponent<ZNetView>() == null)
                throw new InvalidOperationException("ShipConstruction lacks its Piece or ZNetView.");

            // A prefab already repaired throws here, since its "level" child was destroyed.
            Transform level = Child(root, "level");
            CheckTerrain(prefab, level);

            Transform hidden = Child(root, "ToHide");
            CheckHull(Child(hidden, "hull"));
            CheckVolume(hidden);
            List<MeshFilter> poles = CheckSupports(hidden);
            // Expects only the hull MeshCollider and the inactive volume's BoxCollider, inactive
            // children included; the six pole colliders are added after this count.
            if (prefab.GetComponentsInChildren<Collider>(true).Length != 2)
                throw new InvalidOperationException(
                    "ShipConstruction collider set differs from the audited prefab.");

            // Passes true to allow destroying a prefab's object, and removes all four terrain
            // modifiers together with their parent.
            UnityEngine.Object.DestroyImmediate(level.gameObject, true);
            foreach (MeshFilter support in poles)
            {
                // Mesh bounds and BoxCollider center and size are both in the pole's local space,
                // so the box fits the mesh as drawn.
                Bounds bounds = support.sharedMesh.bounds;
                var box = support.gameObject.AddComponent<BoxCollider>();
                box.center = bounds.center;
                box.size = bounds.size;
            }
        }

        private static void CheckTerrain(GameObject prefab, Transform level)
        {
            TerrainModifier[] found =
                prefab.GetComponentsInChildren<TerrainModifier>(true);
            // "level" must have four children, each modifier must be a direct child of it, and
            // "level" may carry only its Transform.
            bool wrongCount = level.childCount != 4 || found.Length != 4
                || Array.Exists(found, m => m.transform.parent != level)
                || level.GetComponents<Component>().Length != 1;
            // Each modifier object may hold only its Transform and the modifier, with levelling
            // and smoothing on and the terrain compiler and player-modification flags off.
            bool wrongFields = Array.Exists(found, m =>
                m.GetComponents<Component>().Length != 2
                || m.m_useTerrainCompiler || m.m_playerModifiction || !m.m_level
                || !m.m_smooth);
            if (wrongCount || wrongFields) throw new InvalidOperationException(
                "ShipConstruction terrain modifiers differ from the audited prefab.");
        }

        private static void CheckHull(Transform hull)
        {
            MeshCollider collider = hull.GetComponent<MeshCollider>();
            // The hull must be a non-trigger, non-convex mesh collider that has a mesh.
            if (collider == null || collider.sharedMesh == null || collider.isTrigger
                || collider.convex) throw new InvalidOperationException(
                    "ShipConstruction hull collider differs from the audited prefab.");
        }

        private static void CheckVolume(Transform hidden)
        {
            Transform volume = Child(hidden, "GameObject");
            // The child named "GameObject" must be inactive and carry a BoxCollider.
            if (volume.gameObject.activeSelf || volume.GetComponent<BoxCollider>() == null)
                throw new InvalidOperationException(
                    "ShipConstruction inactive volume differs from the audited prefab.");
        }

        private static List<MeshFilter> CheckSupports(Transform hidden)
        {
            var filters = new List<MeshFilter>();
            // Walks "wood_pole (1)" to "wood_pole (6)"; each needs a mesh and must not have a
            // collider yet.
            for (int i = 1; i <= Supports; i++)
            {
                MeshFilter filter = Child(hidden, $"wood_pole ({i})")
                    .GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null
                    || filter.GetComponent<Collider>() != null)
                    throw new InvalidOperationException(
                        $"{Prefab} support {i} differs from the audited prefab.");
                filters.Add(filter);
            }
            return filters;
        }

        private static Transform Child(Transform parent, string name)
        {
            // Searches only direct children, so a name that is missing or repeated throws with the
            // count found.
            Transform[] found = Enumerable.Range(0, parent.childCount)
                .Select(parent.GetChild).Where(c => c.name == name).ToArray();
            if (found.Length != 1) throw new InvalidOperationException(
                $"{Prefab} expected one child '{name}' under '{parent.name}', found {found.Length}.");
            return found[0];
        }
    }
}
