// Stand-in for the game's main assembly (assembly_valheim), rendering area: a building piece's
// structural support, which a grounded piece has in full and any other piece takes, reduced, from
// the piece it rests on.
using UnityEngine;

public partial class WearNTear : MonoBehaviour
{
    public float m_support;
    public float m_maxSupport = 100f;
    public float m_supportLoss = 0.5f;
    public bool m_grounded;
    public WearNTear m_below;

    public void UpdateSupport() =>
        m_support = m_grounded ? m_maxSupport : m_below != null ? m_below.m_support * m_supportLoss : 0f;
}
