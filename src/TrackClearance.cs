/*
 * Answers whether a footprint on the ground plane stays clear of the track and, for circles, of
 * buildings recorded so far. Track frames and buildings are binned by x/z position into square
 * cells keyed by floor division. A query scans a square block of cells around the center, sized to
 * the footprint plus 30 m, then tests exact distances. IsClear only sees buildings already passed
 * to AddBuilding, so each accepted placement must be registered before the next one is tested.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NeonRain
{
    /// <summary>
    /// Spatially-hashed proximity tester for placing big environment objects
    /// (buildings, towers) without intruding on the track. Track frames are
    /// binned by 40 m cell at construction, so a query is a handful of
    /// dictionary lookups rather than a scan over every frame.
    /// </summary>
    public class TrackClearance
    {
        private const float Cell = 40f;
        private readonly TrackSpline track;
        /// <summary>
        /// Maps a cell key to the indices of track frames whose Position falls in that cell; filled
        /// once by the constructor.
        /// </summary>
        private readonly Dictionary<Vector2Int, List<int>> frameGrid = new();
        /// <summary>
        /// Maps a cell key to registered building circles on the ground plane; a building is stored
        /// only in the cell of its center.
        /// </summary>
        private readonly Dictionary<Vector2Int, List<(Vector2 p, float r)>> buildingGrid = new();

        public TrackClearance(TrackSpline track)
        {
            this.track = track;
            for (int i = 0; i < track.Count; i++)
            {
                var k = Key(track[i].Position);
                if (!frameGrid.TryGetValue(k, out var l)) frameGrid[k] = l = new List<int>();
                l.Add(i);
            }
        }

        /// <summary>
        /// Uses x and z only; FloorToInt keeps negative coordinates correct, so x = -5 maps to cell
        /// -1, not 0.
        /// </summary>
        static Vector2Int Key(Vector3 p) => new(Mathf.FloorToInt(p.x / Cell), Mathf.FloorToInt(p.z / Cell));

        public bool IsClear(Vector3 center, float radius, float margin, bool checkBuildings = true)
        {
            Vector2 c = new(center.x, center.z);
            // Search reach in cells: radius 15 gives ceil(45/40) = 2, a 5×5 block.
            int ring = Mathf.CeilToInt((radius + 30f) / Cell);
            var k0 = Key(center);
            for (int dx = -ring; dx <= ring; dx++)
            for (int dz = -ring; dz <= ring; dz++)
            {
                var k = new Vector2Int(k0.x + dx, k0.y + dz);
                if (frameGrid.TryGetValue(k, out var l))
                    foreach (int i in l)
                    {
                        var f = track[i];
                        // Required gap is the footprint radius plus the frame's track half-width,
                        // the caller's margin and a fixed 1.5 m.
                        float need = radius + f.HalfWidth + margin + 1.5f;
                        if ((new Vector2(f.Position.x, f.Position.z) - c).sqrMagnitude < need * need) return false;
                    }
                if (checkBuildings && buildingGrid.TryGetValue(k, out var bl))
                    foreach (var (p, r) in bl)
                    {
                        // Buildings may overlap by 20% of their combined radii, and margin is not
                        // applied.
                        float need = (radius + r) * 0.8f;
                        if ((p - c).sqrMagnitude < need * need) return false;
                    }
            }
            return true;
        }

        /// <summary>Oriented box test: clear iff no frame spine point lies within (halfW+margin) of the OBB.</summary>
        public bool IsBoxClear(Vector3 center, Vector3 alongAxis, float halfAlong, float halfAcross, float margin)
        {
            Vector2 c = new(center.x, center.z);
            var a = new Vector2(alongAxis.x, alongAxis.z).normalized;
            // a is the box's long direction on the ground and b is perpendicular to it.
            var b = new Vector2(-a.y, a.x);
            // Search reach is the box's half-diagonal plus 30 m.
            int ring = Mathf.CeilToInt((Mathf.Sqrt(halfAlong * halfAlong + halfAcross * halfAcross) + 30f) / Cell);
            var k0 = Key(center);
            for (int dx = -ring; dx <= ring; dx++)
            for (int dz = -ring; dz <= ring; dz++)
            {
                if (!frameGrid.TryGetValue(new Vector2Int(k0.x + dx, k0.y + dz), out var l)) continue;
                foreach (int i in l)
                {
                    var f = track[i];
                    var d = new Vector2(f.Position.x, f.Position.z) - c;
                    // u and v are how far the point lies outside the box along each axis (zero
                    // inside), so u²+v² is its squared distance to the box; with halfAlong 10, a
                    // point 13 along and within halfAcross is 3 away.
                    float u = Mathf.Max(Mathf.Abs(Vector2.Dot(d, a)) - halfAlong, 0f);
                    float v = Mathf.Max(Mathf.Abs(Vector2.Dot(d, b)) - halfAcross, 0f);
                    // Unlike IsClear, there is no fixed 1.5 m padding and buildings are not
                    // checked.
                    float need = f.HalfWidth + margin;
                    if (u * u + v * v < need * need) return false;
                }
            }
            return true;
        }

        public void AddBuilding(Vector3 center, float radius)
        {
            var k = Key(center);
            if (!buildingGrid.TryGetValue(k, out var l)) buildingGrid[k] = l = new();
            l.Add((new Vector2(center.x, center.z), radius));
        }
    }
}
