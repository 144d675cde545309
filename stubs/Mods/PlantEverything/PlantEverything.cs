// Stand-in for PlantEverything (advize.PlantEverything): it makes each pickable in the scene a
// plantable piece with the cultivator's place effects, the placement sound and dust, and builds
// those pieces again whenever it reinitialises them.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace Advize_PlantEverything
{
    [BepInPlugin("advize.PlantEverything", "PlantEverything", "1.18.0")]
    public class PlantEverything : BaseUnityPlugin { }

    public class PieceDB
    {
        public readonly string key;
        public readonly GameObject prefab;
        public PieceDB(string key, GameObject prefab)
        {
            this.key = key;
            this.prefab = prefab;
        }
        public Piece Piece => prefab.GetComponent<Piece>();
    }

    public static class StaticMembers
    {
        public static readonly string[] placeEffectNames = { "sfx_build_cultivator", "vfx_Place_cultivate" };
        public static List<PieceDB> pieceRefs = new();
    }

    public static class PluginInitUtils
    {
        public static void InitPieces()
        {
            StaticMembers.pieceRefs.Clear();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs.Where(p => p.name.StartsWith("Pickable_")))
            {
                Piece piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
                piece.m_placeEffect = new EffectList
                {
                    m_effectPrefabs = StaticMembers.placeEffectNames.Select(name => ZNetScene.instance.GetPrefab(name)).Where(p => p != null)
                        .Select(p => new EffectList.EffectData { m_prefab = p }).ToArray()
                };
                StaticMembers.pieceRefs.Add(new PieceDB(prefab.name, prefab));
            }
        }
    }
}
