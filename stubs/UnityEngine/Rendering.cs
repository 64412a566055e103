// Stand-in for the game engine's (UnityEngine's) meshes, GPU readback, renderers, materials,
// asset bundles, LOD groups, terrain and particle systems. Nothing is drawn and no particle moves:
// the objects only keep what is set on them, and a GPU readback is delivered at once.
using System.Runtime.InteropServices;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles }

    /// <summary>
    /// One triangle submesh. Its positions sit in vertex stream 0 as three Float32 values each, and
    /// its indices are 16- or 32-bit by indexFormat. The arrays stay readable by the host after
    /// UploadMeshData; only isReadable reports the change.
    /// </summary>
    public sealed class Mesh : Object
    {
        Vector3[] positions = [], normalValues = [];
        Color32[] colorValues = [];
        int[] indices = [];

        public bool isReadable { get; private set; } = true;
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; private set; }
        public int vertexCount => positions.Length;
        /// <summary>
        /// Always 1 in this stub, and GetTopology, GetIndices and GetSubMesh ignore their index,
        /// unlike Unity, which counts and indexes the mesh's real submeshes.
        /// </summary>
        public int subMeshCount => 1;

        public Il2CppStructArray<Vector3> vertices
        {
            get => positions.ToArray();
            set
            {
                positions = value.ToArray();
                Bounds box = new(positions.FirstOrDefault(), Vector3.zero);
                foreach (Vector3 p in positions) box.Encapsulate(p);
                bounds = box;
            }
        }

        public Il2CppStructArray<Vector3> normals { get => normalValues.ToArray(); set => normalValues = value.ToArray(); }
        public Il2CppStructArray<Color32> colors32 { get => colorValues.ToArray(); set => colorValues = value.ToArray(); }
        public Il2CppStructArray<int> triangles { get => indices.ToArray(); set => indices = value.ToArray(); }

        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;
        public Il2CppStructArray<int> GetIndices(int submesh) => indices.ToArray();
        public SubMeshDescriptor GetSubMesh(int index) => new() { indexCount = indices.Length, topology = MeshTopology.Triangles, bounds = bounds };
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        /// <summary>
        /// For any attribute, these report the position layout: stream 0, offset 0, Float32, three
        /// values. The vertex buffer holds only positions, at stride 12, whatever stream is asked
        /// for. In Unity, normals and colours take their own offsets or streams and widen the
        /// stride.
        /// </summary>
        public int GetVertexAttributeStream(VertexAttribute attribute) => 0;
        public int GetVertexAttributeOffset(VertexAttribute attribute) => 0;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attribute) => VertexAttributeFormat.Float32;
        public int GetVertexAttributeDimension(VertexAttribute attribute) => 3;
        public int GetVertexBufferStride(int stream) => 12;
        public GraphicsBuffer GetVertexBuffer(int stream) => new(positions.Length, 12, MemoryMarshal.AsBytes(positions.AsSpan()).ToArray());

        public GraphicsBuffer GetIndexBuffer() => indexFormat == IndexFormat.UInt32
            ? new(indices.Length, 4, MemoryMarshal.AsBytes(indices.AsSpan()).ToArray())
            : new(indices.Length, 2, MemoryMarshal.AsBytes(indices.Select(i => (ushort)i).ToArray().AsSpan()).ToArray());

        /// <summary>A unit cube around the origin: four corners a face, wound so each face's cross product points out.</summary>
        internal static Mesh Cube()
        {
            List<Vector3> points = [], faceNormals = [];
            List<int> order = [];
            foreach (Vector3 normal in new[] { Vector3.up, Vector3.down, Vector3.right, -Vector3.right, Vector3.forward, -Vector3.forward })
            {
                Vector3 u = normal.y != 0 ? Vector3.forward : normal.x != 0 ? Vector3.up : Vector3.right, w = Vector3.Cross(normal, u), c = normal * .5f;
                int first = points.Count;
                points.AddRange([c - u * .5f - w * .5f, c + u * .5f - w * .5f, c + u * .5f + w * .5f, c - u * .5f + w * .5f]);
                faceNormals.AddRange([normal, normal, normal, normal]);
                order.AddRange([first, first + 1, first + 2, first, first + 2, first + 3]);
            }
            return new() { name = "Cube", vertices = points.ToArray(), normals = faceNormals.ToArray(), triangles = order.ToArray() };
        }
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        internal byte[] data;
        internal GraphicsBuffer(int count, int stride, byte[] data) { this.count = count; this.stride = stride; this.data = data; }
        public int count { get; }
        public int stride { get; }
        public void Dispose() => data = null;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] materials = [];
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool isPartOfStaticBatch { get; set; }
        public Transform staticBatchRootTransform { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public Material sharedMaterial { get => materials.FirstOrDefault(); set => materials = [value]; }
        public Il2CppReferenceArray<Material> sharedMaterials { get => materials.ToArray(); set => materials = value?.ToArray() ?? []; }

        /// <summary>The world box of the mesh beside it, carried through the transform.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                return mesh ? mesh.bounds.Through(transform.localToWorldMatrix) : new(transform.position, Vector3.zero);
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public class Texture : Object { }
    public sealed class Texture2D : Texture { }

    public sealed class Shader : Object
    {
        public bool isSupported => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, float> floats = [];
        readonly Dictionary<string, Texture> textures = [];
        public Material(Shader shader) => this.shader = shader;
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public void SetFloat(string property, float value) => floats[property] = value;
        public float GetFloat(string property) => floats.GetValueOrDefault(property);
        public void SetTexture(string property, Texture value) => textures[property] = value;
        /// <summary>
        /// The tag is dropped in this stub, unlike Unity, where the material keeps it and GetTag
        /// returns it.
        /// </summary>
        public void SetOverrideTag(string tag, string value) { }
    }

    /// <summary>
    /// Reads the placeholder bundle format: UTF-8 text, one asset a line as "name Type" (Shader or
    /// Texture2D), '#' lines being comments. Bytes in any other form give null.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        readonly Dictionary<string, Object> assets = [];

        public static AssetBundle LoadFromMemory(Il2CppStructArray<byte> binary)
        {
            AssetBundle bundle = new();
            try
            {
                foreach (string line in new UTF8Encoding(false, true).GetString(binary.ToArray()).Split('\n').Select(l => l.Trim()))
                {
                    if (line.Length == 0 || line.StartsWith('#')) continue;
                    string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    Object asset = parts.Length != 2 ? null : parts[1] switch { "Shader" => new Shader(), "Texture2D" => new Texture2D(), _ => null };
                    if (asset is null) throw new FormatException(line);
                    asset.name = parts[0];
                    bundle.assets.Add(parts[0], asset);
                }
                if (bundle.assets.Count > 0) return bundle;
            }
            catch (Exception error) when (error is FormatException or ArgumentException) { }
            bundle.Unload(true);
            return null;
        }

        public T LoadAsset<T>(string name) where T : Object => assets.GetValueOrDefault(name) as T;

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Object asset in assets.Values) Destroy(asset);
            Destroy(this);
        }
    }

    public sealed class LOD
    {
        /// <summary>
        /// The transition height is ignored here, unlike Unity, where LOD keeps it in
        /// screenRelativeTransitionHeight. LOD is a class here but a struct in Unity, so a LOD
        /// taken from GetLODs shares its renderers with the group instead of being a copy.
        /// </summary>
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) => this.renderers = renderers;
        public Il2CppReferenceArray<Renderer> renderers { get; set; }
    }

    public sealed class LODGroup : Component
    {
        LOD[] lods = [];
        public Il2CppReferenceArray<LOD> GetLODs() => lods.ToArray();
        public void SetLODs(LOD[] value) => lods = value.ToArray();
    }

    public sealed class Terrain : Behaviour
    {
        public bool drawHeightmap { get; set; } = true;
        public TerrainData terrainData { get; set; }
        public Vector3 GetPosition() => transform.position;
    }

    /// <summary>
    /// A square heightmap of heightmapResolution samples a side, over size. Heights are set as
    /// 0..1 of size.y; the hole grid has one cell fewer a side, where SetHoles' true means solid.
    /// </summary>
    public sealed class TerrainData : Object
    {
        float[,] heights = new float[1, 1];
        bool[,] solid = new bool[0, 0];

        public int heightmapResolution
        {
            get => heights.GetLength(0);
            // This stub takes any resolution, such as 9, unlike Unity, which clamps
            // heightmapResolution to one of 33, 65, 129 and so on up to 4097.
            set { heights = new float[value, value]; solid = new bool[value - 1, value - 1]; foreach (int i in Enumerable.Range(0, solid.Length)) solid[i / (value - 1), i % (value - 1)] = true; }
        }

        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 heightmapScale => new(size.x / (heightmapResolution - 1), size.y, size.z / (heightmapResolution - 1));

        /// <summary>The height at sample (x, y), in world units above the terrain's position.</summary>
        public float GetHeight(int x, int y) => heights[y, x] * size.y;
        public bool IsHole(int x, int y) => !solid[y, x];

        public void SetHeights(int xBase, int yBase, float[,] values)
        {
            for (int y = 0; y < values.GetLength(0); y++) for (int x = 0; x < values.GetLength(1); x++) heights[yBase + y, xBase + x] = values[y, x];
        }

        public void SetHoles(int xBase, int yBase, bool[,] values)
        {
            for (int y = 0; y < values.GetLength(0); y++) for (int x = 0; x < values.GetLength(1); x++) solid[yBase + y, xBase + x] = values[y, x];
        }
    }

    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCollisionQuality { High, Medium, Low }
    public enum ParticleSystemRenderMode { Billboard }
    public enum ParticleSystemRenderSpace { View }
    public enum ParticleSystemSortMode { None }

    /// <summary>Keeps what is emitted, up to main.maxParticles; the modules only keep their settings.</summary>
    public sealed class ParticleSystem : Component
    {
        readonly List<Particle> particles = [];

        public MainModule main { get; } = new();
        public EmissionModule emission { get; } = new();
        public NoiseModule noise { get; } = new();
        public CollisionModule collision { get; } = new();
        public int particleCount => particles.Count;

        internal override void Added() => gameObject.AddComponent<ParticleSystemRenderer>();

        public void Emit(EmitParams emitParams, int count)
        {
            // Only position and velocity are kept here. The lifetime, size and colour in
            // EmitParams are dropped, whereas Unity gives them to each emitted particle.
            for (int i = 0; i < count && particles.Count < main.maxParticles; i++)
                particles.Add(new() { position = emitParams.position, velocity = emitParams.velocity });
        }

        public int GetParticles(Particle[] into)
        {
            int count = Math.Min(into.Length, particles.Count);
            particles.CopyTo(0, into, 0, count);
            return count;
        }

        /// <summary>
        /// withChildren is ignored in this stub, unlike Unity, which also clears child particle
        /// systems when it is true.
        /// </summary>
        public void Clear(bool withChildren) => particles.Clear();
        public void Play(bool withChildren) { }

        public struct MinMaxCurve { public MinMaxCurve(float constant) => this.constant = constant; public float constant; }
        public struct Particle { public Vector3 position, velocity; }

        public sealed class EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color startColor { get; set; }
        }

        public sealed class MainModule
        {
            public int maxParticles { get; set; } = 1000;
            public bool playOnAwake { get; set; } = true;
            public bool loop { get; set; } = true;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public MinMaxCurve gravityModifier { get; set; }
        }

        public sealed class EmissionModule { public bool enabled { get; set; } = true; }

        public sealed class NoiseModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve strength { get; set; }
            public ParticleSystemNoiseQuality quality { get; set; }
            public float frequency { get; set; }
            public MinMaxCurve scrollSpeed { get; set; }
        }

        public sealed class CollisionModule
        {
            public bool enabled { get; set; }
            public ParticleSystemCollisionType type { get; set; }
            public ParticleSystemCollisionQuality quality { get; set; }
            public bool enableDynamicColliders { get; set; }
            public int collidesWith { get; set; } = ~0;
            public float radiusScale { get; set; }
            public MinMaxCurve bounce { get; set; }
            public MinMaxCurve dampen { get; set; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float maxParticleSize { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Transparent = 3000 }
    public enum ShadowCastingMode { On, Off }
    public enum LightProbeUsage { BlendProbes, Off }
    public enum ReflectionProbeUsage { BlendProbes, Off }
    public enum VertexAttribute { Position }
    public enum VertexAttributeFormat { Float32, Float16, UNorm16, SNorm16 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum GraphicsDeviceType { Null, Vulkan }

    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount, baseVertex;
        public MeshTopology topology;
        public Bounds bounds;
    }

    public readonly struct AsyncGPUReadbackRequest
    {
        readonly IntPtr data;
        internal AsyncGPUReadbackRequest(bool hasError, int layerDataSize, IntPtr data) { this.hasError = hasError; this.layerDataSize = layerDataSize; this.data = data; }
        public bool hasError { get; }
        public int layerDataSize { get; }
        /// <summary>The delivered bytes, valid while the callback runs.</summary>
        public IntPtr GetDataRaw(int layer) => data;
    }

    public static class AsyncGPUReadback
    {
        /// <summary>Copies size bytes from offset and hands them to the callback at once; a range outside the buffer, or a disposed one, is an error.</summary>
        public static void Request(GraphicsBuffer buffer, int size, int offset, Action<AsyncGPUReadbackRequest> callback)
        {
            byte[] bytes = buffer.data is { } data && offset >= 0 && size >= 0 && offset + size <= data.Length ? data.AsSpan(offset, size).ToArray() : null;
            GCHandle pin = GCHandle.Alloc(bytes ?? [], GCHandleType.Pinned);
            try { callback(new(bytes is null, bytes?.Length ?? 0, pin.AddrOfPinnedObject())); }
            finally { pin.Free(); }
        }
    }
}
