/*
 * Bakes a top-down image of the track once when constructed, then draws it with racer markers on
 * each GUI pass. The constructor scans every track frame for its x/z bounds and widens the
 * narrower axis so the map stays square. It then bakes the static map texture and three small
 * white marker sprites. ToMap turns a world position into 0..1 map coordinates, and both baking
 * and drawing use it, so live markers land on the baked line. Draw uses GUI.DrawTexture and
 * changes GUI.color and GUI.matrix, so it must run inside an immediate-mode GUI pass; it restores
 * both before returning.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NeonRain
{
    /// <summary>
    /// Track silhouette as a minimap: the racing line drawn on a dark square,
    /// the player as a chevron aligned with its heading, rivals as dots,
    /// boost pads as bright marks.
    /// </summary>
    public class MiniMap
    {
        private readonly TrackSpline track;
        private readonly Texture2D map, dot, ring, arrow;
        /// <summary>
        /// minX/minZ are the lower corner of a square world region of side extent that covers every
        /// frame position; ToMap measures from this corner and divides by extent.
        /// </summary>
        private readonly float minX, minZ, extent;
        private const int TexSize = 512;
        private const float Margin = 0.08f;

        private static readonly Color Cyan = new Color(0.25f, 0.95f, 1f);
        private static readonly Color Magenta = new Color(1f, 0.25f, 0.85f);

        public MiniMap(TrackSpline track, IReadOnlyList<BoostPadInfo> pads)
        {
            this.track = track;
            float maxX = float.MinValue, maxZ = float.MinValue;
            minX = minZ = float.MaxValue;
            foreach (var f in track.Frames)
            {
                minX = Mathf.Min(minX, f.Position.x); maxX = Mathf.Max(maxX, f.Position.x);
                minZ = Mathf.Min(minZ, f.Position.z); maxZ = Mathf.Max(maxZ, f.Position.z);
            }
            // Using the larger span for both axes keeps one scale on x and z, so the track shape
            // is not stretched.
            extent = Mathf.Max(maxX - minX, maxZ - minZ);
            // Shifts the shorter axis down by half its slack so the track is centred; e.g. x span
            // 400 and z span 300 give extent 400, minZ moves down by 50 and the track sits 50
            // inside each z edge.
            minX -= (extent - (maxX - minX)) * 0.5f;
            minZ -= (extent - (maxZ - minZ)) * 0.5f;

            map = BuildMap(pads);
            dot = Disc(32, 0f);
            ring = Disc(48, 0.72f);
            arrow = Arrow(64);
        }

        private Vector2 ToMap(Vector3 world)
        {
            // Maps the square into [Margin, 1-Margin] with scale 0.84; a point at minX lands at u
            // 0.08 and one at minX+extent at 0.92, leaving room for stamps that spread beyond the
            // centreline.
            float u = Margin + (world.x - minX) / extent * (1f - 2f * Margin);
            float v = Margin + (world.z - minZ) / extent * (1f - 2f * Margin);
            return new Vector2(u, v);
        }

        private Texture2D BuildMap(IReadOnlyList<BoostPadInfo> pads)
        {
            // The buffer starts as all-zero colours, so pixels that are never stamped stay fully
            // transparent and show the box Draw paints underneath.
            var px = new Color[TexSize * TexSize];
            // Feathered stamp: distance-based alpha so lines get antialiased edges.
            void Stamp(Vector2 uv, float radius, Color c, bool overwrite)
            {
                // Stamp paints an anti-aliased disc centred on uv scaled to pixels, visiting a
                // square one pixel wider than the radius and skipping pixels outside the texture.
                float cx = uv.x * TexSize, cy = uv.y * TexSize;
                int r = Mathf.CeilToInt(radius + 1f);
                for (int y = (int)cy - r; y <= (int)cy + r; y++)
                for (int x = (int)cx - r; x <= (int)cx + r; x++)
                {
                    if (x < 0 || y < 0 || x >= TexSize || y >= TexSize) continue;
                    float d = Mathf.Sqrt((x + 0.5f - cx) * (x + 0.5f - cx) + (y + 0.5f - cy) * (y + 0.5f - cy));
                    // Alpha is full inside radius-0.5 and falls to zero at radius+0.5, then is
                    // scaled by the colour's alpha; e.g. radius 3.6 and a pixel centre 3.8 away
                    // give 0.3 times c.a.
                    float a = Mathf.Clamp01(radius + 0.5f - d) * c.a;
                    if (a <= 0f) continue;
                    ref Color dst = ref px[y * TexSize + x];
                    // Overwrite mode sets the colour and keeps the larger alpha, so overlapping
                    // outline stamps do not build up; blend mode lerps toward the opaque colour by
                    // a, so later stamps paint over earlier ones.
                    dst = overwrite ? new Color(c.r, c.g, c.b, Mathf.Max(dst.a, a))
                                    : Color.Lerp(dst, new Color(c.r, c.g, c.b, 1f), a);
                }
            }

            // The dark 9-pixel outline is stamped under every frame first; the coloured line, pads
            // and flag follow in order, each blending over what is already there.
            foreach (var f in track.Frames)
                Stamp(ToMap(f.Position), 9f, new Color(0.02f, 0.01f, 0.05f, 0.85f), true);
            foreach (var f in track.Frames)
            {
                // Skyway frames draw magenta; every other zone draws cyan.
                var c = f.Zone == TrackZone.Skyway ? Magenta : Cyan;
                Stamp(ToMap(f.Position), 3.6f, new Color(c.r, c.g, c.b, 0.85f), false);
            }
            // Each boost pad is located by its distance along the track and gets a larger,
            // near-white blob over the line.
            foreach (var p in pads)
                Stamp(ToMap(track.FrameAt(p.Distance).Position), 5f, new Color(0.7f, 1f, 1f, 1f), false);
            // Start/finish checker flag.
            var start = track[0];
            // Nine stamps across the start frame, with offsets i·Width/8 from -Width/2 to
            // +Width/2; even i (including negatives, since -4 & 1 is 0) gives white and odd i
            // gives black.
            for (int i = -4; i <= 4; i++)
            {
                var c = (i & 1) == 0 ? Color.white : Color.black;
                Stamp(ToMap(start.Lateral(i * start.Width / 8f, 0f)), 2.4f, c, false);
            }

            // Mipmaps with trilinear filtering keep the thin line smooth when Draw shrinks the
            // 512-pixel map into a smaller rect.
            var tex = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, mipChain: true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.name = "MiniMap";
            tex.SetPixels(px);
            // Apply uploads the pixels and builds the mip chain, then drops the CPU copy, so the
            // texture cannot be read back or stamped again after this.
            tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return tex;
        }

        private static Texture2D Disc(int size, float hole)
        {
            var px = new Color[size * size];
            // The radius leaves a one-pixel border so the faded edge fits inside the texture.
            float r = size * 0.5f - 1f;
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(size * .5f, size * .5f));
                // The first factor fades the outer edge over one pixel; the second cuts a hole of
                // radius r·hole. With hole 0 it is at least 1 for all d, giving a solid dot; with
                // size 48 (r 23) and hole 0.72, the ring is opaque from about 16.6 to 22 pixels.
                float a = Mathf.Clamp01(r - d) * Mathf.Clamp01(d - r * hole + 1f);
                px[y * size + x] = new Color(1, 1, 1, a);
            }
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            t.SetPixels(px);
            t.Apply(false, true);
            return t;
        }

        // Chevron pointing up (+z at heading 0) with a notched tail, white so the
        // GUI color can tint it.
        private static Texture2D Arrow(int size)
        {
            // a is the tip, b and d are the outer tail corners and c is the notch; the shape is
            // the two triangles a-b-c and a-c-d, which share the edge a-c.
            Vector2 a = new Vector2(size * 0.5f, size * 0.06f);
            Vector2 b = new Vector2(size * 0.88f, size * 0.92f);
            Vector2 c = new Vector2(size * 0.5f, size * 0.7f);
            Vector2 d = new Vector2(size * 0.12f, size * 0.92f);
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Texture row 0 is the bottom, so flipping y puts the tip, with its small p.y, at
                // the top of the drawn image.
                var p = new Vector2(x + 0.5f, size - y - 0.5f);
                bool inside = InTri(p, a, b, c) || InTri(p, a, c, d);
                // Alpha is hard 0 or 1, with no edge smoothing.
                px[y * size + x] = new Color(1, 1, 1, inside ? 1f : 0f);
            }
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            t.SetPixels(px);
            t.Apply(false, true);
            return t;
        }

        private static bool InTri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float Cross(Vector2 o, Vector2 u, Vector2 v) => (u.x - o.x) * (v.y - o.y) - (u.y - o.y) * (v.x - o.x);
            // These are the signs of the point against each edge; mixed signs mean outside, so
            // either winding order works and points on an edge (zero) count as inside.
            float s1 = Cross(p, a, b), s2 = Cross(p, b, c), s3 = Cross(p, c, a);
            bool neg = s1 < 0 || s2 < 0 || s3 < 0, pos = s1 > 0 || s2 > 0 || s3 > 0;
            return !(neg && pos);
        }

        public void Draw(Rect rect, RaceManager race)
        {
            // Uses the same coordinates as the baked map, scaled into rect, with v flipped because
            // GUI y grows downward while texture rows grow upward.
            Vector2 ToGui(Vector3 world)
            {
                Vector2 m = ToMap(world);
                return new Vector2(rect.x + m.x * rect.width, rect.y + (1f - m.y) * rect.height);
            }

            NeonGui.Box(rect, new Color(0.01f, 0f, 0.03f, 0.55f));
            // Top edge accent.
            NeonGui.Box(new Rect(rect.x, rect.y, rect.width, 3f), Magenta);
            GUI.DrawTexture(rect, map);

            RacerState leader = null;
            // If several racers report Position 1, the last one wins; if none does, leader stays
            // null and no ring is drawn.
            foreach (var r in race.Racers) if (r.Position == 1) leader = r;

            // Rivals first so player chevron draws on top.
            foreach (var r in race.Racers)
            {
                if (r.IsPlayer) continue;
                Vector2 gp = ToGui(r.Craft.transform.position);
                var prev = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, 0.7f);
                GUI.DrawTexture(new Rect(gp.x - 9, gp.y - 9, 18, 18), dot);   // dark halo keeps dots legible
                GUI.color = r.Craft.AccentColor;
                GUI.DrawTexture(new Rect(gp.x - 7, gp.y - 7, 14, 14), dot);
                // A gold ring marks the leader among the rivals.
                if (r == leader)
                {
                    GUI.color = new Color(1f, 0.85f, 0.3f, 0.9f);
                    GUI.DrawTexture(new Rect(gp.x - 12, gp.y - 12, 24, 24), ring);
                }
                // GUI.color is restored for each rival so the next marker starts from the caller's
                // colour.
                GUI.color = prev;
            }

            var p = race.Player;
            Vector2 pg = ToGui(p.Craft.transform.position);
            Vector3 fwd = p.Craft.transform.forward;
            // Yaw is measured in degrees from +z toward +x; e.g. forward (1,0,0) gives 90 and
            // forward (0,0,1) gives 0, which leaves the chevron pointing up.
            float yaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
            var oldMatrix = GUI.matrix;
            var oldColor = GUI.color;
            // Alpha swings between 0.1 and 0.6 about once a second; unscaled time keeps the pulse
            // moving while the game's time scale is zero.
            float pulse = 0.35f + 0.25f * Mathf.Sin(Time.unscaledTime * 6f);
            GUI.color = new Color(Cyan.r, Cyan.g, Cyan.b, pulse);
            GUI.DrawTexture(new Rect(pg.x - 22, pg.y - 22, 44, 44), dot);
            // RotateAroundPivot changes GUI.matrix; it is saved above and restored right after the
            // arrow, so the halo and leader ring stay unrotated.
            GUIUtility.RotateAroundPivot(yaw, pg);
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(pg.x - 17, pg.y - 17, 34, 34), arrow);
            GUI.matrix = oldMatrix;
            if (p == leader)
            {
                GUI.color = new Color(1f, 0.85f, 0.3f, 0.9f);
                GUI.DrawTexture(new Rect(pg.x - 24, pg.y - 24, 48, 48), ring);
            }
            GUI.color = oldColor;
        }
    }
}
