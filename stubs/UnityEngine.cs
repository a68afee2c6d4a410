/*
 * Stand-in for Unity's UnityEngine module, which no registry here serves. It holds only the
 * members that the plug-in and the example call, and does their work in plain C#: a GameObject
 * hierarchy with components, deep copies, textures that keep their raw bytes, and the asset
 * bundle format set out in README.md. Nothing is rendered.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// A deep copy of the hierarchy and its components, named "(Clone)" at the root as Unity
        /// does; components keep their references, so materials stay shared.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var copy = original.Copy();
            copy.name = original.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, worldPositionStays);
            return copy;
        }

        /// <summary>A destroyed GameObject leaves its parent, so no hierarchy walk finds it again.</summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj is GameObject go) go.transform.SetParent(null, false);
        }
    }

    public class GameObject : Object
    {
        private readonly System.Collections.Generic.List<Component> _components = new System.Collections.Generic.List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform { get { return (Transform)_components[0]; } }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>Calls a MonoBehaviour's Awake, public or not, once it is attached, as Unity does.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            _components.Add(component);
            if (component is MonoBehaviour)
                type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() where T : Component { return _components.OfType<T>().FirstOrDefault(); }

        /// <summary>This object first, then its children depth first; nothing here is ever inactive.</summary>
        public T GetComponentInChildren<T>(bool includeInactive) where T : Component
        {
            return GetComponent<T>() ?? transform.Cast<Transform>()
                .Select(child => child.gameObject.GetComponentInChildren<T>(includeInactive))
                .FirstOrDefault(found => found != null);
        }

        internal GameObject Copy()
        {
            var copy = new GameObject(name);
            foreach (var component in _components.Skip(1)) copy._components.Add(component.CopyTo(copy));
            foreach (Transform child in transform) child.gameObject.Copy().transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        /// <summary>A component goes by its GameObject's name.</summary>
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }

        internal Component CopyTo(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    /// <summary>Enumerates its children, as Unity's Transform does.</summary>
    public class Transform : Component, System.Collections.IEnumerable
    {
        private readonly System.Collections.Generic.List<Transform> _children = new System.Collections.Generic.List<Transform>();
        public Transform parent { get; private set; }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
        }

        /// <summary>A direct child by name, or null.</summary>
        public Transform Find(string n) { return _children.FirstOrDefault(c => c.name == n); }

        public System.Collections.IEnumerator GetEnumerator() { return _children.GetEnumerator(); }
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public class MeshRenderer : Renderer { }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];
        public void SetLODs(LOD[] lods) { _lods = lods; }
        public LOD[] GetLODs() { return _lods; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public enum TextureFormat { Alpha8 = 1, RGBA32 = 4, DXT1 = 10 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    /// <summary>Keeps its raw bytes in place of a GPU copy, so they can be read back after Apply.</summary>
    public class Texture2D : Object
    {
        public readonly int width, height, mipmapCount;
        public readonly TextureFormat format;
        public TextureWrapMode wrapModeU, wrapModeV;
        public FilterMode filterMode;
        public int anisoLevel;
        private byte[] _data;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, textureFormat, mipChain ? Convert.ToString(Math.Max(width, height), 2).Length : 1, linear) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            this.width = width; this.height = height; format = textureFormat; mipmapCount = mipCount;
            _data = new byte[RawSize()];
        }

        /// <summary>Refuses data whose length is not what the format, size and mip count need, as Unity does.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length != RawSize()) throw new ArgumentException(name + ": raw data of " + data.Length + " bytes, " + RawSize() + " needed");
            _data = (byte[])data.Clone();
        }

        public byte[] GetRawTextureData() { return (byte[])_data.Clone(); }

        /// <summary>Fills the first level of an RGBA32 texture, a texel a colour, row after row.</summary>
        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < colors.Length; i++)
            {
                var channels = new[] { colors[i].r, colors[i].g, colors[i].b, colors[i].a };
                for (int k = 0; k < 4; k++) _data[i * 4 + k] = (byte)Math.Round(Math.Max(0f, Math.Min(1f, channels[k])) * 255);
            }
        }

        /// <summary>Nothing to upload; the bytes stay readable.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        private int RawSize()
        {
            int total = 0;
            for (int level = 0, w = width, h = height; level < mipmapCount; level++, w = Math.Max(1, w / 2), h = Math.Max(1, h / 2))
                total += format == TextureFormat.DXT1 ? ((w + 3) / 4) * ((h + 3) / 4) * 8 : w * h * (int)format;
            return total;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
    }

    public class Material : Object
    {
        private readonly System.Collections.Generic.Dictionary<string, Texture2D> _textures = new System.Collections.Generic.Dictionary<string, Texture2D>();

        public Material() { }

        /// <summary>Copies the source's name and textures.</summary>
        public Material(Material source)
        {
            name = source.name;
            foreach (var t in source._textures) _textures[t.Key] = t.Value;
        }

        public void SetTexture(string property, Texture2D texture) { _textures[property] = texture; }

        public Texture2D GetTexture(string property)
        {
            Texture2D texture;
            return _textures.TryGetValue(property, out texture) ? texture : null;
        }
    }

    /// <summary>
    /// Reads the placeholder format of README.md instead of Unity's: a zip whose binary PGM
    /// entries are Alpha8 textures and whose ".prefab" entries list a model's children, one name a
    /// line, each child carrying a MeshRenderer.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly System.Collections.Generic.List<Object> _assets = new System.Collections.Generic.List<Object>();

        /// <summary>Null for anything that is not such a zip, as Unity gives for a bad bundle.</summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            try
            {
                var bundle = new AssetBundle();
                using var zip = new ZipArchive(new MemoryStream(binary), ZipArchiveMode.Read);
                foreach (var entry in zip.Entries)
                {
                    using var stream = new MemoryStream();
                    using (var s = entry.Open()) s.CopyTo(stream);
                    var bytes = stream.ToArray();
                    var assetName = Path.GetFileNameWithoutExtension(entry.Name);
                    if (entry.Name.EndsWith(".pgm")) bundle._assets.Add(ReadPgm(assetName, bytes));
                    if (entry.Name.EndsWith(".prefab"))
                    {
                        var model = new GameObject(assetName);
                        foreach (var child in Encoding.UTF8.GetString(bytes).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
                            new GameObject(child).AddComponent<MeshRenderer>().transform.SetParent(model.transform, false);
                        bundle._assets.Add(model);
                    }
                }
                return bundle;
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        /// <summary>"P5", width, height and 255, each followed by one white-space byte, then a byte a pixel.</summary>
        private static Texture2D ReadPgm(string assetName, byte[] bytes)
        {
            int p = 0;
            var header = new int[3];
            for (int field = -1; field < 3; field++, p++)
                for (; !char.IsWhiteSpace((char)bytes[p]); p++)
                    if (field >= 0) header[field] = header[field] * 10 + bytes[p] - '0';
            if (bytes[0] != 'P' || bytes[1] != '5' || header[2] != 255) throw new InvalidDataException(assetName + ": not a binary PGM");
            var texture = new Texture2D(header[0], header[1], TextureFormat.Alpha8, false, false) { name = assetName };
            texture.LoadRawTextureData(bytes.Skip(p).ToArray());
            return texture;
        }

        public T[] LoadAllAssets<T>() where T : Object { return _assets.OfType<T>().ToArray(); }

        public T LoadAsset<T>(string assetName) where T : Object
        {
            return _assets.OfType<T>().FirstOrDefault(a => a.name == assetName);
        }
    }
}
