using System.Linq;
using UnityEngine;
using Xunit;

namespace NeonRain.Tests
{
    /// <summary>The per-frame effects take their inputs from the race.</summary>
    public class EffectsTests
    {
        [Fact]
        public void CameraCraftRainAndFlagsFollowTheRace()
        {
            var race = Game.Start();
            Game.Find<TitleScreen>().StartRace(true);
            // The AI drives the player's craft so the run reaches racing speed with no key input.
            race.Player.Craft.Input = new AIDriver(race.Track, 1f, 0f, 99);
            Game.Frames(60);
            // The start-line flags are in view of the chase camera and wave.
            var waving = GameObject.FindObjectsByType<FlagCloth>(FindObjectsSortMode.None).Select(f => f.GetComponent<MeshFilter>().sharedMesh)
                .Where(m => m.vertices.Any(v => Mathf.Abs(v.z) > 0.01f)).ToList();
            // A vertex more than 0.01 off the cloth's flat plane means the wave has moved it.
            Assert.NotEmpty(waving);

            Game.Frames(400);
            var craft = race.Player.Craft;
            var cam = Camera.main;
            Assert.True(craft.ForwardSpeed > 40f);
            Assert.InRange(Vector3.Distance(cam.transform.position, craft.transform.position), 4f, 20f);
            // Along the craft's forward axis, the craft must sit at least 3 m ahead of the camera.
            Assert.True(Vector3.Dot(craft.transform.forward, craft.transform.position - cam.transform.position) > 3f, "camera behind the craft");
            Assert.True(cam.fieldOfView > cam.GetComponent<ChaseCamera>().BaseFov + 5f, "field of view widens with speed");

            var trails = craft.GetComponentsInChildren<TrailRenderer>();
            Assert.All(trails, t => Assert.True(t.emitting));
            var particles = craft.GetComponentsInChildren<ParticleSystem>();
            Assert.True(particles.Single(p => p.name == "Spray").emission.rateOverTime.constantMax > 0f);

            var rain = cam.GetComponent<RainSystem>();
            rain.Intensity = 0.5f;
            // Two frames let the rain layers take up the new intensity.
            Game.Frames(2);
            var layers = cam.GetComponentsInChildren<ParticleSystem>();
            // At intensity 0.5 the streak layer emits 9500 per second.
            Assert.Equal(9500f, layers.Single(p => p.name == "RainStreaks").emission.rateOverTime.constantMax);
            Assert.True(layers.Single(p => p.name == "RainSplashes").Emitted > 0);

            // A hard hit on the wall throws sparks where it struck.
            var sparks = particles.Single(p => p.name == "Sparks");
            int before = sparks.Emitted;
            var f = race.Track[race.Player.Index];
            // Three metres inside the right edge and moving 30 m/s to the right, the craft reaches
            // the wall within the 30 frames.
            craft.Teleport(f.Lateral(f.HalfWidth - 3f, craft.HoverHeight), Quaternion.LookRotation(f.Forward, f.Up));
            craft.Body.linearVelocity = f.Right * 30f;
            Game.Frames(30);
            Assert.True(sparks.Emitted > before);
            Assert.True(Vector3.Distance(sparks.transform.position, f.Lateral(f.HalfWidth, 1f)) < 5f);
        }
    }
}
