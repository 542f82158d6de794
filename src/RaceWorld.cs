using UnityEngine;
using UnityEngine.Rendering;

namespace NeonRain
{
    /// <summary>
    /// Builds the whole game world at startup (no editor scene setup needed). Attach one instance somewhere in the scene, assign the boost
    /// volume, and press Play.
    /// </summary>
    public class RaceWorld : MonoBehaviour
    {
        public WorldMaterials Materials;
        public int CitySeed = 2077;
        public int Laps = 3;

        /// <summary>How many AI rivals fill the field beside the player. Capped by the colour roster (six rivals).</summary>
        public int Opponents = 5;

        /// <summary>Names and colours of the field, player first; rivals fill in order.</summary>
        static readonly (string name, Color body, Color glow)[] Field =
        {
            ("You", new Color(0.02f, 0.02f, 0.025f), new Color(0.15f, 0.9f, 1f)),   // player: black + cyan
            ("Rebel", new Color(0.45f, 0.02f, 0.25f), new Color(1f, 0.2f, 0.8f)),   // magenta
            ("Redline", new Color(0.5f, 0.03f, 0.03f), new Color(1f, 0.15f, 0.1f)),    // red
            ("Ghostline", new Color(0.75f, 0.76f, 0.8f), new Color(0.6f, 0.7f, 1f)),     // white
            ("Nightshade", new Color(0.18f, 0.05f, 0.4f), new Color(0.6f, 0.25f, 1f)),
            ("Mustang", new Color(0.55f, 0.32f, 0.02f), new Color(1f, 0.6f, 0.1f)),      // orange
            ("Patriot", new Color(0.04f, 0.07f, 0.3f), new Color(1f, 0.2f, 0.2f)),
        };

        public Camera MainCamera;
        public Volume BoostVolume;

        void Awake()
        {
            float t0 = Time.realtimeSinceStartup;

            // Developer and test hooks.
            AutoCapture.ApplyDevArgs();
            SaveResumeTest.StartIfRequested();
            ResultsTest.StartIfRequested();

            // Set before any craft is created, so the whole race steps physics every 1/90 s, about
            // 11.1 ms.
            Time.fixedDeltaTime = 1f / 90f; // 90 Hz physics
            var spline = new TrackSpline(TrackLayout.LibertyLoop, 2f, 700f, 16f);
            int trackLayer = LayerMask.NameToLayer("Track");
            // NameToLayer returns -1 when the project has no "Track" layer; layer 0 is the
            // fallback.
            if (trackLayer < 0) trackLayer = 0;

            var pads = TrackBuilder.Build(spline, Materials, transform, trackLayer);
            var city = new CityBuilder(spline, Materials, transform, CitySeed);
            city.Build();
            FlagBuilder.Build(spline, Materials, transform, city.FlagMounts);
            SteamVents.Build(spline, Materials, transform, CitySeed + 1);

            var race = gameObject.AddComponent<RaceManager>();
            race.Laps = Laps;
            race.Init(spline, pads);

            var racersRoot = new GameObject("Racers").transform;

            HoverCraft player = null;
            // Five opponents give six craft; any count above six still yields seven, the length of
            // the roster.
            int field = Mathf.Min(Opponents + 1, Field.Length); // rivals + player, colour roster caps it
            for (int i = 0; i < field; i++)
            {
                var (fullName, body, glow) = Field[i];
                var craft = CraftFactory.Create(fullName, body, glow, Materials, racersRoot, i);
                // With six craft the grid comes out as rivals 1 to 3 in slots 0 to 2, the player
                // in slot 3, and rivals 4 and 5 in slots 4 and 5. With four craft or fewer the
                // player takes the slot after the last rival.
                bool isPlayer = i == 0;
                // Grid: the first three rivals take the front slots, the player sits right behind them, the rest line up after.
                int grid = isPlayer ? Mathf.Min(3, field - 1) : (i <= 3 ? i - 1 : i);
                if (isPlayer)
                {
                    craft.Input = new PlayerCraftInput();
                    player = craft;
                }
                else
                {
                    // Aggression falls from 1.0 for the first rival to 0.86 for the last; top speed scales with it.
                    float aggression = Mathf.Lerp(1.00f, 0.86f, (i - 1f) / Mathf.Max(1, field - 2));
                    // With six craft aggression steps 1.0, 0.965, 0.93, 0.895, 0.86. The third
                    // argument cycles 0, 0.8, -0.8 over rivals 1, 2, 3 and then repeats.
                    craft.Input = new AIDriver(spline, aggression, (i % 3 - 1) * 0.8f, seed: i);
                    // The factor is 1.02 at aggression 1.0 and about 1.010 at 0.86, so every rival
                    // ends slightly above its base speed.
                    craft.MaxSpeed *= Mathf.Lerp(0.95f, 1.02f, aggression);
                }

                race.AddRacer(craft, isPlayer, grid);
            }

            // Every AI driver keeps track of the player.
            foreach (var r in race.Racers)
            {
                // Runs once the whole field exists; the player is the craft built at index 0.
                if (r.Craft.Input is AIDriver ai) ai.Leader = player;
            }

            var mainCam = MainCamera != null ? MainCamera : Camera.main;
            var chase = mainCam.gameObject.GetOrAdd<ChaseCamera>();
            chase.BoostVolume = BoostVolume;
            chase.AttachTo(player);
            mainCam.gameObject.GetOrAdd<RainSystem>().Init(mainCam.transform, player.Body, spline, Materials.RainStreak, Materials.Splash);

            var hud = gameObject.AddComponent<RaceHud>();
            hud.Race = race;

            gameObject.AddComponent<RaceAudio>().Init(race, mainCam.transform);
            gameObject.AddComponent<TitleScreen>().Init(race, chase, mainCam.transform, CitySeed);
            gameObject.AddComponent<PauseMenu>().Init(race, CitySeed);
            gameObject.AddComponent<ResultsScreen>().Init(race);

            GameSettings.Current.ApplyAll(force: false);

            // Title screen capture.
            if (AutoCapture.TitleShotRequested(out string shotDir))
            {
                var titleCapture = gameObject.AddComponent<AutoCapture>();
                titleCapture.StartCoroutine(titleCapture.TitleShot(shotDir));
            }

            // Settings panel capture.
            if (AutoCapture.SettingsShotRequested(out string settingsDir))
            {
                var settingsCapture = gameObject.AddComponent<AutoCapture>();
                settingsCapture.StartCoroutine(settingsCapture.SettingsShots(settingsDir));
            }

            // AutoCapture takes precedence; the trailer only starts when no AutoCapture run was
            // requested. The title and settings shots above are independent, and each adds its own
            // AutoCapture component.
            if (AutoCapture.Requested(out string capDir))
            {
                gameObject.AddComponent<AutoCapture>().Begin(capDir, race);
            }
            else if (TrailerCapture.Requested(out string trailerDir))
            {
                // Scripted trailer capture into the given directory.
                gameObject.AddComponent<TrailerCapture>().Begin(trailerDir, race, chase, GetComponent<TitleScreen>(), hud);
            }

            // The real-time clock read at the start keeps this figure unaffected by
            // Time.timeScale.
            Debug.Log($"[NeonRain] World built in {(Time.realtimeSinceStartup - t0) * 1000f:F0} ms. Track length {spline.Length:F0} m.");
        }
    }
}
