/*
 * Builds animated flags for the track. FlagBuilder places poles at fixed distance steps plus a
 * pair at the start, and merges all pole geometry into one static mesh. It then creates one
 * FlagCloth for each hoist point, including any mounts the caller passes in. Each FlagCloth lays
 * out a flat grid once in Init and keeps it as a rest pose. On every visible frame it rewrites the
 * vertex positions from that pose using two travelling sine waves. Init must run before the first
 * Update, because Update reads the renderer and the arrays that Init creates.
 */
using UnityEngine;

namespace NeonRain
{
    /// <summary>
    /// Vertex-deformed banner riding the player's wind. 18x10 grid keeps 209
    /// verts per flag; only animates while the renderer is on screen, and
    /// shadow casting is off so the per-frame RecalculateNormals is the
    /// whole CPU cost.
    /// </summary>
    public class FlagCloth : MonoBehaviour
    {
        /// <summary>
        /// Quad counts along the fly and the drop; the vertex grid is one larger in each direction.
        /// </summary>
        private const int Nx = 18, Ny = 10;
        private Mesh mesh;
        /// <summary>
        /// rest holds the undeformed layout built in Init and is never written afterwards; verts is
        /// a reused per-frame buffer, so Update allocates no new array.
        /// </summary>
        private Vector3[] rest, verts;
        private Renderer rend;
        private float width;
        /// <summary>
        /// Per-flag offset added to both wave arguments so neighbouring flags do not flap in step.
        /// </summary>
        private float phase;

        public void Init(float width, float height, Material material, float phase)
        {
            this.width = width;
            this.phase = phase;
            rest = new Vector3[(Nx + 1) * (Ny + 1)];
            verts = new Vector3[rest.Length];
            var uv = new Vector2[rest.Length];
            for (int j = 0; j <= Ny; j++)
                for (int i = 0; i <= Nx; i++)
                {
                    // Row-major index: row j starts at j*(Nx+1), so i=3, j=2 gives 2*19+3 = 41.
                    int k = j * (Nx + 1) + i;
                    // x runs from 0 to width away from the hoist and y runs from 0 down to
                    // -height, so the object's origin is the top corner at the pole; v is flipped
                    // so the top row gets v=1.
                    rest[k] = new Vector3((float)i / Nx * width, -(float)j / Ny * height, 0f);
                    uv[k] = new Vector2((float)i / Nx, 1f - (float)j / Ny);
                }
            var tris = new System.Collections.Generic.List<int>();
            for (int j = 0; j < Ny; j++)
                for (int i = 0; i < Nx; i++)
                {
                    int k = j * (Nx + 1) + i;
                    // Two triangles per cell, built from corners k and k+1 and the row below at
                    // k+Nx+1 and k+Nx+2.
                    tris.Add(k); tris.Add(k + 1); tris.Add(k + Nx + 1);
                    tris.Add(k + 1); tris.Add(k + Nx + 2); tris.Add(k + Nx + 1);
                }
            mesh = new Mesh { name = "Flag" };
            mesh.MarkDynamic();
            mesh.SetVertices(rest);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            // Bounds are set by hand and reach past the rest rectangle (1.2x width, 1.4x height,
            // depth equal to width) so the deformed cloth stays inside them without recomputing
            // bounds each frame; culling, and so isVisible, depends on these bounds.
            mesh.bounds = new Bounds(new Vector3(width * 0.5f, -height * 0.5f, 0f),
                new Vector3(width * 1.2f, height * 1.4f, width));
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            rend = gameObject.AddComponent<MeshRenderer>();
            rend.sharedMaterial = material;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private void Update()
        {
            // When no camera sees the renderer, no work is done and the cloth keeps its last
            // deformed shape.
            if (!rend.isVisible) return;
            float t = Time.time;
            for (int i = 0; i < rest.Length; i++)
            {
                Vector3 r = rest[i];
                float fx = r.x / width;                              // 0 at pole, 1 at tip
                // A slow large wave plus a faster small ripple that also varies with height; both
                // are scaled by fx below, so at fx=0 the z offset is zero and the hoist edge stays
                // pinned.
                float wave = Mathf.Sin(r.x * 2.3f - t * 7f + phase) * 0.16f
                           + Mathf.Sin(r.x * 5.3f + r.y * 1.7f - t * 11f + phase * 1.7f) * 0.05f;
                // The shear grows with fx squared; at the tip of a 3 m flag it pulls the cloth
                // 0.18 m toward the pole and 0.15 m down.
                verts[i] = new Vector3(
                    r.x - fx * fx * 0.06f * width,                   // slight top/bottom shear
                    r.y - fx * fx * 0.05f * width,
                    wave * fx * width * 0.35f);
            }
            mesh.SetVertices(verts);
            // Normals must follow the moved vertices, or lighting would still show the flat rest
            // shape.
            mesh.RecalculateNormals();
        }
    }

