// Stand-in for the game's main assembly: the per-frame work of the network sync component, the
// buttons' sounds and the game's own update, as the idle sync, tab audio and shutdown groups touch them.
using UnityEngine;

public partial class ZDO
{
    public Quaternion m_rotation = Quaternion.identity;
    public uint m_dataRevision;
}

public partial class ZSyncTransform
{
    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Writes the transform's position and rotation into its ZDO, which sends it again.</summary>
    private void SyncPosition()
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.m_position = transform.position;
        zdo.m_rotation = transform.rotation;
        zdo.m_dataRevision++;
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsOwner()) SyncPosition();
    }
}

public partial class ButtonSfx
{
    public GameObject m_sfxPrefab;
    /// <summary>The sound instances this button has started.</summary>
    public int m_played;

    public void OnClick()
    {
        if (m_sfxPrefab != null) m_played++;
    }
}

public partial class Game
{
    private void Update() { }
}
