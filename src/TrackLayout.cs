using System.Collections.Generic;
using UnityEngine;

namespace NeonRain
{
    /// <summary>
    /// One authored control point. Width is the full road width, not a half width.
    /// </summary>
    public struct TrackNode
    {
        public Vector3 Position;
        public float Width;
        public TrackZone Zone;

        public TrackNode(float x, float y, float z, float width, TrackZone zone)
        {
            Position = new Vector3(x, y, z);
            Width = width;
            Zone = zone;
        }
    }

    /// <summary>Everything a car or the road mesh needs about the track at a given distance.</summary>
    public struct TrackFrame
    {
        public Vector3 Position;
        public Vector3 Forward;
        public Vector3 Right;
        public Vector3 Up;
        public float Width;
        public float Distance;      // metres along the track
        public float Bank;
        public float Curvature;
        public TrackZone Zone;

        /// <summary>
        /// Half the width lies either side of Position, so Lateral(HalfWidth) and
        /// Lateral(-HalfWidth) land on the two edges.
        /// </summary>
        public float HalfWidth => Width * 0.5f;

        /// <summary>World position at a sideways offset in metres, optionally raised along Up.</summary>
        public Vector3 Lateral(float meters, float height = 0f)
            => Position + Right * meters + Up * height;
    }

    /// <summary>
    /// The hard-coded Liberty track. Every authored value — node positions, widths, zones — lives in this
    /// file; nothing here generates geometry. This is what you hand-edit.
    ///
    /// Built as one closed loop: avenue -> midtown alley -> skyway -> avenue -> return alley -> avenue,
    /// ending back near the start.
    /// </summary>
    public static class TrackLayout
    {
        /// <summary>
        /// List order is the order of travel. The last node sits about 85 m from the first, and
        /// that span closes the loop.
        /// </summary>
        public static readonly IReadOnlyList<TrackNode> LibertyLoop;

        const float AvenueWidth = 26f;
        const float AlleyWidth = 15f;
        const float SkywayWidth = 20f;

        /// <summary>
        /// Runs once, before first use. BoostPads is assigned here too, so its declaration below
        /// the constructor does not matter.
        /// </summary>
        static TrackLayout()
        {
            // Heights ease in and out: the alley rises to 5 before the skyway, the skyway peaks at
            // 36, and the avenue rejoins at 4 before dropping to 0.
            LibertyLoop = new List<TrackNode>
            {
                // Avenue.
                new(0f, 0f, 0f, AvenueWidth, TrackZone.Avenue),

                new(0f, 0f, 240f, AvenueWidth, TrackZone.Avenue),

                new(25f, 0f, 420f, AvenueWidth, TrackZone.Avenue),
                new(120f, 0f, 515f, AvenueWidth, TrackZone.Avenue),

                // Midtown alley.
                new(260f, 0f, 525f, AlleyWidth, TrackZone.Alley),
                new(360f, 0f, 570f, AlleyWidth, TrackZone.Alley),
                new(420f, 0f, 680f, AlleyWidth, TrackZone.Alley),
                new(405f, 0f, 800f, AlleyWidth, TrackZone.Alley),
                new(480f, 5f, 885f, AlleyWidth, TrackZone.Alley),

                // Skyway, climbing and then descending.
                new(600f, 18f, 910f, SkywayWidth, TrackZone.Skyway),
                new(760f, 30f, 865f, SkywayWidth, TrackZone.Skyway),
                new(880f, 36f, 720f, SkywayWidth, TrackZone.Skyway),
                new(905f, 32f, 520f, SkywayWidth, TrackZone.Skyway),
                new(845f, 18f, 360f, SkywayWidth, TrackZone.Skyway),

                // Back onto the avenue at the skyway's foot.
                new(760f, 4f, 240f, AvenueWidth, TrackZone.Avenue),

                new(640f, 0f, 140f, AvenueWidth, TrackZone.Avenue),

                // Return alley.
                new(520f, 0f, 40f, AlleyWidth, TrackZone.Alley),
                new(420f, 0f, -40f, AlleyWidth, TrackZone.Alley),
                new(300f, 0f, -120f, AlleyWidth, TrackZone.Alley),

                // Avenue back to the start.
                new(160f, 0f, -165f, AvenueWidth, TrackZone.Avenue),
                new(60f, 0f, -145f, AvenueWidth, TrackZone.Avenue),
                new(8f, 0f, -85f, AvenueWidth, TrackZone.Avenue),
            };

            // Boost pads, as (distance, lateral offset fraction).
            BoostPads = new[]
            {
                (180f, 0f),
                (560f, -0.4f),
                (1180f, 0.3f),
                (1500f, 0f),
                (1900f, -0.3f),
                (2500f, 0.35f),
                (2950f, 0f),
            };
        }

        /// <summary>
        /// Distances are metres along the track, in increasing order. The lateral value is a
        /// fraction, not metres.
        /// </summary>
        public static readonly (float distance, float lateral)[] BoostPads;
    }
}
