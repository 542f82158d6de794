/*
 * Places and aims a third-person camera behind a hover craft every LateUpdate. It eases its own up
 * vector toward the craft's surface up and springs toward a spot behind and above the craft that
 * moves with speed and boost. If another craft blocks the view, it pulls in in front of it, then
 * adds steering lean, impact shake and speed jitter to the look rotation. AttachTo sets the target
 * and subscribes to its impacts, while Snap jumps straight to the resting pose.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace NeonRain
{
    public class ChaseCamera : MonoBehaviour
    {
        public HoverCraft Target;
        public Volume BoostVolume;                 // blended in with the boost
        public float Distance = 7.5f;
        public float Height = 2.3f;
        public float BaseFov = 66f;
        public float MaxFov = 92f;

        private Camera cam;
        private Vector3 velocity;
        /// <summary>
        /// Smoothed up direction that the position, look point and look rotation all use, so
        /// changes in surface orientation are eased instead of followed at once.
        /// </summary>
        private Vector3 smoothUp = Vector3.up;
        private float shake;
        private float fovKick;

        private void Awake()
        {
            cam = GetComponent<Camera>();
        }

        public void AttachTo(HoverCraft craft)
        {
            Target = craft;
            // Each impact adds strength/30 to the shake: a strength of 15 adds 0.5, and the total
            // never passes 1.2.
            Target.Impact += (strength, _) => shake = Mathf.Min(1.2f, shake + strength / 30f);
            Snap();
        }

        public void Snap()
        {
            if (Target == null) return;
            // Uses the surface up directly and speed fraction 0, so the camera lands at rest
            // distance with no damping lag.
            smoothUp = Target.SurfaceUp;
            transform.position = DesiredPosition(0f);
            transform.rotation = Quaternion.LookRotation(LookPoint() - transform.position, smoothUp);
        }

        private Vector3 DesiredPosition(float speedFrac)
        {
            Transform t = Target.transform;
            Vector3 follow = Vector3.ProjectOnPlane(t.forward, smoothUp).normalized;
            // Pull back with speed, and come in a little while boosting.
            float dist = Mathf.Lerp(Distance, Distance + 2.2f, speedFrac) - Target.BoostBlend * 1.2f;
            // With the defaults the camera sits 7.5 back at rest, 9.7 at full speed, and 8.5 at
            // full speed with a full boost blend.
            return t.position - follow * dist + smoothUp * Height;
        }

        private Vector3 LookPoint()
        {
            Transform t = Target.transform;
            return t.position + t.forward * 9f + smoothUp * 0.8f;
        }

        private readonly RaycastHit[] hits = new RaycastHit[8];

        /// <summary>
        /// The camera can end up between the chase craft and another one, blocking the view completely.
        /// Pull it in in front of any other hover craft the sightline passes through. Sphere test with the
        /// camera's radius; the target's own craft is ignored.
        /// </summary>
        private Vector3 AvoidOtherCraft(Vector3 camPos)
        {
            Vector3 target = Target.transform.position + smoothUp * 1.2f;
            Vector3 dir = camPos - target;
            float full = dir.magnitude;
            if (full < 0.01f) return camPos;
            dir /= full;
            int count = Physics.SphereCastNonAlloc(target, 0.5f, dir, hits, full, ~0, QueryTriggerInteraction.Ignore);
            float limit = full;
            for (int i = 0; i < count; i++)
            {
                HoverCraft craft = hits[i].collider.GetComponentInParent<HoverCraft>();
                if (craft != null && craft != Target) limit = Mathf.Min(limit, hits[i].distance);
            }
            if (limit >= full) return camPos;
            // Stops 0.3 short of the nearest other craft but never nearer than 1.5: with the
            // camera 8 away and a hit at 4 it moves to 3.7, and a hit at 1 gives 1.5.
            return target + dir * Mathf.Max(limit - 0.3f, 1.5f);
        }

        private void LateUpdate()
        {
            if (Target == null) return;
            float dt = Time.deltaTime;
            float speedFrac = Mathf.Clamp01(Target.ForwardSpeed / Target.BoostMaxSpeed);

            // Frame-rate independent easing; at 60 fps the blend factor is about 0.065 per frame.
            smoothUp = Vector3.Slerp(smoothUp, Target.SurfaceUp, 1f - Mathf.Exp(-4f * dt)).normalized;
            Vector3 desired = DesiredPosition(speedFrac);
            transform.position = Vector3.SmoothDamp(transform.position, desired, ref velocity, 0.06f, Mathf.Infinity, dt);
            // Runs after the damping, so a blocking craft pulls the camera in at once instead of
            // through the spring.
            transform.position = AvoidOtherCraft(transform.position);

            Quaternion look = Quaternion.LookRotation(LookPoint() - transform.position, smoothUp);
            // Subtle lean into turns and trauma-decayed handheld shake.
            float lean = -Target.LastControls.Steer * 2.5f;
            // A full shake of 1.2 fades out in 0.75 s.
            shake = Mathf.MoveTowards(shake, 0f, dt * 1.6f);
            // Camera shake can be switched off in the settings.
            float mShake = GameSettings.Current.CameraShake ? 1f : 0f;
            float tr = Time.time * 28f;
            // The noise is centred near zero, so at shake 1 pitch and yaw wobble by roughly ±2
            // degrees and roll by ±1.5, on top of the lean.
            Quaternion shakeRot = Quaternion.Euler(
                (Mathf.PerlinNoise(tr, 0f) - 0.5f) * shake * mShake * 4f,
                (Mathf.PerlinNoise(0f, tr) - 0.5f) * shake * mShake * 4f,
                lean + (Mathf.PerlinNoise(tr, tr) - 0.5f) * shake * mShake * 3f);
            // Speed-scaled micro-motion that grows with speed.
            float microAmp = speedFrac * speedFrac * 0.15f * mShake;
            Quaternion micro = Quaternion.Euler(
                (Mathf.PerlinNoise(tr * 0.5f, 3f) - 0.5f) * microAmp,
                (Mathf.PerlinNoise(5f, tr * 0.5f) - 0.5f) * microAmp, 0f);
            transform.rotation = look * shakeRot * micro;

            fovKick = Mathf.Lerp(fovKick, Target.BoostBlend * 8f, 1f - Mathf.Exp(-5f * dt));
            // By default speed widens the view from 66 to 92 degrees, and the boost kick eases
            // toward up to 8 more.
            cam.fieldOfView = Mathf.Lerp(BaseFov, MaxFov, speedFrac) + fovKick;

            if (BoostVolume != null) BoostVolume.weight = Target.BoostBlend;
        }
    }
}
