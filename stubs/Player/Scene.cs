// Stand-in for the game's Unity scene, as the Unity player would load it: a main camera and one RaceWorld
// whose inspector fields hold blank placeholder art (the project's art assets are not part of this checkout).
using System.Reflection;
using NeonRain;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace Player
{
    public static class Scene
    {
        /// <summary>The project's own layers, as its tag settings define them.</summary>
        public const int TrackLayer = 8;

        static readonly Color[] Neon =
        {
            new Color(0.1f, 0.95f, 1f), new Color(1f, 0.2f, 0.8f), new Color(1f, 0.15f, 0.1f), new Color(0.3f, 1f, 0.3f),
            new Color(0.6f, 0.25f, 1f), new Color(1f, 0.55f, 0.1f), new Color(1f, 0.9f, 0.2f), new Color(0.95f, 0.95f, 1f),
        };

        /// <summary>Registers the scene with the scene manager, which builds it now and on every load.</summary>
        public static void Load()
        {
            LayerMask.Define(TrackLayer, "Track");
            UnityEngine.SceneManagement.SceneManager.Register(Build);
        }

        static void Build()
        {
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            camera.AddComponent<AudioListener>();
            camera.AddComponent<HDAdditionalCameraData>();

            var volume = new GameObject("Boost Volume").AddComponent<Volume>();
            volume.sharedProfile = new VolumeProfile();
            volume.sharedProfile.Add<MotionBlur>(true);

            // Inspector fields are filled before the object wakes, as a scene load does.
            var world = new GameObject("RaceWorld");
            world.SetActive(false);
            var race = world.AddComponent<RaceWorld>();
            race.Materials = BlankArt();
            race.BoostVolume = volume;
            world.SetActive(true);
        }

        static WorldMaterials BlankArt()
        {
            var art = new WorldMaterials { NeonColors = Neon };
            foreach (var f in typeof(WorldMaterials).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (f.FieldType == typeof(Material)) f.SetValue(art, new Material(f.Name));
                else if (f.FieldType == typeof(Material[]))
                {
                    var set = new Material[f.Name == "Neon" ? Neon.Length : 4];
                    for (int i = 0; i < set.Length; i++) set[i] = new Material(f.Name + i);
                    f.SetValue(art, set);
                }
            }
            return art;
        }
    }
}
