// Stand-in for AirAnimals (marlthon.AirAnimals): its flying creatures, whose drops it scatters, in a
// prefix on the game's death drop, over the creature's own size.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace AirAnimals
{
    [BepInPlugin("marlthon.AirAnimals", "AirAnimals", "1.0.0")]
    public class AirAnimalsPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("marlthon.AirAnimals").Patch(AccessTools.Method(typeof(CharacterDrop), "OnDeath"),
            prefix: new HarmonyMethod(typeof(AirCreature), nameof(AirCreature.CharacterDrop_OnDeath_Prefix)));
    }

    public class AirCreature : MonoBehaviour
    {
        public float m_size = 12f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float DropRange(CharacterDrop drop) => drop.GetComponent<AirCreature>().m_size;

        public static bool CharacterDrop_OnDeath_Prefix(CharacterDrop __instance)
        {
            if (__instance.GetComponent<AirCreature>() == null) return true;
            CharacterDrop.DropItems(__instance.m_drops, __instance.transform.position, DropRange(__instance));
            return false;
        }
    }
}
