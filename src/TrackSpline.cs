/*
 * Turns a closed ring of nodes into evenly spaced track frames. Densify samples a centripetal
 * Catmull-Rom curve with a running arc length, Resample cuts it into equal steps, and BuildFrames
 * adds heading, banked basis vectors and smoothed curvature. The constructor must call them in
 * that order, since BuildFrames reads the Frames and Spacing that Resample sets. After that, every
 * index and distance wraps around the loop, so lookups, nearest-frame search and index differences
 * treat the track as circular. A small extension returns a component on a GameObject, adding it
 * when absent.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NeonRain
{
    public class TrackSpline
    {
        public float Length { get; private set; }
        public float Spacing { get; private set; }
        public int Count => Frames.Count;

        public readonly List<TrackFrame> Frames = new();

        public TrackSpline(IReadOnlyList<TrackNode> nodes, float spacing = 2f, float bankPerCurvature = 700f, float maxBank = 16f)
        {
            var dense = Densify(nodes);
            Resample(dense, spacing);
            BuildFrames(bankPerCurvature, maxBank);
        }

        /// <summary>
        /// The double modulo also maps negative indices: with Count 100, Wrap(-3) is ((-3 % 100) +
        /// 100) % 100 = 97.
        /// </summary>
        public int Wrap(int i) => ((i % Count) + Count) % Count;

        public float WrapDistance(float d) => ((d % Length) + Length) % Length;

        public TrackFrame this[int i] => Frames[Wrap(i)];

        /// <summary>
        /// Blends the two frames around the wrapped distance, and the last frame blends into frame
        /// 0 through the wrapping indexer. Bank, Curvature and Zone are copied from the earlier
        /// frame without blending.
        /// </summary>
        public TrackFrame FrameAt(float distance)
        {
            float d = WrapDistance(distance);
            float f = d / Spacing;
            int i = Mathf.FloorToInt(f);
            float t = f - i;
            var a = this[i];
            var b = this[i + 1];
            var frame = a;
            frame.Position = Vector3.Lerp(a.Position, b.Position, t);
            frame.Forward = Vector3.Slerp(a.Forward, b.Forward, t).normalized;
            frame.Right = Vector3.Slerp(a.Right, b.Right, t).normalized;
            frame.Up = Vector3.Slerp(a.Up, b.Up, t).normalized;
            frame.Width = Mathf.Lerp(a.Width, b.Width, t);
            frame.Distance = d;
            return frame;
        }

        /// <summary>
        /// With a hint, only the 2*window+1 frames around it are checked. A hit within 40 units
        /// (squared 1600) is returned at once; otherwise the full scan starts from that windowed
        /// best.
        /// </summary>
        public int ClosestIndex(Vector3 pos, int hint = -1, int window = 50)
        {
            int best = 0;
            float bestSqr = float.MaxValue;
            if (hint >= 0)
            {
                for (int o = -window; o <= window; o++)
                {
                    int i = Wrap(hint + o);
                    float s = (Frames[i].Position - pos).sqrMagnitude;
                    if (s < bestSqr) { bestSqr = s; best = i; }
                }
                if (bestSqr < 40f * 40f) return best;
            }
            for (int i = 0; i < Count; i++)
            {
                float s = (Frames[i].Position - pos).sqrMagnitude;
                if (s < bestSqr) { bestSqr = s; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Gives the shorter signed step around the loop: with Count 100, going from 95 to 3 gives
        /// -92, which becomes +8.
        /// </summary>
        public int IndexDelta(int from, int to)
        {
            int d = to - from;
            if (d > Count / 2) d -= Count;
            if (d < -Count / 2) d += Count;
            return d;
        }

        private struct DensePoint
        {
            public Vector3 P;
            public float W;
            public TrackZone Z;
            public float D;
        }

        private static List<DensePoint> Densify(IReadOnlyList<TrackNode> nodes)
        {
            int n = nodes.Count;
            const int segs = 96;
            // Each node i sweeps toward node i+1, with wrapped neighbours i-1 and i+2 as outer
            // control points. t stops at 95/96, so a segment's end point comes as the next
            // segment's first sample. D sums chord lengths, starting at 0 on node 0.
            var pts = new List<DensePoint>(n * segs + 1);
            float acc = 0f;
            Vector3 prev = nodes[0].Position;
            for (int i = 0; i < n; i++)
            {
                var a = nodes[i];
                var b = nodes[(i + 1) % n];
                var p0 = nodes[((i - 1) + n) % n].Position;
                var p3 = nodes[(i + 2) % n].Position;
                for (int s = 0; s < segs; s++)
                {
                    float t = s / (float)segs;
                    var p = CatmullRom(p0, a.Position, b.Position, p3, t);
                    acc += Vector3.Distance(prev, p);
                    prev = p;
                    pts.Add(new DensePoint
                    {
                        P = p,
                        W = Mathf.Lerp(a.Width, b.Width, Mathf.SmoothStep(0, 1, t)),
                        Z = t < 0.5f ? a.Zone : b.Zone,
                        D = acc
                    });
                }
            }
            // Node 0 is appended again to close the loop, so the last D is the full loop length
            // that Resample uses.
            acc += Vector3.Distance(prev, nodes[0].Position);
            pts.Add(new DensePoint { P = nodes[0].Position, W = nodes[0].Width, Z = nodes[0].Zone, D = acc });
            return pts;
        }

        private void Resample(List<DensePoint> dense, float spacing)
        {
            Length = dense[dense.Count - 1].D;
            // Spacing is recomputed so that count*Spacing equals Length exactly. For example, a
            // Length of 1000.6 with spacing 2 gives 500 frames 2.0012 apart, and the minimum is 8
            // frames.
            int count = Mathf.Max(8, Mathf.RoundToInt(Length / spacing));
            Spacing = Length / count;
            int seg = 0;
            for (int i = 0; i < count; i++)
            {
                float dist = i * Spacing;
                while (seg < dense.Count - 2 && dense[seg + 1].D < dist) seg++;
                var a = dense[seg];
                var b = dense[seg + 1];
                float t = Mathf.InverseLerp(a.D, b.D, dist);
                Frames.Add(new TrackFrame
                {
                    Position = Vector3.Lerp(a.P, b.P, t),
                    Width = Mathf.Lerp(a.W, b.W, t),
                    Zone = t < 0.5f ? a.Z : b.Z,
                    Distance = dist,
                });
            }
        }

        private void BuildFrames(float bankPerCurvature, float maxBank)
        {
            int n = Count;
            var dir = new Vector3[n];
            for (int i = 0; i < n; i++)
                dir[i] = (Frames[Wrap(i + 1)].Position - Frames[Wrap(i - 1)].Position).normalized;

            var bank = new float[n];
            var curv = new float[n];
            for (int i = 0; i < n; i++)
            {
                var a = dir[Wrap(i - 3)];
                var b = dir[Wrap(i + 3)];
                // The y of the cross product of headings six frames apart is the sine of the
                // horizontal turn. Dividing by the 6*Spacing span gives signed yaw curvature. Bank
                // is the negated, scaled curvature, clamped in degrees as AngleAxis expects.
                float c = Vector3.Cross(a, b).y / (6f * Spacing);
                curv[i] = c;
                bank[i] = Mathf.Clamp(-c * bankPerCurvature, -maxBank, maxBank);
            }
            // Bank gets two box passes 25 frames wide, and curvature gets one pass 13 wide.
            bank = Smooth(Smooth(bank, 12), 12);
            curv = Smooth(curv, 6);

            for (int i = 0; i < n; i++)
            {
                var f = Frames[i];
                f.Forward = dir[i];
                // The unbanked right vector lies flat, perpendicular to the heading, and the bank
                // then rolls it and up about Forward.
                var baseRight = Vector3.Cross(Vector3.up, f.Forward).normalized;
                var baseUp = Vector3.Cross(f.Forward, baseRight);
                var bankQ = Quaternion.AngleAxis(bank[i], f.Forward);
                f.Right = bankQ * baseRight;
                f.Up = bankQ * baseUp;
                f.Bank = bank[i];
                f.Curvature = curv[i];
                Frames[i] = f;
            }
        }

        /// <summary>
        /// A circular box average. Wrap uses Count, which equals src.Length because each array is
        /// sized from Count.
        /// </summary>
        private float[] Smooth(float[] src, int radius)
        {
            int n = src.Length;
            var o = new float[n];
            for (int i = 0; i < n; i++)
            {
                float sum = 0f;
                for (int k = -radius; k <= radius; k++) sum += src[Wrap(i + k)];
                o[i] = sum / (radius * 2 + 1);
            }
            return o;
        }

        /// <summary>
        /// Centripetal Catmull-Rom evaluated as a pyramid of lerps, with knot gaps set to the
        /// square root of each point distance. Distances are floored at 0.01 so no gap is zero. u
        /// maps t onto [t1, t2], so t = 0 yields p1.
        /// </summary>
        private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t0 = 0f;
            float t1 = t0 + Mathf.Sqrt(Mathf.Max(Vector3.Distance(p0, p1), 0.01f));
            float t2 = t1 + Mathf.Sqrt(Mathf.Max(Vector3.Distance(p1, p2), 0.01f));
            float t3 = t2 + Mathf.Sqrt(Mathf.Max(Vector3.Distance(p2, p3), 0.01f));
            float u = Mathf.Lerp(t1, t2, t);
            var a1 = (t1 - u) / (t1 - t0) * p0 + (u - t0) / (t1 - t0) * p1;
            var a2 = (t2 - u) / (t2 - t1) * p1 + (u - t1) / (t2 - t1) * p2;
            var a3 = (t3 - u) / (t3 - t2) * p2 + (u - t2) / (t3 - t2) * p3;
            var b1 = (t2 - u) / (t2 - t0) * a1 + (u - t0) / (t2 - t0) * a2;
            var b2 = (t3 - u) / (t3 - t1) * a2 + (u - t1) / (t3 - t1) * a3;
            return (t2 - u) / (t2 - t1) * b1 + (u - t1) / (t2 - t1) * b2;
        }
    }

    public static class GameObjectExtensions
    {
        /// <summary>
        /// Returns the existing component of type T, or adds one when GetComponent finds none.
        /// </summary>
        public static T GetOrAdd<T>(this GameObject go) where T : Component
        {
            var c = go.GetComponent<T>();
            return c != null ? c : go.AddComponent<T>();
        }
    }
}
