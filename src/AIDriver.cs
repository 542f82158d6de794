using UnityEngine;

namespace NeonRain
{
    /// <summary>
    /// Pure-pursuit style pilot: steers at a point ahead on a per-racer lane line,
    /// modulates speed from curvature vs a personal pace, and uses the airbrakes to
    /// carve the hardest corners.
    /// </summary>
    public class AIDriver : ICraftInput
    {
        readonly TrackSpline track;
        readonly float skill;
        readonly float laneBias;
        readonly float wobblePhase;
        float lastAngle;
        int lastIndex = -1;
        int leaderIndex = -1;
        public HoverCraft Leader;

        public AIDriver(TrackSpline track, float skill, float laneBias, int seed)
        {
            this.track = track;
            this.skill = skill;
            this.laneBias = laneBias;
            // Each seed gets a different phase so rivals' lane wobble is not in step.
            wobblePhase = seed * 1.37f;
        }

        public CraftControls Read(HoverCraft craft)
        {
            Vector3 pos = craft.transform.position;
            // The previous index is passed back each frame with a window of 50, so the search hint
            // follows the craft along the spline.
            lastIndex = track.ClosestIndex(pos, lastIndex, 50);
            TrackFrame here = track[lastIndex];

            float speed = Mathf.Max(craft.ForwardSpeed, 0f);
            float lookDist = 16f + speed * 0.5f;
            // Look-ahead grows with speed: at 40 m/s the aim point sits 16 + 20 = 36 m ahead,
            // converted to a count of spline samples.
            int lookIndex = lastIndex + Mathf.RoundToInt(lookDist / track.Spacing);
            TrackFrame look = track[lookIndex];

            // Corner severity over a longer horizon drives pace and braking.
            int horizonIndex = lastIndex + Mathf.RoundToInt((40f + speed * 1.1f) / track.Spacing);
            TrackFrame horizon = track[horizonIndex];
            float corner = Vector3.SignedAngle(Flat(here.Forward), Flat(horizon.Forward), Vector3.up);

            // Aim: centerline, then shade toward the inside of the bend, offset by lane.
            float inward = Mathf.Clamp(corner / 45f, -1f, 1f) * 0.55f;
            float wobble = Mathf.Sin(Time.time * 0.21f + wobblePhase) * 0.15f;
            float lateral = Mathf.Clamp(laneBias * 0.5f + inward + wobble, -0.7f, 0.7f) * look.HalfWidth;
            Vector3 aim = look.Lateral(lateral, 0f);

            Vector3 local = craft.transform.InverseTransformPoint(aim);
            float angle = Mathf.Atan2(local.x, local.z);
            // The first frame differences against zero, so it can give one large derivative kick.
            float angVel = (angle - lastAngle) / Time.fixedDeltaTime;
            lastAngle = angle;

            var controls = new CraftControls();
            // The angle rate term damps steering so the craft does not oscillate across the aim
            // line.
            controls.Steer = Mathf.Clamp(angle * 2.6f + angVel * 0.12f, -1f, 1f);

            // Pace by corner severity; push a touch harder when trailing the leader.
            float targetSpeed = Mathf.Lerp(craft.MaxSpeed * 1.05f, 42f, Mathf.InverseLerp(12f, 95f, Mathf.Abs(corner)));
            targetSpeed *= Mathf.Lerp(0.88f, 1.0f, skill);
            if (Leader != null && Leader != craft)
            {
                leaderIndex = track.ClosestIndex(Leader.transform.position, leaderIndex, 50);
                float gap = track.IndexDelta(lastIndex, leaderIndex) * track.Spacing;
                // Catch-up only starts past a 60 m gap and tops out at +8% at 360 m. For example,
                // a 210 m gap gives +4%.
                if (gap > 0f) targetSpeed *= 1f + Mathf.Clamp01((gap - 60f) / 300f) * 0.08f;
            }

            // Between target and target + 8 the craft holds part throttle, a deadband that avoids
            // flipping between throttle and brake. Brake reaches full at 25 over target.
            if (speed < targetSpeed) controls.Throttle = 1f;
            else if (speed > targetSpeed + 8f) controls.Brake = Mathf.Clamp01((speed - targetSpeed) / 25f);
            else controls.Throttle = 0.4f;

            // Airbrake into the hardest corners.
            if (Mathf.Abs(corner) > 35f && Mathf.Abs(controls.Steer) > 0.6f)
            {
                // Positive steer means the aim point is to the right, so the airbrake goes on the
                // side the craft is turning toward.
                if (controls.Steer > 0f) controls.AirbrakeRight = 1f; else controls.AirbrakeLeft = 1f;
            }

            // Boost only on near-straight sections and only for skill above 0.9.
            controls.Boost = Mathf.Abs(corner) < 8f && craft.BoostEnergy > 0.45f && skill > 0.9f;
            return controls;
        }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z).normalized;
    }

    /// <summary>Post-finish lap: keeps the craft on the racing line and lets it coast to a stop.</summary>
    public class CooldownDriver : ICraftInput
    {
        readonly AIDriver steering;

        public CooldownDriver(TrackSpline track)
        {
            steering = new AIDriver(track, 0.9f, 0f, 7);
        }

        public CraftControls Read(HoverCraft craft)
        {
            var c = steering.Read(craft);
            c.Throttle = 0f;
            c.Boost = false;
            c.AirbrakeLeft = c.AirbrakeRight = 0f;
            float speed = craft.ForwardSpeed;
            // Brake eases off in steps and releases below 3 m/s so the craft settles instead of
            // stopping hard.
            c.Brake = speed > 20f ? 0.55f : (speed > 3f ? 0.3f : 0f);
            return c;
        }
    }
}
