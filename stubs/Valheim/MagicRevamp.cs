// Stand-in for the game's main assembly (assembly_valheim): the members MagicRevamp, Backpacks and
// MyLittleUI touch: an attack's eitr cost and ammo lookup, the shoulder slot a backpack is worn in,
// a player's refused teleport and the HUD crosshair.
using UnityEngine;
using UnityEngine.UI;

public partial class Humanoid
{
    public ItemDrop.ItemData m_shoulderItem;
}
public partial class Player
{
    public bool m_teleporting;
    /// <summary>A teleport already under way refuses another.</summary>
    public override bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        m_teleporting = true;
        return base.TeleportTo(pos, rot, distantTeleport);
    }
}
public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public Skills.SkillType m_skillType;
        }
    }
}
public partial class Attack
{
    /// <summary>The eitr the weapon's attack costs, up to a third less with the wielder's skill.</summary>
    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon)
    {
        float eitr = weapon.m_shared.m_attack.m_attackEitr;
        float skill = (character as Player)?.GetSkillFactor(weapon.m_shared.m_skillType) ?? 0f;
        return eitr - eitr * 0.33f * skill;
    }

    /// <summary>The equipped ammo if the character holds it and it fits the weapon, else the first that fits.</summary>
    public static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return null;
        ItemDrop.ItemData ammo = character.GetAmmoItem();
        if (ammo != null && character.GetInventory().ContainsItem(ammo) && ammo.m_shared.m_ammoType == weapon.m_shared.m_ammoType) return ammo;
        return character.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType);
    }
}
public partial class Hud
{
    public Image m_crosshair;
}
