// Stand-in for the Unity engine's rendering parts the plug-in touches: renderers, materials, property blocks,
// textures, particle systems, lights and colliders. Nothing is drawn; the values are kept so they can be read.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new();
        private static readonly Dictionary<string, Shader> Shaders = new();
        public static int PropertyToID(string name) => Ids.TryGetValue(name, out var id) ? id : Ids[name] = Ids.Count + 1;
        /// <summary>
        /// An unknown name makes a new shader here, whereas Unity's Shader.Find returns null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => Shaders.TryGetValue(name, out var s) ? s : Shaders[name] = new Shader { name = name };
    }

    /// <summary>Holds the properties that were set on it; only those exist.</summary>
    public class Material : Object
    {
        private readonly MaterialPropertyBlock _values = new();
        public Material(Shader shader) => this.shader = shader;
        public Shader shader { get; }
        public bool HasProperty(int id) => _values.Has(id);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public Color GetColor(int id) => _values.GetColor(id);
        public Texture GetTexture(int id) => _values.GetTexture(id);
        public void SetColor(string name, Color value) => _values.SetColor(Shader.PropertyToID(name), value);
        public void SetTexture(string name, Texture value) => _values.SetTexture(Shader.PropertyToID(name), value);
    }

    public class MaterialPropertyBlock : Il2CppObjectBase
    {
        private readonly Dictionary<int, object> _values = new();
        public bool isEmpty => _values.Count == 0;
        public void SetColor(int id, Color value) => _values[id] = value;
        public void SetTexture(int id, Texture value) => _values[id] = value;
        public Color GetColor(int id) => _values.TryGetValue(id, out var v) && v is Color c ? c : default;
        public Texture GetTexture(int id) => _values.TryGetValue(id, out var v) ? v as Texture : null;
        public bool HasColor(int id) => _values.TryGetValue(id, out var v) && v is Color;
        public bool HasTexture(int id) => _values.TryGetValue(id, out var v) && v is Texture;
        internal bool Has(int id) => _values.ContainsKey(id);
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            _values.Clear();
            if (other != null) foreach (var (k, v) in other._values) _values[k] = v;
        }
    }

    public class Renderer : Component
    {
        // Replaced, never changed in place, so a copied renderer never shares its block with the original.
        private MaterialPropertyBlock _block;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(_block);
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block = new MaterialPropertyBlock();
            _block.CopyFrom(properties);
        }
    }

    public class MeshRenderer : Renderer { }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private readonly Color[] _texels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            (this.width, this.height) = (width, height);
            // The format and the mip chain are ignored; only one Color per texel is kept.
            _texels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color color) => _texels[y * width + x] = color;
        /// <summary>
        /// Coordinates index the array directly, so a point outside the texture throws or reads
        /// another row, whereas Unity clamps or repeats them according to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => _texels[y * width + x];
        public void Apply() { }
    }

    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }

    public class ParticleSystem : Component
    {
        private bool _loop;
        private ParticleSystemScalingMode _scalingMode = ParticleSystemScalingMode.Local;
        /// <summary>Nothing is drawn: playing changes nothing the plug-in reads.</summary>
        public void Play() { }
        public MainModule main => new(this);

        /// <summary>A view on the system: what is set on it is set on the system.</summary>
        public class MainModule : Il2CppObjectBase
        {
            private readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) => _system = system;
            public bool loop { get => _system._loop; set => _system._loop = value; }
            public ParticleSystemScalingMode scalingMode { get => _system._scalingMode; set => _system._scalingMode = value; }
        }
    }

    public class Light : Behaviour
    {
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public class Collider : Component { }

    public class RaycastHit : Il2CppObjectBase
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public Collider collider { get; set; }
    }
}
