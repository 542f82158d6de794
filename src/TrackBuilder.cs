/*
 * Builds all static circuit geometry from a TrackSpline under a new "Track" object. Build runs the
 * road, rails, lane lights, supports, gantry and boost pads in turn, and each step fills its own
 * MeshBuilder and emits it under that root. Most steps walk the spline frames by index and place
 * vertices with a frame's Lateral offset and Up vector, so the geometry follows banking and slope.
 * The road gets a mesh collider on the given layer. The side walls are invisible mesh colliders.
 * Boost pad placements are both drawn and returned as BoostPadInfo for use elsewhere.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NeonRain
{
    /// <summary>
    /// Procedural geometry for the whole circuit. One mesh of road ribbon, one of side
    /// walls (with physics colliders), lane lights, support columns on the skyway and a
    /// gantry arch at the start line. Everything is batched into a handful of meshes.
    /// </summary>
    public static class TrackBuilder
    {
        public const float RailHeight = 0.9f;
        public const float WallColliderHeight = 6f;

        private const float RoadUvMeters = 12f;
        private const float SlabThickness = 1.4f;

        /// <summary>
        /// The returned list holds one entry for each layout boost pad that lies within the track
        /// length, in layout order.
        /// </summary>
        public static List<BoostPadInfo> Build(TrackSpline track, WorldMaterials mats, Transform parent, int trackLayer)
        {
            var root = new GameObject("Track").transform;
            root.SetParent(parent, false);

            BuildRoad(track, mats, root, trackLayer);
            BuildRails(track, mats, root);
            BuildLaneLights(track, mats, root);
            BuildSupports(track, mats, root);
            BuildGantry(track, mats, root);
            return BuildBoostPads(track, mats, root);
        }

        static void BuildRoad(TrackSpline track, WorldMaterials mats, Transform root, int trackLayer)
        {
            var surface = new MeshBuilder();
            var slab = new MeshBuilder();

            // Six equal lateral strips per segment.
            for (int i = 0; i < track.Count; i++)
            {
                var a = track[i];
                var b = track[i + 1];
                // V advances one texture repeat per 12 m of track distance.
                float v0 = a.Distance / RoadUvMeters;
                // On the last segment, v ends at track.Length rather than at the next frame's
                // Distance.
                float v1 = (i == track.Count - 1 ? track.Length : b.Distance) / RoadUvMeters;
                for (int c = 0; c < 6; c++)
                {
                    // t runs from -0.5 to 0.5 across the width. For strip c = 2 it covers -0.167
                    // to 0.
                    float t0 = c / 6f - 0.5f;
                    float t1 = (c + 1) / 6f - 0.5f;
                    var p0 = a.Lateral(t0 * a.Width, 0f);
                    var p1 = a.Lateral(t1 * a.Width, 0f);
                    var q0 = b.Lateral(t0 * b.Width, 0f);
                    var q1 = b.Lateral(t1 * b.Width, 0f);
                    // U is scaled by a fixed 26 m, not by the frame's width, so the whole ribbon
                    // always spans about 2.17 repeats across whatever its real width is.
                    float u0 = t0 * 26f / RoadUvMeters;
                    float u1 = t1 * 26f / RoadUvMeters;
                    // Every vertex first gets frame a's normal. The fix below then moves the
                    // b-side vertices to b's Up.
                    surface.AddQuad(p0, q0, q1, p1, new Vector2(u0, v0), new Vector2(u0, v1), new Vector2(u1, v1), new Vector2(u1, v0),
                        normal: a.Up);
                }
                // Must run straight after the six AddQuad calls, because it rewrites the last six
                // quads counted back from the end of the normal list.
                FixLastQuadNormals(surface, 6, a.Up, b.Up);

                // Side slab from road level down — only where the road is actually above
                // ground, so the open city floor keeps no vertical faces.
                if (a.Position.y > 1.5f || b.Position.y > 1.5f)
                {
                    // The slab overhangs each road edge by 1 m and hangs 1.4 m below the surface.
                    float lip = 1f;
                    var al = a.Lateral(-a.HalfWidth - lip, 0f);
                    var ar = a.Lateral(a.HalfWidth + lip, 0f);
                    var bl = b.Lateral(-b.HalfWidth - lip, 0f);
                    var br = b.Lateral(b.HalfWidth + lip, 0f);
                    var down = Vector3.down * SlabThickness;
                    // This is the underside. The next two quads close the left and right sides,
                    // with v running along the length of the track.
                    slab.AddQuad(ar + down, br + down, bl + down, al + down, new Vector2(0, v0), new Vector2(0, v1), new Vector2(1, v1), new Vector2(1, v0));
                    slab.AddQuad(al + down, bl + down, bl, al, new Vector2(v0, 0), new Vector2(v1, 0), new Vector2(v1, 1), new Vector2(v0, 1));
                    slab.AddQuad(ar, br, br + down, ar + down, new Vector2(v0, 1), new Vector2(v1, 1), new Vector2(v1, 0), new Vector2(v0, 0));
                }
            }

            var go = surface.Emit(root, "Road", mats.Road);
            go.layer = trackLayer;
            // Exact collider on the ribbon.
            var mc = go.AddComponent<MeshCollider>();
            mc.sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
            slab.Emit(root, "RoadSlab", mats.Concrete, castShadows: true);
        }

        /// <summary>
        /// Assumes each quad appended four normals in argument order, so in the road quads the
        /// second and third vertices are the ones on frame b.
        /// </summary>
        static void FixLastQuadNormals(MeshBuilder mb, int quads, Vector3 upA, Vector3 upB)
        {
            int baseVertex = mb.Normals.Count - quads * 4;
            for (int q = 0; q < quads; q++)
            {
                int vA = baseVertex + q * 4;
                mb.Normals[vA + 1] = upB;
                mb.Normals[vA + 2] = upB;
            }
        }

        /// <summary>
        /// Each side gets a solid rail body and a neon cap in its own material (cyan on the left,
        /// magenta on the right). Each side also gets a tall invisible collision wall.
        /// </summary>
        static void BuildRails(TrackSpline track, WorldMaterials mats, Transform root)
        {
            var body = new MeshBuilder();
            var neonL = new MeshBuilder();
            var neonR = new MeshBuilder();
            var wallL = new MeshBuilder();
            var wallR = new MeshBuilder();

            float thick = 0.35f;
            for (int i = 0; i < track.Count; i++)
            {
                var a = track[i];
                var b = track[i + 1];
                for (int side = -1; side <= 1; side += 2)
                {
                    // The rail centre lies half its 0.35 m thickness beyond the road edge, so its
                    // inner face sits exactly on the edge at side * HalfWidth.
                    float offA = side * (a.HalfWidth + 0.175f);
                    float offB = side * (b.HalfWidth + 0.175f);
                    var inA = a.Lateral(offA - side * thick * 0.5f, 0);
                    var outA = a.Lateral(offA + side * thick * 0.5f, 0);
                    var inB = b.Lateral(offB - side * thick * 0.5f, 0);
                    var outB = b.Lateral(offB + side * thick * 0.5f, 0);
                    var top = a.Up * RailHeight;
                    var topB = b.Up * RailHeight;
                    // The neon lip on the inner face covers the top 0.12 m of the 0.9 m rail.
                    var under = a.Up * 0.12f;
                    var underB = b.Up * 0.12f;

                    // Grey body: inner and outer faces; neon on the top and inner lip.
                    if (side < 0)
                    {
                        body.AddQuad(inA, inA + top, inB + topB, inB);
                        body.AddQuad(outB, outB + topB, outA + top, outA);
                        neonL.AddQuad(outA + top, outB + topB, inB + topB, inA + top, GlyphAtlas.Solid);
                        neonL.AddQuad(inA + top - under, inA + top, inB + topB, inB + topB - underB, GlyphAtlas.Solid);
                    }
                    else
                    {
                        // On the right side the vertex order is mirrored so that the faces point
                        // outward.
                        body.AddQuad(inB, inB + topB, inA + top, inA);
                        body.AddQuad(outA, outA + top, outB + topB, outB);
                        neonR.AddQuad(inA + top, inB + topB, outB + topB, outA + top, GlyphAtlas.Solid);
                        neonR.AddQuad(inB + topB - underB, inB + topB, inA + top, inA + top - under, GlyphAtlas.Solid);
                    }

                    // Invisible double-sided wall faces for the physics engine, starting
                    // just below the road edge.
                    var wb = side < 0 ? wallL : wallR;
                    // The collision wall starts 1 m below the road edge and rises 7 m, so its top
                    // is 6 m above the road.
                    var baseA = a.Lateral(side * a.HalfWidth, 0f) - a.Up * 1f;
                    var baseB = b.Lateral(side * b.HalfWidth, 0f) - b.Up * 1f;
                    var rise = a.Up * 7f;
                    var riseB = b.Up * 7f;
                    // Both windings are added so the wall collides from either side.
                    wb.AddQuad(baseA, baseA + rise, baseB + riseB, baseB, Rect.zero);
                    wb.AddQuad(baseB, baseB + riseB, baseA + rise, baseA, Rect.zero);
                }
            }

            body.Emit(root, "RailBody", mats.Metal, castShadows: true);
            neonL.Emit(root, "RailLeft", mats.RailCyan);
            neonR.Emit(root, "RailMagenta", mats.RailMagenta);

            AddWallCollider(root, "WallLeft", wallL);
            AddWallCollider(root, "WallRight", wallR);
        }

        /// <summary>
        /// The object has a collider but no renderer, so nothing is drawn.
        /// </summary>
        static void AddWallCollider(Transform root, string name, MeshBuilder mb)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root, false);
            go.isStatic = true;
            var mc = go.AddComponent<MeshCollider>();
            mc.sharedMesh = mb.ToMesh(name);
            // With Minimum combine, the friction at contact is at most 0.05, whatever the craft's
            // material is. Bounce is averaged with the other collider.
            mc.sharedMaterial = new PhysicsMaterial("Wall")
            {
                dynamicFriction = 0.05f,
                staticFriction = 0.05f,
                bounciness = 0.15f,
                frictionCombine = PhysicsMaterialCombine.Minimum,
                bounceCombine = PhysicsMaterialCombine.Average
            };
        }

        /// <summary>
        /// Dashes are everyN frames long, with a new dash every stride frames. At 1 m spacing that
        /// is a 4 m dash every 9 m.
        /// </summary>
        static void BuildLaneLights(TrackSpline track, WorldMaterials mats, Transform root)
        {
            var mb = new MeshBuilder();
            int everyN = Mathf.Max(1, Mathf.RoundToInt(4f / track.Spacing));
            // Stride is kept at least one frame longer than a dash, so each dash leaves a gap
            // before the next.
            int stride = Mathf.Max(everyN + 1, Mathf.RoundToInt(9f / track.Spacing));
            for (int i = 0; i < track.Count; i += stride)
            {
                var a = track[i];
                var b = track[i + everyN];
                // The lane type is read from the dash's starting frame only. Avenue frames get
                // three centre lines at ±0.33 and 0 of the width, and every other zone gets one.
                float[] lanes = a.Zone == TrackZone.Avenue ? new[] { -0.33f, 0f, 0.33f } : new[] { 0f };
                foreach (var lane in lanes)
                {
                    float offA = lane * a.Width;
                    float offB = lane * b.Width;
                    // Each dash is 0.36 m wide and lifted 0.03 m above the road.
                    mb.AddQuad(a.Lateral(offA - 0.18f, 0.03f), b.Lateral(offB - 0.18f, 0.03f),
                        b.Lateral(offB + 0.18f, 0.03f), a.Lateral(offA + 0.18f, 0.03f), GlyphAtlas.Solid);
                }
            }
            mb.Emit(root, "LaneLights", mats.LaneLight);
        }

        /// <summary>
        /// Places a concrete column and a crossbeam about every 32 m along the track, but only
        /// where the road is raised.
        /// </summary>
        static void BuildSupports(TrackSpline track, WorldMaterials mats, Transform root)
        {
            var mb = new MeshBuilder();
            int stride = Mathf.RoundToInt(32f / track.Spacing);
            for (int i = 0; i < track.Count; i += stride)
            {
                var f = track[i];
                float bottom = f.Position.y - SlabThickness;
                // Skips any frame whose slab underside is lower than 3 m above ground.
                if (bottom < 3f) continue;
                // Only the heading on the horizontal plane is used, so columns stay vertical on
                // slopes and banks.
                var rot = Quaternion.LookRotation(Vector3.ProjectOnPlane(f.Forward, Vector3.up).normalized, Vector3.up);
                var basePos = new Vector3(f.Position.x, 0f, f.Position.z);
                // The column runs from y = 0 up to the underside of the slab.
                mb.AddBox(basePos + Vector3.up * (bottom * 0.5f), rot, new Vector3(3f, bottom, 3f), uvMeters: 4f);
                // The crossbeam is 1.8 m tall and centred 0.9 m below the slab underside, so its
                // top meets the slab exactly.
                mb.AddBox(basePos + Vector3.up * (bottom - RailHeight), rot, new Vector3(f.Width + 2f, 1.8f, 2.4f), uvMeters: 4f);
            }
            mb.Emit(root, "SkywaySupports", mats.Concrete, castShadows: true);
        }

        /// <summary>
        /// The arch is built on frame 0 and is 9 m high, and it spans the road width plus 3 m.
        /// </summary>
        static void BuildGantry(TrackSpline track, WorldMaterials mats, Transform root)
        {
            // Start-line arch: two uprights, a cross beam, checkered light rows on both
            // faces of the beam and a checkered line on the road.
            var f0 = track[0];
            var body = new MeshBuilder();
            var lights = new MeshBuilder();
            var rot = Quaternion.LookRotation(f0.Forward, f0.Up);
            float half = 9f;
            float span = f0.Width + 3f;
            for (int s = -1; s <= 1; s += 2)
                body.AddBox(f0.Lateral(s * span * 0.5f, half * 0.5f), rot, new Vector3(1.2f, half, 1.2f), 2f, true);
            body.AddBox(f0.Lateral(0f, half), rot, new Vector3(span + 1.2f, 1.6f, SlabThickness), 2f, true);
            // The beam is split into 24 cells, and two rows of lights alternate in a checker
            // pattern.
            float step = span / 24f;
            for (int i = 0; i < 24; i++)
                for (int row = 0; row < 2; row++)
                {
                    // Row 0 keeps the even cells and row 1 keeps the odd ones, so each face shows
                    // 24 lights.
                    if ((i + row) % 2 == 1) continue;
                    var p = f0.Lateral(-span * 0.5f + step * (i + 0.5f), half - 0.4f + row * 0.8f);
                    // At 0.71 m, the lights sit just beyond the beam's 0.7 m half-depth, which
                    // keeps them from overlapping the beam faces.
                    lights.AddFacingQuad(p - f0.Forward * 0.71f, -f0.Forward, f0.Up, step, 0.8f, GlyphAtlas.Solid);
                    lights.AddFacingQuad(p + f0.Forward * 0.71f, f0.Forward, f0.Up, step, 0.8f, GlyphAtlas.Solid);
                }
            for (int i = 0; i < 24; i++)
            {
                if (i % 2 == 1) continue;
                // The start line uses 12 lit cells out of 24 across the road, each 1.2 m long,
                // raised 0.04 m.
                var p = f0.Lateral(-f0.HalfWidth + f0.Width / 24f * (i + 0.5f), 0.04f);
                lights.AddFacingQuad(p, f0.Up, f0.Forward, f0.Width / 24f, 1.2f, GlyphAtlas.Solid);
            }
            body.Emit(root, "Gantry", mats.Metal, castShadows: true);
            lights.Emit(root, "GantryLights", mats.LaneLight);
        }

        /// <summary>
        /// Layout lateral values are scaled by the local half width. So 1 puts a pad's centre on
        /// the road edge, and 0 puts it on the centreline.
        /// </summary>
        static List<BoostPadInfo> BuildBoostPads(TrackSpline track, WorldMaterials mats, Transform root)
        {
            var result = new List<BoostPadInfo>();
            var mb = new MeshBuilder();
            foreach (var (distance, lateral) in TrackLayout.BoostPads)
            {
                // Pads at or beyond the track length are dropped from both the mesh and the
                // returned list.
                if (distance >= track.Length) continue;
                var f = track.FrameAt(distance);
                float halfWidth = 3.2f;
                float length = 10f;
                var info = new BoostPadInfo
                {
                    Distance = distance,
                    Lateral = lateral * f.HalfWidth,
                    HalfWidth = halfWidth,
                    Length = length
                };
                result.Add(info);
                // Three quads along the direction of travel.
                for (int c = 0; c < 3; c++)
                {
                    // Quads are centred at -3.4, 0 and +3.4 m and are each 3.2 m long. Together
                    // they cover about distance ±5 m, which matches Length 10.
                    var fs = track.FrameAt(distance + c * 3.4f - 3.4f);
                    var p = fs.Lateral(info.Lateral, 0.05f);
                    // Each quad is 6.4 m wide, twice HalfWidth, and is sampled from the whole
                    // texture.
                    mb.AddFacingQuad(p, fs.Up, fs.Forward, halfWidth * 2f, 3.2f, new Rect(0, 0, 1, 1));
                }
            }
            mb.Emit(root, "BoostPads", mats.BoostPad);
            return result;
        }
    }

    /// <summary>
    /// Holds the material set shared by the world builders, grouped in the inspector by use.
    /// </summary>
    [System.Serializable]
    public class WorldMaterials
    {
        [Header("Surfaces")]
        public Material Road;
        public Material Ground;
        public Material Concrete;
        public Material Metal;
        public Material[] Facades;
        public Material SignBacking;
        public Material Shopfront;
        [Header("Neon")]
        public Material[] Neon;
        public Color[] NeonColors;
        public Material[] Screens;
        public Material RailCyan, RailMagenta, LaneLight, BoostPad;
        public Material WarmLamp, Beacon, Flag;
        [Header("Craft")]
        public Material CraftPaint, CraftCarbon, CraftGlass, CraftEngine;
        [Header("Particles")]
        public Material RainStreak, Splash, Spray, DataRain, Trail, Sparks;

        /// <summary>Weighted random pick of a neon colour index.</summary>
        public int NeonIndex(System.Random rng)
        {
            // Returns values from 0 to 7, so any array indexed with it needs at least eight
            // entries. The weights are 18% for index 5, 16% each for 0 and 1, 14% for 7, 12% for
            // 4, 9% for 6, 8% for 2 and 7% for 3.
            double r = rng.NextDouble();
            if (r < 0.18) return 5;
            if (r < 0.34) return 0;
            if (r < 0.50) return 1;
            if (r < 0.64) return 7;
            if (r < 0.76) return 4;
            if (r < 0.85) return 6;
            if (r < 0.93) return 2;
            return 3;
        }
    }
}
