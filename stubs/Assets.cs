// Stand-in for Unity's assets and services (UnityEngine): sprites, textures, materials, sound, Time, Random,
// PlayerPrefs, Application and the inspector attributes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TextAreaAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public readonly string tooltip;
        public TooltipAttribute(string tooltip) => this.tooltip = tooltip;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public readonly float min, max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MinAttribute : Attribute
    {
        public readonly float min;
        public MinAttribute(float min) => this.min = min;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0;
        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
    }

    public class Texture : Object
    {
        public virtual int width => 100;
        public virtual int height => 100;
    }

    /// <summary>A blank placeholder texture: readable, every pixel opaque white.</summary>
    public sealed class Texture2D : Texture
    {
        public bool isReadable => true;
        public Color GetPixelBilinear(float u, float v) => Color.white;
    }

    /// <summary>Missing art: a sprite over its whole blank texture, pivot in the centre, drawn as one quad.</summary>
    public sealed class Sprite : Object
    {
        private Texture2D _texture;
        public Texture2D texture => _texture;
        public Rect rect => new Rect(0f, 0f, _texture.width, _texture.height);
        public bool packed => false;
        public Vector2 pivot => rect.size / 2f;
        public float pixelsPerUnit => 100f;
        public Vector2[] vertices
        {
            get
            {
                Vector2 min = -pivot / pixelsPerUnit, max = (rect.size - pivot) / pixelsPerUnit;
                return new[] { min, new Vector2(min.x, max.y), max, new Vector2(max.x, min.y) };
            }
        }
        public ushort[] triangles => new ushort[] { 0, 1, 2, 0, 2, 3 };

        internal static Sprite Blank(string name) => new Sprite { name = name, _texture = new Texture2D { name = name } };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        public Material() { }
        public Material(Material source)
        {
            name = source.name;
            foreach (var pair in source._floats) _floats[pair.Key] = pair.Value;
        }
        public void SetFloat(string property, float value) => _floats[property] = value;
    }

    public sealed class AudioClip : Object
    {
    }

    /// <summary>Each sound that starts is written to standard output as one line with the clip's name.</summary>
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = clip;
            if (clip) Console.Out.WriteLine((loop ? "♪ loop " : "♪ ") + clip.name);
        }

        public void PlayOneShot(AudioClip clip)
        {
            if (clip) Console.Out.WriteLine("♪ " + clip.name);
        }

        public void Stop() => isPlaying = false;
    }

    /// <summary>Time steps one fixed frame each frame.</summary>
    public static class Time
    {
        public const float FRAME = 1f / 60f;
        public static float deltaTime => FRAME;
        public static float unscaledDeltaTime => FRAME;
    }

    /// <summary>A xorshift128 generator; InitState makes a run repeatable.</summary>
    public static class Random
    {
        private static uint _x, _y, _z, _w;

        static Random() => InitState(Environment.TickCount);

        public static void InitState(int seed)
        {
            // Each word is a step of a linear congruential generator from the seed.
            _x = (uint)seed;
            _y = _x * 1812433253u + 1;
            _z = _y * 1812433253u + 1;
            _w = _z * 1812433253u + 1;
        }

        private static uint Next()
        {
            uint t = _x ^ (_x << 11);
            _x = _y; _y = _z; _z = _w;
            return _w = _w ^ (_w >> 19) ^ t ^ (t >> 8);
        }

        /// <summary>A float in 0..1, both ends included.</summary>
        public static float value => (Next() & 0x7FFFFF) / (float)0x7FFFFF;
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : min + (int)(Next() % (uint)(max - min));
    }

    /// <summary>Kept as JSON in prefs.json, in the folder that WORKSHOP_PREFS_DIR names (else the user's own).</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, float> _floats;

        private static string File => Path.Combine(
            Environment.GetEnvironmentVariable("WORKSHOP_PREFS_DIR") is { Length: > 0 } folder
                ? folder
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Workshop"),
            "prefs.json");

        private static Dictionary<string, float> Floats =>
            _floats ??= System.IO.File.Exists(File)
                ? JsonSerializer.Deserialize<Dictionary<string, float>>(System.IO.File.ReadAllText(File))
                : new Dictionary<string, float>();

        public static float GetFloat(string key, float defaultValue) => Floats.TryGetValue(key, out float value) ? value : defaultValue;
        public static void SetFloat(string key, float value) => Floats[key] = value;

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File));
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(Floats));
        }

        /// <summary>Drops what is held in memory, so the next read comes from the file, as at a new start.</summary>
        public static void Reload() => _floats = null;
    }

    public static class Application
    {
        /// <summary>Set by Quit: the frame loop ends.</summary>
        public static bool IsQuitting { get; internal set; }
        public static void Quit() => IsQuitting = true;
    }
}
