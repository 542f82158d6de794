/*
 * Collects vertices, normals, UVs and triangle indices in four parallel lists and turns them into
 * a mesh on a new GameObject. Each helper appends whole faces, which keeps the lists
 * index-aligned. Beams reduce to AddBox, and AddBox reduces to the flat-normal AddQuad; ToMesh and
 * Emit read whatever has accumulated so far. BatchSet keeps one builder per material and emits a
 * numbered chunk whenever a builder has grown past a vertex cap. A caller asks For a material and
 * calls FlushAll at the end.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NeonRain
{
    /// <summary>
    /// Accumulates static geometry and emits one GameObject with a single
    /// large mesh, to keep draw calls low.
    /// </summary>
    public class MeshBuilder
    {
        /// <summary>
        /// Entry i of Vertices, Normals and UVs describes the same vertex, and Triangles holds
        /// indices into them; the lists are public, so code that appends directly must keep them
        /// equal in length.
        /// </summary>
        public readonly List<Vector3> Vertices = new();
        public readonly List<Vector3> Normals = new();
        public readonly List<Vector2> UVs = new();
        public readonly List<int> Triangles = new();

        public int VertexCount => Vertices.Count;

        /// <summary>
        /// Resets the builder so BatchSet can start the next chunk with the same instance.
        /// </summary>
        public void Clear()
        {
            Vertices.Clear();
            Normals.Clear();
            UVs.Clear();
            Triangles.Clear();
        }

        /// <summary>Quad a->b->c->d (clockwise from above). Flat normals.</summary>
        public void AddQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
            Vector2 uvA, Vector2 uvB, Vector2 uvC, Vector2 uvD, Vector3? normal = null)
        {
            // With no normal given, the face normal is (b-a)×(d-a); every quad adds four fresh
            // vertices, so adjacent faces never share a vertex and stay flat-shaded.
            var n = normal ?? Vector3.Cross(b - a, d - a).normalized;
            int i = Vertices.Count;
            Vertices.Add(a); Vertices.Add(b); Vertices.Add(c); Vertices.Add(d);
            Normals.Add(n); Normals.Add(n); Normals.Add(n); Normals.Add(n);
            UVs.Add(uvA); UVs.Add(uvB); UVs.Add(uvC); UVs.Add(uvD);
            // The quad is split along the a–c diagonal into (a,b,c) and (a,c,d), offset by the
            // vertex count before this quad.
            Triangles.Add(i); Triangles.Add(i + 1); Triangles.Add(i + 2);
            Triangles.Add(i); Triangles.Add(i + 2); Triangles.Add(i + 3);
        }

        /// <summary>
        /// Quad in atlas space. Corner ORDER defines the face normal
        /// (right-hand rule) and winding; UV order is (a,b,c,d) = (bl,tl,tr,br).
        /// </summary>
        public void AddQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Rect uv = default)
        {
            // Corner a gets the Rect's bottom-left, then going around; a default Rect is all
            // zeros, so every corner gets UV (0,0).
            AddQuad(a, b, c, d,
                new Vector2(uv.xMin, uv.yMin), new Vector2(uv.xMin, uv.yMax),
                new Vector2(uv.xMax, uv.yMax), new Vector2(uv.xMax, uv.yMin));
        }

        /// <summary>Quad facing <paramref name="normal"/> (which must be perpendicular to up).</summary>
        public void AddFacingQuad(Vector3 center, Vector3 normal, Vector3 up,
            float width, float height, Rect uv)
        {
            // right is half the width along normal×up and h is half the height along up; the
            // corners follow bottom-left, top-left, top-right, bottom-right.
            var right = Vector3.Cross(normal, up).normalized * (width * 0.5f);
            var h = up.normalized * (height * 0.5f);
            AddQuad(center - right - h, center - right + h, center + right + h, center + right - h, uv);
        }

        /// <summary>Axis-aligned-in-local-space box. Side uvs span world metres so walls don't stretch.</summary>
        public void AddBox(Vector3 center, Quaternion rot, Vector3 size, float uvMeters = 1f, bool bottom = false, Vector2 uvOffset = default)
        {
            var h = size * 0.5f;
            // The box axes are rotated into world space; P maps a corner given as ±1 per axis to
            // its position.
            Vector3 x = rot * Vector3.right, y = rot * Vector3.up, z = rot * Vector3.forward;
            Vector3 P(float sx, float sy, float sz) => center + x * (sx * h.x) + y * (sy * h.y) + z * (sz * h.z);
            float iu = 1f / uvMeters;
            // UV extents are in tiles: a 4 m wide face with uvMeters 2 spans u from 0 to 2, so the
            // texture repeats at a fixed world size.
            float su = size.x * iu, sv = size.y * iu, sw = size.z * iu;
            // Marks where this box's UVs begin so uvOffset shifts only them.
            int first = UVs.Count;
            // Faces in order +z, -z, +x, -x, +y, each passing its axis as the normal explicitly
            // instead of deriving it from winding.
            AddQuad(P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), P(-1, -1, 1), new Vector2(0, 0), new Vector2(0, sv), new Vector2(su, sv), new Vector2(su, 0), z);
            AddQuad(P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1), P(1, -1, -1), new Vector2(0, 0), new Vector2(0, sv), new Vector2(su, sv), new Vector2(su, 0), -z);
            AddQuad(P(1, -1, -1), P(1, 1, -1), P(1, 1, 1), P(1, -1, 1), new Vector2(0, 0), new Vector2(0, sv), new Vector2(sw, sv), new Vector2(sw, 0), x);
            AddQuad(P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), P(-1, -1, -1), new Vector2(0, 0), new Vector2(0, sv), new Vector2(sw, sv), new Vector2(sw, 0), -x);
            AddQuad(P(-1, 1, -1), P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1), new Vector2(0, 0), new Vector2(0, sw), new Vector2(su, sw), new Vector2(su, 0), y);
            if (bottom)
                AddQuad(P(-1, -1, 1), P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), new Vector2(0, 0), new Vector2(0, sw), new Vector2(su, sw), new Vector2(su, 0), -y);
            // A default Vector2 is zero, so without an offset the loop is skipped.
            if (uvOffset != default)
                for (int i = first; i < UVs.Count; i++) UVs[i] += uvOffset;
        }

        /// <summary>Posts/beams: a -> b box with square cross-section.</summary>
        public void AddBeam(Vector3 from, Vector3 to, float thickness, Vector3 upHint)
        {
            var dir = to - from;
            // Segments shorter than 1 cm (squared length below 1e-4) add nothing.
            if (dir.sqrMagnitude < 1e-4f) return;
            // LookRotation needs an up vector not parallel to the direction; when the beam is
            // within about 18 degrees of upHint (|cos| > 0.95), world right is used instead.
            var rot = Quaternion.LookRotation(dir, Mathf.Abs(Vector3.Dot(dir.normalized, upHint)) > 0.95f ? Vector3.right : upHint);
            // Local z runs along the beam with length |dir| and is centred between the ends, so
            // the end caps land on from and to.
            AddBox((from + to) * 0.5f, rot, new Vector3(thickness, thickness, dir.magnitude), bottom: true);
        }

        public Mesh ToMesh(string name)
        {
            var mesh = new Mesh { name = name };
            // 32-bit indices lift the 65,535-vertex limit of the default 16-bit format; chunks
            // here may hold up to the BatchSet cap.
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(Vertices);
            mesh.SetNormals(Normals);
            mesh.SetUVs(0, UVs);
            mesh.SetTriangles(Triangles, 0);
            mesh.RecalculateBounds();
            // Tangents are derived from the stored normals and UVs, so those must be set first.
            mesh.RecalculateTangents();
            return mesh;
        }

        public GameObject Emit(Transform parent, string name, Material material, bool castShadows = true)
        {
            // An empty builder creates no object and returns null, so callers must accept a null
            // result.
            if (VertexCount == 0) return null;
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.isStatic = true;
            go.AddComponent<MeshFilter>().sharedMesh = ToMesh(name);
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = castShadows
                ? UnityEngine.Rendering.ShadowCastingMode.On
                : UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }
    }

    /// <summary>Keyed MeshBuilder pool that splits large batches into chunks.</summary>
    public class BatchSet
    {
        /// <summary>
        /// The cap is checked when a builder is handed out, not as geometry is added, so a chunk
        /// can end above 400,000 vertices by whatever is added after the last check.
        /// </summary>
        private const int MaxVerticesPerChunk = 400_000;
        private readonly Transform parent;
        private readonly string prefix;
        private readonly bool castShadows;
        private readonly Dictionary<Material, MeshBuilder> builders = new();
        /// <summary>
        /// Next chunk number per material, used only to name emitted objects.
        /// </summary>
        private readonly Dictionary<Material, int> chunkIndex = new();

        public BatchSet(Transform parent, string prefix, bool castShadows = true)
        {
            this.parent = parent;
            this.prefix = prefix;
            this.castShadows = castShadows;
        }

        public MeshBuilder For(Material m)
        {
            // The first request creates the builder; later requests flush it first if it is over
            // the cap, then return the same, now empty, instance.
            if (!builders.TryGetValue(m, out var b)) builders[m] = b = new MeshBuilder();
            else if (b.VertexCount > MaxVerticesPerChunk) { Flush(m, b); }
            return b;
        }

        private void Flush(Material m, MeshBuilder b)
        {
            // A missing entry yields 0, so a material's first chunk gets the suffix _0.
            chunkIndex.TryGetValue(m, out int i);
            b.Emit(parent, $"{prefix}_{m.name}_{i}", m, castShadows);
            chunkIndex[m] = i + 1;
            b.Clear();
        }

        public void FlushAll()
        {
            // Emits each builder's remainder (Emit skips empty ones) and drops the builders; chunk
            // numbers are kept, so a later For on the same material continues the numbering.
            foreach (var kv in builders) Flush(kv.Key, kv.Value);
            builders.Clear();
        }
    }
}
