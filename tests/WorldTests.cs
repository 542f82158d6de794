/*
 * Checks that Game.Start builds the full scene: road, walls, city, pads, six racers with their
 * inputs and engine audio, and the camera and world components wired to the race. It also checks
 * the left rail's material and that no building footprint sits on the road.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace NeonRain.Tests
{
    public class WorldTests
    {
        [Fact]
        public void StartingThePlayerBuildsTheWholeWorld()
        {
            var race = Game.Start();
            Assert.InRange(race.Track.Length, 3180f, 3200f);
            Assert.Equal(RacePhase.Title, race.Phase);

            // The first MeshCollider found must be the road on the Track layer.
            var road = GameObject.FindFirstObjectByType<MeshCollider>();
            Assert.Equal("Road", road.name);
            Assert.Equal(LayerMask.NameToLayer("Track"), road.gameObject.layer);
            foreach (var piece in new[] { "WallLeft", "WallRight", "City", "Flags", "SteamVents", "BoostPads", "Gantry" })
                Assert.Contains(GameObject.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name == piece);
            Assert.Equal(7, race.Pads.Count);

            Assert.Equal(6, race.Racers.Count);
            // The player is always racer 0, and the five after it are AI-driven.
            Assert.Same(race.Player, race.Racers[0]);
            Assert.True(race.Player.IsPlayer && race.Player.Craft.Input is PlayerCraftInput);
            Assert.All(race.Racers.Skip(1), r => Assert.IsType<AIDriver>(r.Craft.Input));
            Assert.Equal(new[] { "You", "Rebel", "Redline", "Ghostline", "Nightshade", "Mustang" }, race.Racers.Select(r => r.Craft.DisplayName));
            Assert.All(race.Racers, r => Assert.NotNull(r.Craft.GetComponent<EngineAudio>()));

            var cam = Camera.main;
            Assert.Same(race.Player.Craft, cam.GetComponent<ChaseCamera>().Target);
            Assert.NotNull(cam.GetComponent<RainSystem>());
            Assert.NotNull(cam.GetComponent<HDAdditionalCameraData>());
            var world = race.gameObject;
            Assert.Same(race, world.GetComponent<RaceHud>().Race);
            Assert.NotNull(world.GetComponent<TitleScreen>());
            Assert.NotNull(world.GetComponent<PauseMenu>());
            Assert.NotNull(world.GetComponent<ResultsScreen>());
            Assert.NotNull(world.GetComponent<RaceAudio>());
        }

        [Fact]
        public void TheLeftRailIsCyanAndNoBuildingStandsOnTheRoad()
        {
            var race = Game.Start();
            var mats = Game.Find<RaceWorld>().Materials;
            Assert.Same(mats.RailCyan, GameObject.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None).Single(m => m.name == "RailLeft").sharedMaterial);

            var t = race.Track;
            // Only facade vertices at ground level (y < 0.01) are kept, as building footprints.
            var corners = GameObject.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None).Where(m => m.name.StartsWith("City_Facades"))
                .SelectMany(m => m.sharedMesh.vertices).Where(v => v.y < 0.01f).ToList();
            Assert.NotEmpty(corners);
            // Each footprint vertex must lie outside the half-width of every track frame, measured
            // on the XZ plane from the frame's centre point.
            Assert.DoesNotContain(corners, v => Enumerable.Range(0, t.Count)
                .Any(i => new Vector2(v.x - t[i].Position.x, v.z - t[i].Position.z).magnitude < t[i].HalfWidth));
        }
    }
}
