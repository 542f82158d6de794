// Stand-in for Unity's rendering types (written for Neon Rain from how its scripts call them; not Unity's code).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // Nothing is drawn here: materials, renderers, lights and particle systems keep the settings they are given.
    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        internal Material(string name) { this.name = name; }

        public Material(Material source)
        {
            name = source.name;
            foreach (var kv in source.colors) colors[kv.Key] = kv.Value;
        }

        public void SetColor(string name, Color value) => colors[name] = value;
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = Array.Empty<Vector3>(), norms = Array.Empty<Vector3>();
        Vector2[] uvs = Array.Empty<Vector2>();
        int[] tris = Array.Empty<int>();
        IndexFormat format;
        Bounds box;

        // Cheap access for the physics stand-in: the live arrays (no copies) and a change counter.
        internal Vector3[] VertexData => verts;
        internal int[] TriangleData => tris;
        internal int Version;

        public IndexFormat indexFormat { get => format; set { format = value; Version++; } }
        public Bounds bounds { get => box; set { box = value; Version++; } }

        // Array properties copy in and out, as Unity's do.
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => SetVertices(value); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set { Fill(ref norms, value); Version++; } }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => SetUVs(0, value); }
        public int[] triangles { get => (int[])tris.Clone(); set => SetTriangles(value); }

        public void SetVertices(List<Vector3> inVertices) => SetVertices(CollectionsMarshal.AsSpan(inVertices));
        public void SetVertices(Vector3[] inVertices) => SetVertices((ReadOnlySpan<Vector3>)inVertices);
        void SetVertices(ReadOnlySpan<Vector3> v) { Fill(ref verts, v); Version++; }

        public void SetNormals(List<Vector3> inNormals) { Fill(ref norms, CollectionsMarshal.AsSpan(inNormals)); Version++; }

        public void SetUVs(int channel, List<Vector2> inUVs) => SetUVs(channel, CollectionsMarshal.AsSpan(inUVs));
        public void SetUVs(int channel, Vector2[] inUVs) => SetUVs(channel, (ReadOnlySpan<Vector2>)inUVs);
        void SetUVs(int channel, ReadOnlySpan<Vector2> v)
        {
            // Only UV channel 0 is stored here, and any other channel logs an error and drops the
            // data, unlike Unity, which keeps UV channels 0 to 7.
            if (channel != 0) { Debug.LogError($"Mesh {name}: only UV channel 0 is kept"); return; }
            Fill(ref uvs, v);
            Version++;
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            if (submesh != 0) { Debug.LogError($"Mesh {name}: submesh {submesh} out of range"); return; }
            SetTriangles(CollectionsMarshal.AsSpan(triangles));
        }

        void SetTriangles(ReadOnlySpan<int> t)
        {
            if (t.Length % 3 != 0) { Debug.LogError($"Mesh {name}: triangle index count must be a multiple of 3"); return; }
            if (format == IndexFormat.UInt16 && verts.Length > 65536)
            {
                Debug.LogError($"Mesh {name}: {verts.Length} vertices need IndexFormat.UInt32");
                return;
            }
            foreach (int i in t)
                if ((uint)i >= (uint)verts.Length) { Debug.LogError($"Mesh {name}: triangle index {i} out of bounds"); return; }
            Fill(ref tris, t);
            RecalculateBounds();
        }

        // Each vertex gets the normalised sum of its triangles' face normals; the cross product's length (twice
        // the triangle's area) weights them.
        public void RecalculateNormals()
        {
            if (norms.Length != verts.Length) norms = new Vector3[verts.Length];
            else Array.Clear(norms);
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                Vector3 f = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                norms[a] += f; norms[b] += f; norms[c] += f;
            }
            for (int i = 0; i < norms.Length; i++) norms[i] = norms[i].normalized;
            Version++;
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts)
            {
                if (v.x < min.x) min.x = v.x; else if (v.x > max.x) max.x = v.x;
                if (v.y < min.y) min.y = v.y; else if (v.y > max.y) max.y = v.y;
                if (v.z < min.z) min.z = v.z; else if (v.z > max.z) max.z = v.z;
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Tangents and the dynamic-buffer hint only feed the GPU renderer, which isn't rebuilt.
        public void RecalculateTangents() { }
        public void MarkDynamic() { }

        internal Mesh Copy() => new Mesh
        {
            name = name + " Instance", format = format, box = box,
            verts = (Vector3[])verts.Clone(), norms = (Vector3[])norms.Clone(),
            uvs = (Vector2[])uvs.Clone(), tris = (int[])tris.Clone(),
        };

        // Reuses the array when the size matches (the getters hand out copies, so nobody else holds it).
        static void Fill<T>(ref T[] dst, ReadOnlySpan<T> src)
        {
            if (dst.Length != src.Length) dst = new T[src.Length];
            src.CopyTo(dst);
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh shared, own;
        public Mesh sharedMesh { get => shared; set => shared = value; }

        // Like Unity: the first access swaps the shared mesh for a copy owned by this filter.
        public Mesh mesh
        {
            get
            {
                if (shared != null && !ReferenceEquals(shared, own)) shared = own = shared.Copy();
                return shared;
            }
            set => shared = value;
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        // World-space bounds; renderers without a mesh are a point at the transform.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // True while the world bounds intersect the main camera's view frustum.
        public bool isVisible
        {
            // Unity reports true when any camera renders the object, including scene view and
            // shadow passes, based on the last rendered frame. Here only the main camera's frustum
            // counts, and it is tested live on each read.
            get
            {
                if (!gameObject.activeInHierarchy) return false;
                var cam = Camera.main;
                return cam != null && cam.Sees(bounds);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                var mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null) return base.bounds;
                Vector3 c = mesh.bounds.center, e = mesh.bounds.extents;
                var t = transform;
                var world = new Bounds(t.TransformPoint(c - e), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    world.Encapsulate(t.TransformPoint(c + new Vector3(
                        (i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
                return world;
            }
        }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public Gradient colorGradient { get; set; } = new Gradient();
        public bool emitting { get; set; } = true;
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float intensity { get; set; } = 1f;
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;   // vertical, degrees
        /// <summary>
        /// Clip distances are fixed internal constants in this stub, unlike Unity's Camera, whose
        /// nearClipPlane and farClipPlane are settable and default to 0.3 and 1000.
        /// </summary>
        internal const float nearClipPlane = 0.1f, farClipPlane = 2000f;

        static Camera cached;
        static int cachedFrame = -1;

        // The first enabled, live camera tagged MainCamera; the answer is kept for the frame while it still holds.
        public static Camera main
        {
            get
            {
                if (cachedFrame == Time.frameCount && cached != null && cached.IsMain) return cached;
                cachedFrame = Time.frameCount;
                cached = null;
                foreach (var c in Engine.Live<Camera>())
                    if (c.IsMain) return cached = c;
                return null;
            }
        }

        bool IsMain => enabled && gameObject.activeInHierarchy && gameObject.tag == "MainCamera";

        // Frustum test: the box is out if it lies wholly behind one of the six planes (normals point inward).
        internal bool Sees(Bounds b)
        {
            var t = transform;
            Vector3 p = t.position, f = t.forward, r = t.right, u = t.up, c = b.center, e = b.extents;
            float tanV = MathF.Tan(fieldOfView * 0.5f * MathF.PI / 180f);
            float tanH = tanV * Screen.width / (float)Math.Max(Screen.height, 1);
            bool Out(Vector3 n, Vector3 onPlane) =>
                Vector3.Dot(n, c - onPlane) + Math.Abs(n.x) * e.x + Math.Abs(n.y) * e.y + Math.Abs(n.z) * e.z < 0f;
            return !(Out(f, p + f * nearClipPlane) || Out(-f, p + f * farClipPlane)
                || Out(r + f * tanH, p) || Out(f * tanH - r, p) || Out(u + f * tanV, p) || Out(f * tanV - u, p));
        }
    }

    public struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public sealed class AnimationCurve
    {
        internal readonly Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = (Keyframe[])keys.Clone();
            Array.Sort(this.keys, (a, b) => a.time.CompareTo(b.time));
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        GradientColorKey[] colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])colors.Clone();
            set { colors = (GradientColorKey[])value.Clone(); Array.Sort(colors, (a, b) => a.time.CompareTo(b.time)); }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])alphas.Clone();
            set { alphas = (GradientAlphaKey[])value.Clone(); Array.Sort(alphas, (a, b) => a.time.CompareTo(b.time)); }
        }
    }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box, Circle, Edge }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront }

    // Keeps its settings and counts emissions; particles aren't simulated or drawn.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // main
        internal MinMaxCurve StartLifetime = 5f, StartSpeed = 5f, StartSize = 1f, StartRotation = 0f, GravityModifier = 0f;
        internal MinMaxGradient StartColor = Color.white;
        internal int MaxParticles = 1000;
        internal ParticleSystemSimulationSpace SimulationSpace;
        internal bool Prewarm, Loop = true;
        // shape
        internal bool ShapeEnabled = true;
        internal ParticleSystemShapeType ShapeType = ParticleSystemShapeType.Cone;
        internal Vector3 ShapeScale = Vector3.one, ShapeRotation;
        internal float ShapeAngle = 25f, ShapeRadius = 1f;
        // emission
        internal bool EmissionEnabled = true;
        internal MinMaxCurve RateOverTime = 10f;
        // velocity, size and colour over lifetime
        internal bool VelocityEnabled, SizeEnabled, ColorEnabled;
        internal ParticleSystemSimulationSpace VelocitySpace;
        internal MinMaxCurve VelocityX, VelocityY, VelocityZ, Size = 1f;
        internal MinMaxGradient LifetimeColor = Color.white;

        internal int Emitted;             // running count of particles asked for through Emit
        internal Vector3 LastEmitPosition;
        bool playing = true;              // plays on awake, as Unity's default

        public MainModule main => new MainModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);


        public void Play(bool withChildren = true) => SetPlaying(true, withChildren);

        /// <summary>
        /// stopBehavior is ignored here and stopping only clears the playing flag, whereas Unity's
        /// StopEmittingAndClear also removes the particles already alive.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
            => SetPlaying(false, withChildren);

        void SetPlaying(bool on, bool withChildren)
        {
            playing = on;
            if (withChildren)
                foreach (var ps in GetComponentsInChildren<ParticleSystem>()) ps.playing = on;
        }

        public void Emit(int count) { Emitted += count; LastEmitPosition = transform.position; }
        public void Emit(EmitParams emitParams, int count) { Emitted += count; LastEmitPosition = emitParams.position; }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
        }

        public struct MinMaxCurve
        {
            internal float constantMin, constantMax, curveMultiplier;
            internal AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            internal Color colorMin, colorMax;
            internal Gradient gradient;
            public MinMaxGradient(Color color) { colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }

        // Module views write straight through to their system.
        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public MinMaxCurve startLifetime { get => s.StartLifetime; set => s.StartLifetime = value; }
            public MinMaxCurve startSpeed { get => s.StartSpeed; set => s.StartSpeed = value; }
            public MinMaxCurve startSize { get => s.StartSize; set => s.StartSize = value; }
            public MinMaxCurve startRotation { get => s.StartRotation; set => s.StartRotation = value; }
            public MinMaxGradient startColor { get => s.StartColor; set => s.StartColor = value; }
            public int maxParticles { get => s.MaxParticles; set => s.MaxParticles = value; }
            public MinMaxCurve gravityModifier { get => s.GravityModifier; set => s.GravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.SimulationSpace; set => s.SimulationSpace = value; }
            public bool prewarm { get => s.Prewarm; set => s.Prewarm = value; }
            public bool loop { get => s.Loop; set => s.Loop = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.ShapeEnabled; set => s.ShapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.ShapeType; set => s.ShapeType = value; }
            public Vector3 scale { get => s.ShapeScale; set => s.ShapeScale = value; }
            public Vector3 rotation { get => s.ShapeRotation; set => s.ShapeRotation = value; }
            public float angle { get => s.ShapeAngle; set => s.ShapeAngle = value; }
            public float radius { get => s.ShapeRadius; set => s.ShapeRadius = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.EmissionEnabled; set => s.EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.RateOverTime; set => s.RateOverTime = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.VelocityEnabled; set => s.VelocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => s.VelocitySpace; set => s.VelocitySpace = value; }
            public MinMaxCurve x { get => s.VelocityX; set => s.VelocityX = value; }
            public MinMaxCurve y { get => s.VelocityY; set => s.VelocityY = value; }
            public MinMaxCurve z { get => s.VelocityZ; set => s.VelocityZ = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.SizeEnabled; set => s.SizeEnabled = value; }
            public MinMaxCurve size { get => s.Size; set => s.Size = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.ColorEnabled; set => s.ColorEnabled = value; }
            public MinMaxGradient color { get => s.LifetimeColor; set => s.LifetimeColor = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public ParticleSystemSortMode sortMode { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }

    public class Volume : Behaviour
    {
        public float weight = 1f;
        public VolumeProfile sharedProfile;
        VolumeProfile instance;

        // Like Unity: the first read makes this volume its own copy of the shared profile.
        public VolumeProfile profile
        {
            get
            {
                if (instance == null) instance = sharedProfile != null ? sharedProfile.Copy() : new VolumeProfile();
                return instance;
            }
            set => instance = value;
        }

        public bool HasInstantiatedProfile() => instance != null;
    }

    public class VolumeProfile : ScriptableObject
    {
        internal readonly List<VolumeComponent> components = new List<VolumeComponent>();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c is T t) { component = t; return true; }
            component = null;
            return false;
        }

        // The stand-in's components carry no parameters, so there is nothing for `overrides` to switch on.
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (TryGet<T>(out _)) throw new InvalidOperationException($"{typeof(T).Name} is already in profile {name}");
            var c = (T)Activator.CreateInstance(typeof(T));
            c.name = typeof(T).Name;
            components.Add(c);
            return c;
        }

        internal VolumeProfile Copy()
        {
            var p = new VolumeProfile { name = name + "(Clone)" };
            foreach (var c in components)
            {
                // Only name and active reach the copy, while Unity instantiates each component so
                // that its serialized field values carry over as well.
                var copy = (VolumeComponent)Activator.CreateInstance(c.GetType());
                copy.name = c.name;
                copy.active = c.active;
                p.components.Add(copy);
            }
            return p;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class HDAdditionalCameraData : MonoBehaviour
    {
        public bool allowDeepLearningSuperSampling;
    }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public bool affectsVolumetric = true;
        public float volumetricDimmer = 1f;
    }

    public sealed class MotionBlur : VolumeComponent { }

    // In this namespace because the scripts reach it through `using UnityEngine.Rendering.HighDefinition` alone.
    public class DynamicResolutionHandler
    {
        public static DynamicResolutionHandler instance { get; } = new DynamicResolutionHandler();

        // No dynamic resolution here: frames always render at full size.
        public float GetCurrentScale() => 1f;
    }

    public static class HDDynamicResolutionPlatformCapabilities
    {
        // No NVIDIA GPU on this machine, so DLSS is never found.
        public static bool DLSSDetected => false;
    }
}
