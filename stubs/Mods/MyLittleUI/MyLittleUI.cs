// Stand-in for MyLittleUI (shudnal.MyLittleUI): the ammo count drawn over a hotbar weapon, and the
// bait count over a fishing rod, redrawn on every HUD update.
using BepInEx;
using TMPro;
using UnityEngine;

namespace MyLittleUI
{
    [BepInPlugin("shudnal.MyLittleUI", "MyLittleUI", "1.0.0")]
    public class MyLittleUIPlugin : BaseUnityPlugin { }

    /// <summary>The colours a count is drawn in: normal, and low or empty.</summary>
    public class AmmoCountTemplates
    {
        public Color m_normal = new(1f, 1f, 1f);
        public Color m_low = new(1f, 0.3f, 0.3f);
        public int m_lowAmount = 5;
        public float m_fadeTime = 2f;
    }

    public static class AmmoCountIcon
    {
        /// <summary>The counts drawn over one hotbar item.</summary>
        public class ElementExtraData
        {
            public ItemDrop.ItemData m_item;
            public TMP_Text m_ammo;
            public TMP_Text m_bait;
            public string baitAmountText = "";
            public int m_lastCount;
            public float m_changedTime;

            /// <summary>The ammo the item shoots: the equipped ammo if it fits, else the first that fits.</summary>
            public ItemDrop.ItemData GetCurrentAmmo(Player player)
            {
                if (m_item == null || m_item.m_shared.m_skillType == Skills.SkillType.Fishing || string.IsNullOrEmpty(m_item.m_shared.m_ammoType)) return null;
                ItemDrop.ItemData ammo = player.GetAmmoItem();
                return ammo != null && ammo.m_shared.m_ammoType == m_item.m_shared.m_ammoType ? ammo : player.GetInventory().GetAmmoItem(m_item.m_shared.m_ammoType);
            }

            public void UpdateState(AmmoCountTemplates templates, Player player)
            {
                Inventory inventory = player.GetInventory();
                ItemDrop.ItemData ammo = GetCurrentAmmo(player);
                int count;
                bool fishing;
                Color color;
                ItemDrop.ItemData bait;
                bool shown;
                int baitCount;
                int previous;
                float time;
                float since;
                float fade;
                Color baitColor;
                if (ammo != null)
                {
                    count = inventory.CountItems(ammo.m_shared.m_name, -1, true);
                    // A changed count shows bright, then fades to half over the fade time.
                    previous = m_lastCount;
                    m_lastCount = count;
                    time = Time.time;
                    if (count != previous) m_changedTime = time;
                    since = time - m_changedTime;
                    fade = since < templates.m_fadeTime ? since / templates.m_fadeTime : 1f;
                    color = count > templates.m_lowAmount ? templates.m_normal : templates.m_low;
                    color.a = 1f - 0.5f * fade;
                    m_ammo.SetText(count.ToString());
                    m_ammo.color = color;
                }
                shown = ammo != null;
                m_ammo.gameObject.SetActive(shown);
                fishing = m_item != null && m_item.m_shared.m_skillType == Skills.SkillType.Fishing;
                bait = fishing ? inventory.GetAmmoItem(m_item.m_shared.m_ammoType) : null;
                if (bait != null) baitCount = inventory.CountItems(bait.m_shared.m_name, -1, true);
                else baitCount = 0;
                baitColor = baitCount > templates.m_lowAmount ? templates.m_normal : templates.m_low;
                baitAmountText = baitCount.ToString();
                m_bait.SetText(baitAmountText);
                m_bait.color = baitColor;
                m_bait.gameObject.SetActive(fishing);
            }
        }
    }
}
