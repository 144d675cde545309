// Stand-in for the game's main assembly: the crafting screen.
using System.Collections.Generic;
using UnityEngine;

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public float m_craftDuration = 2f;
    private float m_upgraderDuration = 2f;
    private float m_upgraderDurationPerLevel = 1f;
}