    public static class FlagBuilder
    {
        /// <summary>
        /// Height is derived from width: 3 / 1.9 ≈ 1.58 m, before the mount's Scale is applied.
        /// </summary>
        const float FlagWidth = 3.0f, FlagHeight = FlagWidth / 1.9f;   // 1.9:1
        /// <summary>
        /// Fixed horizontal direction from which every flag's heading is derived in Build.
        /// </summary>
        private static readonly Vector3 Wind = new Vector3(0.8f, 0, 0.6f).normalized;

        public static void Build(TrackSpline track, WorldMaterials mats, Transform parent,
            System.Collections.Generic.List<FlagMount> facadeMounts)
        {
            var root = new GameObject("Flags").transform;
            root.SetParent(parent, false);
            var poles = new MeshBuilder();
            // Copy, so the Add calls below leave the caller's list unchanged.
            var mounts = new System.Collections.Generic.List<FlagMount>(facadeMounts);

            int sign = 1;
            // Poles start 60 m along the track and repeat every 75 m; samples in Alley frames get
            // no pole.
            for (float d = 60f; d < track.Length; d += 75f)
            {
                var f = track.FrameAt(d);
                if (f.Zone == TrackZone.Alley) continue;
                // The side flips only when a pole is placed, so skipped alley samples do not break
                // the left/right alternation.
                sign = -sign;
                float poleH = f.Zone == TrackZone.Skyway ? 6.5f : 9.5f;
                var basePos = f.Lateral(sign * (f.HalfWidth + 1.8f), 0) - Vector3.up * 0.1f;
                var top = basePos + Vector3.up * poleH;
                poles.AddBeam(basePos, top, 0.14f, Vector3.forward);
                poles.AddBox(top + Vector3.up * 0.15f, Quaternion.identity, Vector3.one * 0.3f, bottom: true);
                // The hoist sits 0.25 m below the pole top, just under the cap box.
                mounts.Add(new FlagMount { Hoist = top - Vector3.up * 0.25f, Scale = 1f });
            }
            var start = track[0];
            // Start arch: two posts spaced Width + 3 apart across the first frame, with 9.8 passed
            // as Lateral's second argument; each carries a flag at 1.5x scale.
            float arch = start.Width + 3f;
            foreach (int s in new[] { -1, 1 })
            {
                var basePos = start.Lateral(s * arch * 0.5f, 9.8f);
                var top = basePos + Vector3.up * 5f;
                poles.AddBeam(basePos, top, 0.16f, Vector3.forward);
                mounts.Add(new FlagMount { Hoist = top - Vector3.up * 0.2f, Scale = 1.5f });
            }
            poles.Emit(root, "FlagPoles", mats.Metal);

            // Forward is Wind × up, which makes the rotation's local +x equal Wind; flag vertices
            // extend along local +x, so every fly points downwind.
            var rot = Quaternion.LookRotation(Vector3.Cross(Wind, Vector3.up), Vector3.up);
            // A fixed seed gives the same phases on every build; 6.28 spans about one full sine
            // period.
            var rng = new System.Random(76);
            foreach (var m in mounts)
            {
                var go = new GameObject("Flag");
                go.transform.SetParent(root, false);
                go.transform.SetPositionAndRotation(m.Hoist, rot);
                var cloth = go.AddComponent<FlagCloth>();
                cloth.Init(FlagWidth * m.Scale, FlagHeight * m.Scale, mats.Flag, (float)rng.NextDouble() * 6.28f);
            }
            Debug.Log($"[NeonRain] Flags: {mounts.Count}");
        }
    }
}
