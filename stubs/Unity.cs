// Stand-in for the Unity engine (UnityEngine, Unity.Collections): only the members the mod and
// examples/Game call. AddComponent makes the component and runs its Awake and then its Start, as
// the engine does; live components are kept in a plain list for FindObjectOfType. A destroyed
// object compares equal to null, as in the engine.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, which destroys an object only after the current Update loop, Destroy here
    /// marks and drops it at once.
    /// </summary>
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum SystemLanguage { English = 10, Portuguese = 28, Unknown = 42 }

    public class Object
    {
        private static readonly List<Object> Live = new List<Object>();
        public string name;
        public HideFlags hideFlags;
        private bool destroyed;

        internal static void Keep(Object obj) { Live.Add(obj); }
        public static void Destroy(Object obj) { if (obj is null) return; obj.destroyed = true; Live.Remove(obj); }
        public static bool operator ==(Object a, Object b) { return a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object obj && this == obj; }
        public override int GetHashCode() { return base.GetHashCode(); }
        public static T FindObjectOfType<T>() where T : Object { return Live.OfType<T>().FirstOrDefault(); }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            Keep(component);
            // Start runs right after Awake here, unlike Unity, which calls Start later, before the
            // component's first frame update.
            foreach (string message in new[] { "Awake", "Start" })
                typeof(T).GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() where T : Component { return components.OfType<T>().FirstOrDefault(); }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }
    }

    public class MonoBehaviour : Component { }

    public static class Application
    {
        // From LANG: "pt…" is Portuguese, "en…" English.
        public static SystemLanguage systemLanguage
        {
            get
            {
                string lang = Environment.GetEnvironmentVariable("LANG") ?? "";
                return lang.StartsWith("pt") ? SystemLanguage.Portuguese : lang.StartsWith("en") ? SystemLanguage.English : SystemLanguage.Unknown;
            }
        }
    }

    public class Texture : Object
    {
        public int width, height, anisoLevel;
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The format and mipChain are ignored and no pixel storage is made, unlike Unity, which
        /// allocates the texture's pixels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public Material() { }
        public Material(Material source) { textures = new Dictionary<string, Texture>(source.textures); }

        public void SetTexture(string name, Texture value) { textures[name] = value; }
        public Texture GetTexture(string name) { return textures.GetValueOrDefault(name); }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Reads the PNG signature and the size in its IHDR header; anything else is refused.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(PngSignature)) return false;
            // Only the size is stored; unlike Unity, which decodes the pixels into the texture, no
            // image data is kept and markNonReadable is ignored.
            tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Temp = 2 }
}
