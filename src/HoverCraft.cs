using System;
using UnityEngine;

namespace NeonRain
{
    /// Neon Rain's hoverer: four corner hover probes keep a road-hugging ride height,
    /// thrust drives the craft to its top speed, boost drains a regenerating energy store,
    /// steering (and airbrakes) yaw the craft about the surface normal.
    /// No external art dependencies — colliders, forces, and a local response only.
    [RequireComponent(typeof(Rigidbody))]
    public class HoverCraft : MonoBehaviour
    {
        [Header("Hover")]
        public float HoverHeight = 1.5f;
        public float SpringStrength = 70f;     // acceleration per metre of compression (averaged probes)
        public float SpringDamping = 10f;
        public float TrackGravity = 28f;       // pulls along the surface normal while grounded
        public float AirGravity = 32f;

        [Header("Drive")]
        public float Thrust = 42f;
        public float MaxSpeed = 95f;
        public float BoostThrust = 34f;
        public float BoostMaxSpeed = 128f;
        public float BrakeDecel = 50f;
        public float TurnRate = 1.75f;         // rad/s, scaled from 125% at low speed to 85% at top speed
        public float AirbrakeTurn = 1.35f;     // extra yaw per unit differential airbrake
        public float Grip = 5f;                // lateral velocity removal 1/s while grounded
        public float DriftGrip = 1.1f;         // grip while both airbrakes held

        [Header("Boost")]
        public float BoostDrain = 0.28f;       // energy/s
        public float BoostRegen = 0.04f;       // energy/s ungated
        public bool ControlsLocked = true;

        public string DisplayName = "Racer";
        public Color AccentColor = Color.cyan;

        public float BoostEnergy { get; set; } = 0.5f;
        public bool Boosting { get; private set; }
        public bool Grounded { get; private set; }
        public float Speed => rb.linearVelocity.magnitude;
        public float ForwardSpeed { get; private set; }
        public Vector3 SurfaceUp { get; private set; } = Vector3.up;
        public CraftControls LastControls { get; private set; }
        public Rigidbody Body => rb;
        public float BoostBlend { get; private set; } // 0..1 smoothed for visuals
        public ICraftInput Input;

        /// Fired on a felt collision (normal-axis speed above a threshold) for impact feedback.
        public event Action<float, Vector3> Impact;

        Rigidbody rb;
        static readonly Vector3[] ProbeOffsets =
        {
            new Vector3(-0.9f, 0f, 1.9f), new Vector3(0.9f, 0f, 1.9f),
            new Vector3(-0.9f, 0f, -1.9f), new Vector3(0.9f, 0f, -1.9f)
        };
        int trackMask;
        float padBoostTimer;
        float airTime; // seconds since last ground contact

        void Awake()
        {
            rb = GetComponent<Rigidbody>();
            // Gravity is applied by hand below, so it can follow the track surface.
            rb.useGravity = false;
            rb.mass = 1f;
            rb.linearDamping = 0f;
            rb.angularDamping = 5f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            // Continuous detection makes travel up to the 200 m/s cap less likely to pass through
            // thin colliders in a single step.
            rb.collisionDetectionMode = CollisionDetectionMode.Continuous;
            rb.maxLinearVelocity = 200f;
            int track = LayerMask.NameToLayer("Track");
            // With no layer named "Track", the probes fall back to all default raycast layers.
            trackMask = track >= 0 ? (1 << track) : Physics.DefaultRaycastLayers;
        }

        public void TriggerBoostPad()
        {
            // A pad gives 1.3 s of drain-free boost plus 0.12 energy, capped at 1.
            padBoostTimer = 1.3f;
            BoostEnergy = Mathf.Min(1f, BoostEnergy + 0.12f);
        }

