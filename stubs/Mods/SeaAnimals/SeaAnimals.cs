// Stand-in for SeaAnimals (marlthon.SeaAnimals): its sea creatures, whose drops it scatters, in a
// prefix on the game's death drop, over the creature's own size.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SeaAnimals
{
    [BepInPlugin("marlthon.SeaAnimals", "SeaAnimals", "1.0.0")]
    public class SeaAnimalsPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("marlthon.SeaAnimals").Patch(AccessTools.Method(typeof(CharacterDrop), "OnDeath"),
            prefix: new HarmonyMethod(typeof(SeaCreature), nameof(SeaCreature.CharacterDrop_OnDeath_Prefix)));
    }

    public class SeaCreature : MonoBehaviour
    {
        public float m_size = 8f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float DropRange(CharacterDrop drop) => drop.GetComponent<SeaCreature>().m_size;

        public static bool CharacterDrop_OnDeath_Prefix(CharacterDrop __instance)
        {
            if (__instance.GetComponent<SeaCreature>() == null) return true;
            CharacterDrop.DropItems(__instance.m_drops, __instance.transform.position, DropRange(__instance));
            return false;
        }
    }
}
