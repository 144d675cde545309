// Stand-in for the game's main assembly: a creature's drops on death, scattered around where it
// died; the cart, whose mass is reset from its base each physics update; the status effects a
// character carries; and the ground material it stands on.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class CharacterDrop : MonoBehaviour
{
    public List<GameObject> m_drops = new();

    private void OnDeath() => DropItems(m_drops, transform.position, 0.5f);

    /// <summary>Places each drop on a circle of the drop area's radius around the center.</summary>
    public static List<GameObject> DropItems(List<GameObject> drops, Vector3 centerPos, float dropArea)
    {
        List<GameObject> spawned = new();
        for (int i = 0; i < drops.Count; i++)
        {
            float angle = 2f * System.MathF.PI * i / drops.Count;
            GameObject item = new(drops[i].name);
            item.transform.position = centerPos + new Vector3(System.MathF.Cos(angle), 0f, System.MathF.Sin(angle)) * dropArea;
            spawned.Add(item);
        }
        s_lastDropped = spawned;
        return spawned;
    }

    public static List<GameObject> s_lastDropped = new();
}

public partial class Vagon : MonoBehaviour
{
    public float m_baseMass = 20f;
    public float m_mass;
    public Character m_puller;

    private void UpdateMass() => m_mass = m_baseMass;

    private void Update() => UpdateMass();
}

public partial class StatusEffect
{
    public string m_name;
    public float m_time;
}

public partial class SEMan
{
    public readonly List<StatusEffect> m_statusEffects = new();

    public bool HaveStatusEffect(string name) => m_statusEffects.Any(e => e.m_name == name);

    /// <summary>Adds the effect, or with resetTime restarts the one the character already has.</summary>
    public StatusEffect AddStatusEffect(string name, bool resetTime = false)
    {
        StatusEffect effect = m_statusEffects.FirstOrDefault(e => e.m_name == name);
        if (effect != null)
        {
            if (resetTime) effect.m_time = 0f;
            return effect;
        }
        m_statusEffects.Add(effect = new StatusEffect { m_name = name });
        return effect;
    }

    public void RemoveStatusEffect(string name) => m_statusEffects.RemoveAll(e => e.m_name == name);

    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.m_time += dt;
    }
}

public partial class Character
{
    public readonly SEMan m_seman = new();
    /// <summary>The ground the character stands on, as the physics reports it.</summary>
    public string m_groundMaterial = "Grass";
    public SEMan GetSEMan() => m_seman;
    public bool m_attached;
    public Transform m_attachPoint;
    public bool IsAttached() => m_attached;
}

/// <summary>The float of a fishing line; it is reeled in when its owner may no longer fish.</summary>
public partial class FishingFloat : MonoBehaviour
{
    public Character m_owner;

    private bool OwnerCanFish() => m_owner != null && !m_owner.IsAttached();

    private void Update()
    {
        if (!OwnerCanFish()) Destroy(gameObject);
    }
}