        public void Teleport(Vector3 position, Quaternion rotation)
        {
            rb.position = position; rb.rotation = rotation;
            transform.SetPositionAndRotation(position, rotation);
            // Velocities are zeroed so the craft does not carry its old momentum to the new spot.
            rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero;
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            // When locked or without input, all controls are zero, so the craft still hovers and
            // coasts.
            var c = !ControlsLocked && Input != null ? Input.Read(this) : default;
            LastControls = c;

            // --- Hover: four corner probes raycasting along current surface normal ------
            Vector3 up = transform.up;
            Vector3 avgNormal = Vector3.zero;
            float avgDistance = 0f;
            int hits = 0;
            foreach (var offset in ProbeOffsets)
            {
                // Probes start 1 m above each corner along up, so they still hit when the hull
                // dips below the surface. That 1 m is subtracted from the hit distance below.
                Vector3 origin = transform.TransformPoint(offset) + up * 1.0f;
                // With HoverHeight 1.5 the ray is 6.25 m long, reaching 5.25 m below the corner.
                float maxDist = HoverHeight * 3.5f + 1f;
                if (Physics.Raycast(origin, -up, out var hit, maxDist, trackMask, QueryTriggerInteraction.Ignore))
                {
                    avgNormal += hit.normal;
                    avgDistance += hit.distance - 1f;
                    hits++;
                }
            }
            // At least two of the four probes must hit; a single corner over an edge counts as
            // airborne.
            bool grounded = hits >= 2;
            Grounded = grounded;
            Vector3 normal;
            if (grounded)
            {
                airTime = 0f;
                normal = avgNormal.normalized;
                float dist = avgDistance / hits;
                float vAlong = Vector3.Dot(rb.linearVelocity, normal);
                // Damped spring. At 1.0 m with no normal velocity it gives 70 × (1.5 − 1.0) = 35
                // m/s² away from the surface. The clamp limits pull-down to 60 and push-up to 160.
                float spring = SpringStrength * (HoverHeight - dist) - SpringDamping * vAlong;
                rb.AddForce(normal * Mathf.Clamp(spring, -60f, 160f), ForceMode.Acceleration);
                // A constant pull into the surface normal keeps the craft on banks and inverted
                // sections instead of falling worldward.
                rb.AddForce(-normal * TrackGravity, ForceMode.Acceleration);
            }
            else
            {
                airTime += dt;
                // Brief air keeps the last known surface and only slowly rights the ship;
                // gravity stays worldward.
                normal = Vector3.Slerp(SurfaceUp, Vector3.up, 1f - Mathf.Exp(-2f * dt));
                rb.AddForce(Vector3.down * AirGravity, ForceMode.Acceleration);
            }
            // Using 1 − exp(−k·dt) keeps the smoothing independent of step rate. At k = 14 and dt
            // = 0.02, about 24% of the gap closes per step.
            SurfaceUp = Vector3.Slerp(SurfaceUp, normal, 1f - Mathf.Exp(-14f * dt)).normalized;

            // --- Steering: yaw about surface normal, slower at high speed --------------
            float speed01 = Mathf.Clamp01(ForwardSpeed / MaxSpeed);
            // speed01 above uses ForwardSpeed from the previous step; it is recomputed further
            // down.
            float ab = c.AirbrakeRight - c.AirbrakeLeft;
            // Full steer gives 1.75 × 1.25 ≈ 2.19 rad/s at rest and 1.75 × 0.85 ≈ 1.49 rad/s at
            // top speed. Airbrake yaw scales with speed, so it does nothing while stopped.
            float turn = c.Steer * TurnRate * Mathf.Lerp(1.25f, 0.85f, speed01)
                         + ab * AirbrakeTurn * speed01;
            Vector3 fwdProjected = Vector3.ProjectOnPlane(transform.forward, SurfaceUp).normalized;
            fwdProjected = Quaternion.AngleAxis(turn * Mathf.Rad2Deg * dt, SurfaceUp) * fwdProjected;
            Quaternion targetRot = Quaternion.LookRotation(fwdProjected, SurfaceUp);
            rb.MoveRotation(Quaternion.Slerp(rb.rotation, targetRot, 1f - Mathf.Exp(-18f * dt)));
            // Rotation is driven only by MoveRotation; clearing angular velocity stops collisions
            // from spinning the craft.
            rb.angularVelocity = Vector3.zero;

            // --- Boost: drains, regenerates, pads override drain to keep their feel ------
            if (padBoostTimer > 0) padBoostTimer -= dt;
            // Boost needs ground contact and more than 0.02 energy.
            bool boostRequested = c.Boost && BoostEnergy > 0.02f && grounded;
            Boosting = padBoostTimer > 0f || boostRequested;
            // While a pad timer runs, held boost does not drain, and energy keeps regenerating.
            if (boostRequested && padBoostTimer <= 0f)
                BoostEnergy = Mathf.Max(0f, BoostEnergy - BoostDrain * dt);
            else
                BoostEnergy = Mathf.Min(1f, BoostEnergy + BoostRegen * dt);
            // The visual blend rises in 0.25 s and falls in about 0.67 s.
            BoostBlend = Mathf.MoveTowards(BoostBlend, Boosting ? 1f : 0f, dt * (Boosting ? 4f : 1.5f));

            // --- Speed + drive ---------------------------------------------------------
            Vector3 surfaceVel = Vector3.ProjectOnPlane(rb.linearVelocity, SurfaceUp);
            ForwardSpeed = Vector3.Dot(surfaceVel, fwdProjected);
            Vector3 lateralVel = surfaceVel - fwdProjected * ForwardSpeed;
            float grip = Mathf.Lerp(Grip, DriftGrip, Mathf.Min(c.AirbrakeLeft, c.AirbrakeRight));
            if (!grounded) grip *= 0.15f;
            Vector3 slipNow = lateralVel * (1f - Mathf.Exp(-grip * dt));
            rb.AddForce(-slipNow, ForceMode.VelocityChange);
            // Hand part of the removed lateral speed back along the forward axis so
            // cornering keeps its momentum.
            if (ForwardSpeed > 5f)
            {
                // 55% of the lateral speed removed this step is added forward, but only above 5
                // m/s, so slow or reversing craft are not pushed.
                float redirected = slipNow.magnitude * 0.55f;
                rb.AddForce(fwdProjected * redirected, ForceMode.VelocityChange);
            }

            float thrust = Thrust + (Boosting ? BoostThrust : 0f);
            float topSpeed = Boosting ? BoostMaxSpeed : MaxSpeed;
            // Quadratic drag is sized to equal full thrust at topSpeed: 42 / 95² ≈ 0.00465, giving
            // 42 m/s² of drag at 95 m/s.
            float aero = thrust / (topSpeed * topSpeed);
            float accel = c.Throttle * thrust - aero * ForwardSpeed * Mathf.Abs(ForwardSpeed);
            if (c.Throttle < 0.05f) accel -= ForwardSpeed * 0.08f; // coast drag
            if (c.Brake > 0.05f)
            {
                // Above 2 m/s, braking subtracts BrakeDecel. At or below 2 m/s it replaces accel
                // with reverse, and the 6× drag caps full-brake reverse near √(14 / (6 × 0.00465))
                // ≈ 22 m/s when not boosting.
                if (ForwardSpeed > 2f) accel -= c.Brake * BrakeDecel;
                else accel = -c.Brake * 14f - aero * ForwardSpeed * Mathf.Abs(ForwardSpeed) * 6f; // reverse
            }
            accel -= (c.AirbrakeLeft + c.AirbrakeRight) * ForwardSpeed * 0.06f; // drag air brake
            // In the air, only a quarter of drive and braking applies.
            if (!grounded) accel *= 0.25f;
            rb.AddForce(fwdProjected * accel, ForceMode.Acceleration);
        }

