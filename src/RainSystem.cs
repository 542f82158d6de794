/*
 * Drives camera-following rain: two falling streak layers and a layer of splashes on the track
 * surface. Init must run first; it stores the camera, the followed rigidbody and the track, and
 * builds the three particle systems as children. LateUpdate returns early until a camera is set.
 * After that it moves the streak emitters above the camera, leads them along the body's velocity,
 * and rescales their emission by Intensity each frame. Splashes are emitted one at a time from a
 * fractional accumulator, so their rate per second does not depend on frame rate.
 */
using UnityEngine;

namespace NeonRain
{
    /// <summary>
    /// World-space rain: three particle layers (far, near, ground splashes) that
    /// follow the camera so rain always fills the view. 0..1 Intensity decides
    /// how hard it falls.
    /// </summary>
    public class RainSystem : MonoBehaviour
    {
        public float Intensity = 1f;
        private Transform cam;
        private Rigidbody follow;
        private TrackSpline track;
        private ParticleSystem streaks, nearStreaks, splashes;
        /// <summary>
        /// Track index from the previous frame, handed back to ClosestIndex as the start of its
        /// search; it starts at -1.
        /// </summary>
        private int trackHint = -1;
        /// <summary>
        /// Carries the fraction of a splash still owed from earlier frames.
        /// </summary>
        private float splashAccumulator;
        /// <summary>
        /// A fixed seed makes splash positions draw from the same random sequence each run.
        /// </summary>
        private readonly System.Random rng = new System.Random(7);

        public void Init(Transform camera, Rigidbody followBody, TrackSpline track,
                         Material streakMat, Material splashMat)
        {
            cam = camera;
            follow = followBody;
            this.track = track;
            // The far layer uses a wide 110 m box with long-lived drops; the near layer uses an 18
            // m box with fewer, shorter-lived drops.
            streaks = CreateStreaks(streakMat, "RainStreaks", 110f, 28000, 1.4f, 0.018f, 0.035f);
            nearStreaks = CreateStreaks(streakMat, "RainNear", 18f, 3000, 0.6f, 0.012f, 0.022f);
            splashes = CreateSplashes(splashMat);
        }

        private ParticleSystem CreateStreaks(Material mat, string name, float box, int maxParticles,
                                            float lifetime, float minSize, float maxSize)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stops and clears before configuring; Play at the end starts the system with the
            // final settings.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            // World simulation space lets spawned drops keep falling where they are while the
            // emitter follows the camera, so rain does not slide with the view.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = lifetime;
            main.startSpeed = 0f;           // velocity comes from the velocity-over-lifetime module
            main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.7f, 0.75f, 1f, 0.25f), new Color(0.9f, 0.85f, 1f, 0.5f));
            main.maxParticles = maxParticles;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(box, 1f, box);

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(2.5f, 4f);     // slight wind
            vel.y = new ParticleSystem.MinMaxCurve(-34f, -42f);   // falls hard
            vel.z = new ParticleSystem.MinMaxCurve(0.5f, 1.5f);

            var emission = ps.emission;
            // Rate = max / lifetime keeps about maxParticles alive at steady state; e.g. 28000 /
            // 1.4 = 20000 per second. LateUpdate replaces this rate every frame.
            emission.rateOverTime = maxParticles / lifetime;      // fill steady state

            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = mat;
            // Stretch mode lengthens each billboard along its velocity, which turns the drops into
            // streaks.
            rend.renderMode = ParticleSystemRenderMode.Stretch;
            rend.velocityScale = 0.035f;
            rend.lengthScale = 1f;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            ps.Play();
            return ps;
        }

        private ParticleSystem CreateSplashes(Material mat)
        {
            var go = new GameObject("RainSplashes");
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.45f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.35f);
            main.startColor = new Color(0.8f, 0.85f, 1f, 0.5f);
            main.maxParticles = 6000;

            var emission = ps.emission;
            emission.enabled = false;   // bursts come from single Emit() calls

            var shape = ps.shape;
            shape.enabled = false;

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Size grows from 0.2 to 1.6 times the start size while the gradient below fades alpha
            // to zero, so each splash spreads and vanishes.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.2f), new Keyframe(1f, 1.6f)));

            var color = ps.colorOverLifetime;
            color.enabled = true;
            var g = new Gradient();
            g.colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
            g.alphaKeys = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) };
            color.color = g;

            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = mat;
            // Horizontal billboards lie flat, facing up.
            rend.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            ps.Play();
            return ps;
        }

        private void LateUpdate()
        {
            if (cam == null) return;
            // With no follow body, both layers sit directly above the camera.
            Vector3 vel = follow != null ? follow.linearVelocity : Vector3.zero;

            // Far layer sits 26m above the camera, lead slightly ahead of travel.
            streaks.transform.position = cam.position + vel * 0.55f + Vector3.up * 26f;
            var farEmission = streaks.emission;
            // At Intensity 1 the far layer emits 19000 per second with a 1.4 s life, about 26600
            // alive under the 28000 cap; Intensity 0 stops new drops.
            farEmission.rateOverTime = 19000f * Intensity;

            // The near layer sits 9 m above the camera and leads less along the velocity.
            nearStreaks.transform.position = cam.position + vel * 0.2f + Vector3.up * 9f;
            var nearEmission = nearStreaks.emission;
            nearEmission.rateOverTime = 4000f * Intensity;

            EmitSplashes(vel);
        }

        private void EmitSplashes(Vector3 vel)
        {
            if (track == null || follow == null) return;
            trackHint = track.ClosestIndex(follow.position, trackHint, 50);
            // E.g. at 60 fps and Intensity 1 this adds about 26.7; the loop emits 26 splashes and
            // carries 0.7 forward.
            splashAccumulator += Time.deltaTime * 1600f * Intensity;   // per second, intensity-scaled
            var ep = new ParticleSystem.EmitParams();
            // Drops spawn on the track in a window around the followed body,
            // mostly ahead of it.
            int window = Mathf.RoundToInt(70f / track.Spacing);
            while (splashAccumulator >= 1f)
            {
                splashAccumulator -= 1f;
                // Next's upper bound is exclusive, so the offset runs from -window/4 to window-1;
                // e.g. window 35 gives -8..34, about four fifths of it ahead.
                TrackFrame f = track[trackHint + rng.Next(-window / 4, window)];
                // The lateral offset is uniform across the frame's full width, centred on the
                // line.
                float lat = ((float)rng.NextDouble() - 0.5f) * f.Width;
                ep.position = f.Lateral(lat, 0.04f);
                splashes.Emit(ep, 1);
            }
        }
    }
}
