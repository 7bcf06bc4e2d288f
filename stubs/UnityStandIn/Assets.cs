// Plain stand-in for Unity's assets and renderers (Sprite, Texture2D, Material, AudioClip, AudioSource, Animator,
// SpriteRenderer, LineRenderer, TrailRenderer): not the real engine. They keep their values; nothing is drawn or heard.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>A texture of a size.</summary>
    public class Texture2D : Object
    {
        public int width;
        public int height;

        // A blank texture.
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    /// <summary>A sprite: a rectangle of a texture.</summary>
    public class Sprite : Object
    {
        /// <summary>The sprite's rectangle in pixels.</summary>
        public Rect rect { get; private set; }

        /// <summary>The sprite's rectangle in its texture.</summary>
        public Rect textureRect => rect;

        /// <summary>The sprite's texture.</summary>
        public Texture2D texture { get; private set; }

        // Creates a sprite from a texture.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    /// <summary>A material.</summary>
    public class Material : Object { }

    /// <summary>A sound.</summary>
    public class AudioClip : Object { }

    /// <summary>Plays a clip: keeps the clip, the volume and how often it played.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;

        /// <summary>How many times Play was called.</summary>
        public int PlayCount { get; private set; }

        // Plays the clip (counts it).
        public void Play() => PlayCount++;
    }

    /// <summary>An animator: keeps its parameters; the host can attach an animation event to a parameter.</summary>
    public class Animator : Behaviour
    {
        [NonSerialized] private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        [NonSerialized] private readonly Dictionary<string, UnityAction> events = new Dictionary<string, UnityAction>();

        // Sets a bool parameter; an event attached to it runs (its clip ends) when the value changes.
        public void SetBool(string name, bool value)
        {
            bool changed = GetBool(name) != value;
            bools[name] = value;
            if (changed && events.TryGetValue(name, out UnityAction call))
            {
                call();
            }
        }

        // Reads a bool parameter.
        public bool GetBool(string name) => bools.TryGetValue(name, out bool value) && value;

        /// <summary>The host's animation event: called when the parameter changes.</summary>
        public void AttachEvent(string parameter, UnityAction call) => events[parameter] = call;
    }

    /// <summary>The base of the renderers.</summary>
    public class Renderer : Component
    {
        public bool enabled = true;
        public Material material;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
    }

    /// <summary>Draws a sprite.</summary>
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    /// <summary>A trail behind a moving object.</summary>
    public class TrailRenderer : Renderer
    {
        public bool emitting;
    }

    /// <summary>A line through positions.</summary>
    public class LineRenderer : Renderer
    {
        [NonSerialized] private readonly List<Vector3> positions = new List<Vector3>();
        public Color startColor = Color.white;
        public Color endColor = Color.white;
        public float startWidth = 1f;
        public float endWidth = 1f;
        public int numCornerVertices;
        public int numCapVertices;
        public bool loop;

        /// <summary>The number of positions.</summary>
        public int positionCount
        {
            get => positions.Count;
            set
            {
                while (positions.Count < value)
                {
                    positions.Add(Vector3.zero);
                }
                if (value >= 0 && positions.Count > value)
                {
                    positions.RemoveRange(value, positions.Count - value);
                }
            }
        }

        // Sets a position (out of range is ignored).
        public void SetPosition(int index, Vector3 position)
        {
            if (index >= 0 && index < positions.Count)
            {
                positions[index] = position;
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>Shadow casting modes.</summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
