/*
 * Runs a scripted save-and-resume check when the game is launched with the test flag. The check
 * drives a race, saves and continues it, then logs the results and writes screenshots into the
 * given folder. StartIfRequested creates a persistent object and starts a coroutine that uses only
 * real-time waits, so pausing or a zero time scale does not stall it. Each step finds the scene's
 * RaceManager, TitleScreen or PauseMenu at the moment it needs them.
 */
using System.Collections;
using UnityEngine;

namespace NeonRain
{
    /// <summary>
    /// Acceptance script for the save/resume feature. It drives a race, opens the pause menu, saves and
    /// quits to the title screen, continues the saved race and logs whether the restored state matches,
    /// taking screenshots of the pause menu, the title screen with Continue and the resumed race.
    /// Started from a -neonTestSave &lt;folder&gt; argument.
    /// </summary>
    public class SaveResumeTest : MonoBehaviour
    {
        private static SaveResumeTest instance;
        private string folder;

        public static bool Running => instance != null;

        public static void StartIfRequested()
        {
            if (instance != null) return;
            string[] args = System.Environment.GetCommandLineArgs();
            // The loop stops one short of the end, so the flag only counts when a folder argument
            // follows it.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] != "-neonTestSave") continue;
                GameObject go = new GameObject("SaveResumeTest");
                // Kept across scene loads so the coroutine keeps running through the quit to the
                // title screen and the return to the race.
                DontDestroyOnLoad(go);
                instance = go.AddComponent<SaveResumeTest>();
                instance.folder = args[i + 1];
                System.IO.Directory.CreateDirectory(instance.folder);
                // Sets the same records lock the trailer recorder uses, so the test run is kept
                // out of the records.
                RaceManager.RecordsLocked = true;
                instance.StartCoroutine(instance.Run());
                return;
            }
        }

        private static RaceManager Race => FindFirstObjectByType<RaceManager>();

        private static void Autopilot(RaceManager race)
        {
            // Replaces the player's input with an AI driver so the race runs without anyone at the
            // controls.
            race.Player.Craft.Input = new AIDriver(race.Track, 1f, 0f, 99);
        }

        private IEnumerator Shot(string name)
        {
            // Wait for the frame's rendering to finish before capturing.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(folder, name));
            yield return null;
        }

        private static string Describe(RaceManager r)
        {
            return $"phase {r.Phase}, raceTime {r.RaceTime:F2}, lap {r.Player.Lap}, progress {r.Player.Progress:F1} m, pos {r.Player.Position}, " +
                   $"craft at {r.Player.Craft.Body.position:F1}, boost {r.Player.Craft.BoostEnergy:F2}";
        }

        private IEnumerator Run()
        {
            yield return new WaitForSecondsRealtime(1f);
            FindFirstObjectByType<TitleScreen>().StartRace(true);
            yield return new WaitForSecondsRealtime(0.5f);
            Autopilot(Race);
            yield return new WaitForSecondsRealtime(20f);

            PauseMenu pause = FindFirstObjectByType<PauseMenu>();
            pause.TestOpen();
            string before = Describe(Race);
            Debug.Log("[NeonRain] TEST paused: " + before);
            yield return new WaitForSecondsRealtime(1f);
            yield return Shot("1_pause_menu.png");

            // Taken before Save and Quit, so they are compared later with what the continued race
            // reports.
            float savedTime = Race.RaceTime;
            float savedProgress = Race.Player.Progress;
            int savedLap = Race.Player.Lap;
            pause.TestChoose(PauseMenu.ItemSaveAndQuit);
            yield return new WaitForSecondsRealtime(4f);
            Debug.Log($"[NeonRain] TEST save file exists: {SaveGame.Exists}, timeScale {Time.timeScale}, audio paused {AudioListener.pause}");

            yield return Shot("2_title_continue.png");
            bool continued = FindFirstObjectByType<TitleScreen>().ContinueSavedRace();
            yield return new WaitForSecondsRealtime(1.2f);
            RaceManager race = Race;
            // Set again after continuing, so the resumed race is also driven by the AI.
            Autopilot(race);
            Debug.Log($"[NeonRain] TEST continued: {continued}; restored: {Describe(race)}");
            // A match needs race time within 0.01 s, progress within 3 m and the same lap.
            bool match = Mathf.Abs(race.RaceTime - savedTime) < 0.01f &&
                         Mathf.Abs(race.Player.Progress - savedProgress) < 3f &&
                         race.Player.Lap == savedLap;
            Debug.Log($"[NeonRain] TEST restore matches save: {match}; save consumed: {!SaveGame.Exists}");

            // Check that the restored racers carry their speed.
            float peakSpeed = 0f;
            foreach (RacerSnapshot s in race.Capture(0).Racers)
            {
                peakSpeed = Mathf.Max(peakSpeed, s.Velocity.magnitude);
            }
            // Multiplying by 3.6 converts the peak speed from metres per second to km/h for the
            // log.
            Debug.Log($"[NeonRain] TEST countdown capture keeps speed: {peakSpeed > 1f} (max {peakSpeed * 3.6f:F0} km/h); " +
                      $"time format check: {NeonGui.FormatTime(59.9996f)}");
            yield return Shot("3_resume_countdown.png");

            yield return new WaitForSecondsRealtime(6f);
            Debug.Log("[NeonRain] TEST after resume: " + Describe(Race));
            yield return Shot("4_resumed_racing.png");
            yield return new WaitForSecondsRealtime(1f);
            // The final screenshot has a second of real time before the application quits.
            Application.Quit();
        }
    }
}
