using UnityEngine;
using System.IO;
using System.Collections;

namespace NeonRain
{
    /// -neonTestResults <dir>: runs a fast 1-lap race with the validation AI, captures the
    /// finish banner and the full results screen, then activates "Race again" from the real screen UI.
    public class ResultsTest : MonoBehaviour
    {
        static ResultsTest instance;
        string folder;

        public static bool Running => instance != null;

        public static void StartIfRequested()
        {
            // Only one test runs; later calls do nothing.
            if (instance != null) return;
            var args = System.Environment.GetCommandLineArgs();
            // Stops one short so args[i + 1] always exists. A trailing flag with no folder is
            // ignored.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-neonTestResults")
                {
                    var go = new GameObject("ResultsTest");
                    // Keeps the object and its coroutine alive across scene loads.
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<ResultsTest>();
                    instance.folder = args[i + 1];
                    Directory.CreateDirectory(instance.folder);
                    RaceManager.RecordsLocked = true;
                    TitleScreen.SetLaps(1);
                    instance.StartCoroutine(instance.Run());
                    return;
                }
        }

        /// <summary>
        /// Looked up on every access, so later reads see whichever RaceManager exists at that
        /// moment.
        /// </summary>
        static RaceManager Race => Object.FindFirstObjectByType<RaceManager>();

        IEnumerator Shot(string name)
        {
            // Waiting for end of frame lets the capture include the rendered UI.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(folder, name));
            yield return null;
        }

        IEnumerator Run()
        {
            // Real-time waits keep the script's timing independent of Time.timeScale.
            yield return new WaitForSecondsRealtime(1f); // title screen spin-up
            var title = Object.FindFirstObjectByType<TitleScreen>();
            title.StartRace(true);
            yield return new WaitForSecondsRealtime(0.5f);
            var race = Race;
            race.Player.Craft.Input = new AIDriver(race.Track, 1.0f, 0f, 99);
            // Caps the wait at 120 real seconds so a race that never finishes cannot hang the run.
            // The log then reports whatever phase was reached.
            float deadline = Time.realtimeSinceStartup + 120f;
            while (race.Phase != RacePhase.Finished && Time.realtimeSinceStartup < deadline)
                yield return null;
            Debug.Log($"[NeonRain] TEST finished: phase {race.Phase}, P{race.Player.Position}, time {race.Player.FinishTime:F3}");

            // Let the real UI banner show for a moment, then capture.
            yield return new WaitForSecondsRealtime(1f);
            yield return Shot("1_finish_banner.png");

            // Let the player coast after the finish, then log its speed.
            yield return new WaitForSecondsRealtime(3f);
            // This runs 4 s after the finish: the 1 s banner wait plus the 3 s coast. The factor
            // 3.6 converts metres per second to km/h.
            Debug.Log($"[NeonRain] TEST player speed 4s after finish: {race.Player.Craft.ForwardSpeed * 3.6f:F0} km/h");
            yield return Shot("2_results_live.png");

            // Wait for the results card, then log the standings.
            yield return new WaitForSecondsRealtime(18f);
            string standings = "";
            foreach (var r in race.Standings)
                standings += $" [{r.Position}. {r.Craft.DisplayName} {(r.Finished ? r.FinishTime.ToString("F3") : "running")}{(r.FinishEstimated ? " est" : "")}]";
            Debug.Log($"[NeonRain] TEST results:{standings}; player speed {race.Player.Craft.ForwardSpeed * 3.6f:F0} km/h");
            yield return Shot("3_results_final.png");

            // Activate Race again from the screen UI (exercises the real button path).
            var screen = Object.FindFirstObjectByType<ResultsScreen>();
            // Index 0 is the option the header calls "Race again".
            screen.Choose(0);
            yield return new WaitForSecondsRealtime(2.5f);
            Debug.Log($"[NeonRain] TEST after race again: phase {Race.Phase}, laps {Race.Laps}, raceTime {Race.RaceTime:F2}");
            yield return Shot("4_race_again.png");
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }
    }
}
