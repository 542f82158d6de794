using System;
using System.IO;
using UnityEngine;

namespace NeonRain
{
    /// <summary>PauseMenu's snapshot on disk, one suspended race. JSON in persistentDataPath.</summary>
    public static class SaveGame
    {
        const int CurrentVersion = 1;

        static string FilePath => Path.Combine(Application.persistentDataPath, "suspended_race.json");
        public static bool Exists => File.Exists(FilePath);

        public static void Save(RaceSnapshot snapshot)
        {
            snapshot.Version = CurrentVersion;
            // Sortable "s" format in local time without an offset, so Describe can parse it back.
            snapshot.SavedAt = DateTime.Now.ToString("s");
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonUtility.ToJson(snapshot, prettyPrint: true));
            // File.Replace needs an existing target, so the first save moves instead; writing the
            // .tmp first keeps the old save whole if writing fails.
            if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null); else File.Move(tmp, FilePath);
            Debug.Log($"[NeonRain] Race saved to {FilePath}");
        }

        /// <summary>Loads the file if it is ours, current and complete. Anything else is treated as no save at all, broken file is just a warning.</summary>
        public static RaceSnapshot Peek(int citySeed)
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                var s = JsonUtility.FromJson<RaceSnapshot>(File.ReadAllText(FilePath));
                return s != null && s.Version == CurrentVersion && s.CitySeed == citySeed
                    && s.Racers != null && s.Racers.Count > 0 ? s : null;
            }
            catch (Exception e) { Debug.LogWarning($"[NeonRain] Ignoring unreadable save: {e.Message}"); return null; }
        }

        public static void Delete()
        {
            if (File.Exists(FilePath)) File.Delete(FilePath);
        }

        /// <summary>"LAP 2/3 · P3 · 1:24.377 · Sep 6, 2:14 PM" for the title menu.</summary>
        public static string Describe(RaceSnapshot s)
        {
            // Today's saves show only the time; an unparseable stamp shows nothing.
            string when = DateTime.TryParse(s.SavedAt, out var t) ? t.ToString(t.Date == DateTime.Today ? "h:mm tt" : "MMM d, h:mm tt") : "";
            // Clamped so a lap counter outside 1..Laps still shows as a valid lap.
            return $"LAP {Mathf.Clamp(s.PlayerLap, 1, s.Laps)}/{s.Laps}   ·   P{s.PlayerPosition}   ·   {NeonGui.FormatTime(s.RaceTime)}   ·   {when}";
        }
    }
}
