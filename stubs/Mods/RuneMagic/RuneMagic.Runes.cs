// Stand-in for RuneMagic (hyleanlegend.RuneMagic): the water-walking ice that grows and melts away,
// the rune sprite that fades in and out through its own material, and the unlock check over the
// configs of its rune pieces.
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMod
{
    public class RunemagicPieceConfig
    {
        public string pieceName { get; set; }
        public bool unlockable;
    }

    public static class ValheimMod
    {
        public static List<RunemagicPieceConfig> runemagicPieceConfigs = new();
    }

    public static class UnlockManager
    {
        /// <summary>True when the piece is a rune piece whose config lets it be unlocked.</summary>
        public static bool isUnlockable(Piece piece)
        {
            if (piece == null) return false;
            foreach (RunemagicPieceConfig config in ValheimMod.runemagicPieceConfigs)
                if (config.pieceName.Equals(piece.gameObject.name)) return config.unlockable;
            return false;
        }
    }
}

namespace ValheimMod.Monobehaviours
{
    /// <summary>Ice under a water-walker: grows to maxScale, then is destroyed when its time is up.</summary>
    public class IceTimedDestruction : MonoBehaviour
    {
        public Vector3 maxScale = new(2f, 0.2f, 2f);
        public float growTime = 0.5f;
        public float lifetime = 10f;
        private float age;

        private void Awake() => transform.localScale = Vector3.zero;

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= lifetime) Destroy(gameObject);
            else transform.localScale = maxScale * Mathf.Clamp01(age / growTime);
        }
    }

    /// <summary>Fades a rune's sprite in and back out through the sprite's own material.</summary>
    public class SpriteFadeInOut : MonoBehaviour
    {
        public SpriteRenderer sprite;
        public float fadeTime = 1f;
        private Material material;
        private float age;

        private void Awake()
        {
            sprite = GetComponent<SpriteRenderer>();
            material = sprite.material;
        }

        private void Update()
        {
            age += Time.deltaTime;
            material.color = new Color(1f, 1f, 1f, Mathf.Clamp01(1f - Mathf.Abs(age / fadeTime - 1f)));
        }
    }
}
