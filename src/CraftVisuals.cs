/*
 * Turns the craft's per-step state into cosmetic lean, bob, light and particle changes on a
 * separate visual transform every frame. Init must run first: it stores the references, keeps the
 * starting light intensities as the base values Update scales, and subscribes to the craft's
 * Impact event for sparks. Update reads the last controls, speed and boost blend, eases lean
 * toward target values with frame-rate-independent smoothing, and writes nothing back to the
 * craft.
 */
using UnityEngine;
using System.Collections.Generic;

namespace NeonRain
{
    /// Cosmetic response layered on the HoverCraft: banking/pitch lean, engine glow by throttle,
    /// underglow pulse, exhaust/spray/trail intensity by speed — all local, no simulation state.
    public class CraftVisuals : MonoBehaviour
    {
        HoverCraft craft;
        Transform visual;
        Material engineMat;
        Color accent;
        Light underglow, engineLight;
        List<TrailRenderer> trails;
        ParticleSystem spray, dataRain, sparks;
        /// <summary>
        /// Roll and pitch carry over between frames as the smoothed lean; bobPhase offsets the sine
        /// so separate craft do not bob in step.
        /// </summary>
        float roll, pitch, bobPhase, baseUnder, baseEngine;

        public void Init(HoverCraft craft, Transform visual, Material engineMat, Color accent,
                         Light underglow, Light engineLight, List<TrailRenderer> trails,
                         ParticleSystem spray, ParticleSystem dataRain, ParticleSystem sparks)
        {
            this.craft = craft; this.visual = visual; this.engineMat = engineMat; this.accent = accent;
            this.underglow = underglow; this.engineLight = engineLight; this.trails = trails;
            this.spray = spray; this.dataRain = dataRain; this.sparks = sparks;
            baseUnder = underglow.intensity; baseEngine = engineLight.intensity;
            bobPhase = Random.value * 10f;
            craft.Impact += OnImpact;
        }

        void OnImpact(float strength, Vector3 point)
        {
            sparks.transform.position = point;
            // Particle count is strength×3 clamped to 8–120, so strength 10 emits 30 and strength
            // 50 emits 120.
            sparks.Emit(Mathf.Clamp((int)(strength * 3f), 8, 120));
        }

        void Update()
        {
            float dt = Time.deltaTime;
            var c = craft.LastControls;
            float speed01 = Mathf.Clamp01(craft.ForwardSpeed / craft.MaxSpeed);
            // Target lean: steer/airbrake roll into the turn.
            float targetRoll = -c.Steer * 14f * (0.4f + speed01) - (c.AirbrakeRight - c.AirbrakeLeft) * 10f;
            // Brake pushes pitch one way, while throttle and boost push it the other.
            float targetPitch = c.Brake * 4f - c.Throttle * 1.5f - craft.BoostBlend * 2f;
            // The factor 1−exp(−k·dt) gives the same convergence per second at any frame rate; at
            // 60 fps the roll factor is about 0.095 per frame.
            roll   = Mathf.Lerp(roll,   targetRoll,  1f - Mathf.Exp(-6f * dt));
            pitch  = Mathf.Lerp(pitch,  targetPitch, 1f - Mathf.Exp(-5f * dt));
            float bob = Mathf.Sin(Time.time * 2.3f + bobPhase) * 0.05f;
            visual.localRotation = Quaternion.Euler(pitch, 0f, roll);
            visual.localPosition = new Vector3(0f, bob, 0f);

            // Engine glow: resting idle -> throttle -> boost.
            float powerAmt = 0.35f + c.Throttle * 0.65f + craft.BoostBlend * 1.5f;
            // powerAmt runs from 0.35 at idle to 1.0 at full throttle and up to 2.5 with full
            // boost, scaling both the emissive color and the engine light.
            engineMat.SetColor("_EmissiveColor", accent * (6f * powerAmt));
            engineLight.intensity = baseEngine * powerAmt;
            // While airborne the underglow drops to 40% of its starting intensity.
            underglow.intensity = baseUnder * (craft.Grounded ? 1f : 0.4f);

            // Trails/spray/data-rain scale with speed and boost.
            bool fast = craft.ForwardSpeed > 25f;
            // Trails emit only above 25 m/s (90 km/h); their length stretches from 0.12 to 0.45 s
            // as boost blends in.
            foreach (var trail in trails) { trail.emitting = fast; trail.time = Mathf.Lerp(0.12f, 0.45f, craft.BoostBlend); }
            // The emission module is a struct handle, but setting its values still updates the
            // particle system.
            var sSpray = spray.emission;
            sSpray.rateOverTime = craft.Grounded ? Mathf.Lerp(0f, 220f, speed01) : 0f;
            var sRain = dataRain.emission;
            sRain.rateOverTime = craft.BoostBlend * 1600f;
        }
    }
}