        void OnCollisionEnter(Collision collision)
        {
            // Estimate impact strength from the separating speed along contacts.
            Vector3 normal = Vector3.zero;
            for (int i = 0; i < collision.contactCount; i++)
            {
                var cp = collision.GetContact(i);
                normal += cp.normal;
            }
            // Opposing contact normals can sum to zero. Normalize then leaves zero, strength is 0,
            // and no impact fires.
            normal.Normalize();
            float strength = Mathf.Abs(Vector3.Dot(collision.relativeVelocity, normal));
            if (strength > 4f)
            {
                // Speed is kept at 97% for a 4 m/s hit, falling to 70% at 40 m/s and above.
                rb.linearVelocity *= Mathf.Lerp(0.97f, 0.7f, Mathf.InverseLerp(4f, 40f, strength));
                // Reaching here needs a nonzero normal, so at least one contact exists.
                Impact?.Invoke(strength, collision.GetContact(0).point);
            }
        }

        void OnCollisionStay(Collision collision)
        {
            // Prevent latching to a wall: shove slightly along the wall normal.
            if (collision.contactCount == 0) return;
            Vector3 n = Vector3.ProjectOnPlane(collision.GetContact(0).normal, SurfaceUp);
            // Skips contacts whose normal lies within 60° of SurfaceUp (projected length under
            // 0.5), so the floor is not treated as a wall.
            if (n.sqrMagnitude < 0.25f) return;
            rb.AddForce(n.normalized * 6f, ForceMode.Acceleration);
        }
    }
}
