// Stand-in for the game's main assembly: the player's per-frame update, which mods hook for hotkeys.
public partial class Player
{
    private void Update() => m_seman.Update(UnityEngine.Time.deltaTime);
}
