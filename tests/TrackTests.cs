using NeonRain;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NeonRain.Tests
{
    /// <summary>The track rules every job rests on, on the spline RaceWorld builds from the Liberty Loop.</summary>
    public class TrackTests
    {
        static readonly TrackSpline Track = new TrackSpline(TrackLayout.LibertyLoop, 2f, 700f, 16f);

        [Fact]
        public void LibertyLoopIsAClosedLoopOfAbout3189Metres()
        {
            Assert.InRange(Track.Length, 3180f, 3200f);
            // Length equals Spacing × Count, so frames are evenly spaced around the whole loop.
            Assert.Equal(Track.Length, Track.Spacing * Track.Count, 2);
            // Closed: the last frame leads back into the first one a spacing away.
            Assert.InRange(Vector3.Distance(Track[Track.Count - 1].Position, Track[0].Position), Track.Spacing * 0.5f, Track.Spacing * 1.5f);
            foreach (var f in Track.Frames)
            {
                // Forward and Right stay perpendicular within 1e-3.
                Assert.InRange(Vector3.Dot(f.Forward, f.Right), -1e-3f, 1e-3f);
                // Bank up to 16° leaves Up.y at cos 16° ≈ 0.96 or more. The 0.9 bound keeps a
                // margin.
                Assert.True(f.Up.y > 0.9f, "road faces up, banked at most 16 degrees");
            }
        }

        [Fact]
        public void FrameAtAndIndexingWrapAcrossTheStartLine()
        {
            // Indexing wraps modulo Count in both directions.
            Assert.Equal(Track[0].Position, Track[Track.Count].Position);
            Assert.Equal(Track[Track.Count - 1].Position, Track[-1].Position);
            var behind = Track.FrameAt(-10f);
            Assert.Equal(Track.Length - 10f, behind.Distance, 2);
            Assert.True(Vector3.Distance(behind.Position, Track.FrameAt(Track.Length - 10f).Position) < 1e-3f);
            // 10 m behind the line is 10 m back along the road from the start.
            Assert.InRange(Vector3.Distance(behind.Position, Track[0].Position), 9.5f, 10.5f);
            // The dot product shows the point lies behind the line along Forward, not off to the
            // side.
            Assert.True(Vector3.Dot(Track[0].Position - behind.Position, Track[0].Forward) > 9f);
        }

        [Fact]
        public void ClosestIndexAndIndexDeltaGiveTheSignedStepAcrossTheLine()
        {
            // From Count − 2, frame 3 is 5 steps forward across the line: Count − 2, Count − 1, 0,
            // 1, 2, 3.
            int last = Track.Count - 2;
            Vector3 justOver = Track[3].Lateral(2f, 1.5f);
            // A hint with a window of 50 must still find frame 3 across the wrap.
            Assert.Equal(3, Track.ClosestIndex(justOver, last, 50));
            Assert.Equal(3, Track.ClosestIndex(justOver));
            Assert.Equal(5, Track.IndexDelta(last, 3));
            // IndexDelta is signed: swapping the arguments flips the sign.
            Assert.Equal(-5, Track.IndexDelta(3, last));
            // Far from the hint, the whole track is searched.
            Assert.Equal(Track.Count / 2, Track.ClosestIndex(Track[Track.Count / 2].Position, 0, 50));
        }
    }
}
