/*
 * Scatters steam plume particle systems along the track once, under a new child of parent. A
 * seeded random makes the same seed and track give the same layout. Build walks distance from 30 m
 * up to the track length in random steps of 35–85 m and skips Skyway frames. At each other stop it
 * places a plume just past one road edge, and in alleys sometimes adds a second plume on the road.
 * CreatePlume builds a looping emitter that plays on its own, with opacity and rate scaled by a
 * strength value.
 */
using System;
using UnityEngine;

namespace NeonRain
{
    /// <summary>
    /// Sewer steam: additive vapour columns along the track — denser in the
    /// alleys (grates beside the road) and absent in the Skyway.
    /// </summary>
    public static class SteamVents
    {
        public static void Build(TrackSpline track, WorldMaterials mats, Transform parent, int seed)
        {
            var rng = new System.Random(seed);
            var root = new GameObject("SteamVents").transform;
            root.SetParent(parent, false);
            // The first vent is placed 30 m in.
            float s = 30f;
            while (s < track.Length)
            {
                var f = track.FrameAt(s);
                if (f.Zone != TrackZone.Skyway)
                {
                    // Each vent picks a side at random.
                    int side = rng.Next(2) == 0 ? -1 : 1;
                    // The plume sits 1.4 units past the road edge, slightly above the surface.
                    Vector3 pos = f.Lateral(side * (f.HalfWidth + 1.4f), 0.05f);
                    // A neon palette colour is mixed 45% into a pale grey, so the steam is only
                    // tinted.
                    Color tint = mats.NeonColors[mats.NeonIndex(rng)];
                    Color steam = Color.Lerp(new Color(0.75f, 0.78f, 0.85f), tint, 0.45f);
                    float chance = f.Zone == TrackZone.Alley ? 1f : 0.7f;   // alleys get the strongest plumes
                    CreatePlume(root, pos, steam, mats.Spray, chance);
                    // About 30% of alley stops add a weaker plume (strength 0.8) on the road,
                    // within half of the half width either side of the centre.
                    if (f.Zone == TrackZone.Alley && rng.NextDouble() < 0.3)
                        CreatePlume(root, f.Lateral(((float)rng.NextDouble() - .5f) * f.HalfWidth, .05f), steam, mats.Spray, .8f);
                }
                // Random draws happen only at non-Skyway stops plus this step, so zone layout
                // affects every later draw.
                s += 35f + (float)rng.NextDouble() * 50f;
            }
        }

        private static void CreatePlume(Transform parent, Vector3 pos, Color tint,
                                        Material mat, float strength)
        {
            var go = new GameObject("Steam");
            go.transform.SetParent(parent, false);
            go.transform.position = pos;
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 2f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.2f, 2.4f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2);
            // Particle alpha is 0.16 at strength 1, e.g. 0.128 at 0.8; the emission rate below
            // scales the same way, from 18 to 14.4 per second.
            main.startColor = new Color(tint.r, tint.g, tint.b, 0.16f * strength);
            main.maxParticles = 120;
            // Prewarm makes each looping plume start as if it were already running, so it is full
            // when first played instead of building up.
            main.prewarm = true;
            main.loop = true;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 12f;
            shape.radius = 0.6f;
            shape.rotation = new Vector3(-90, 0, 0);    // cone points up

            var emission = ps.emission;
            emission.rateOverTime = 18f * strength;

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            // World-space drift pushes puffs mostly toward +x and upward, with a small random z
            // sway.
            vel.x = new ParticleSystem.MinMaxCurve(0.4f, 1.2f);
            vel.y = new ParticleSystem.MinMaxCurve(0.6f, 1.5f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.5f), new Keyframe(1f, 4f)));   // expands as it rises

            var color = ps.colorOverLifetime;
            color.enabled = true;
            var g = new Gradient();
            // Fades in quickly, then thins out to nothing by end of life.
            g.colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
            g.alphaKeys = new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) };
            color.color = g;

            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = mat;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            // Distance sorting draws overlapping translucent puffs in order of distance from the
            // camera.
            rend.sortMode = ParticleSystemSortMode.Distance;
            ps.Play();
        }
    }
}
