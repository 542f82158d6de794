using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace NeonRain
{
    /// <summary>Settings the player can change: audio mix, display mode, frame rate, quality, the DLSS/motion blur toggles and key bindings, persisted in PlayerPrefs. Current is the live instance; ApplyAll pushes it into Unity.</summary>
    [Serializable]
    public class GameSettings
    {
        /// <summary>
        /// The whole settings object is stored as one JSON string under this key, so changing the
        /// key leaves earlier saved settings unread.
        /// </summary>
        const string PrefsKey = "NeonRain.Settings";

        /// <summary>Frame rate caps on offer, 0 = uncapped.</summary>
        public static readonly int[] FrameCaps = { 0, 30, 60, 120, 144 };

        public float MasterVolume = 1f, EngineVolume = 1f, RainVolume = 1f, EffectsVolume = 1f;
        public FullScreenMode ScreenMode = FullScreenMode.Windowed;
        /// <summary>0 keeps the current size; set by Apply in the display settings.</summary>
        public int ResolutionWidth;
        public int ResolutionHeight;
        /// <summary>Index into FrameCaps.</summary>
        public int FrameCapIndex;
        /// <summary>Waits for the monitor's refresh before presenting a frame; off presents immediately.</summary>
        public bool VSync = true;
        /// <summary>Index into Unity's quality levels; -1 keeps whatever the project defaults to.</summary>
        public int QualityLevel = -1;
        public bool Dlss = true;
        public bool MotionBlur = true;
        /// <summary>Rain intensity, 0.1 to 1.</summary>
        public float RainDensity = 1f;
        public bool CameraShake = true;
        public bool UseMph = true;
        /// <summary>Keyboard binding per BindAction, stored as Key values.</summary>
        public int[] Keys = DefaultKeys();

        /// <summary>
        /// Static initializers run in textual order, so Load runs before displayApplied and
        /// defaultQuality are initialized. Load and everything it calls must not depend on either.
        /// </summary>
        public static GameSettings Current { get; private set; } = Load();

        static bool displayApplied;

        public static int[] DefaultKeys() => new[]
        {
            (int)Key.W, (int)Key.S, (int)Key.A, (int)Key.D, (int)Key.Q, (int)Key.E, (int)Key.Space, (int)Key.R,
        };

        public Key KeyFor(BindAction action)
        {
            // Restores a full default set when the stored array is missing or sized for a
            // different action count, so the index below stays in range.
            if (Keys == null || Keys.Length != DefaultKeys().Length) Keys = DefaultKeys();
            var key = (Key)Keys[(int)action];
            // A stored key that is unusable reads as the default for that action, but the stored
            // value is left as it is.
            return IsUsableKey(key) ? key : (Key)DefaultKeys()[(int)action];
        }

        /// <summary>Assigns key to action; an action already holding that key takes over the one action had.</summary>
        public void Bind(BindAction action, Key key)
        {
            // Called only to repair Keys; the returned key is discarded.
            KeyFor(action);
            // Swaps rather than duplicates. With Thrust on W and Brake on S, binding Brake to W
            // moves Thrust to S, so no two actions share a key.
            for (int i = 0; i < Keys.Length; i++)
                if (Keys[i] == (int)key) Keys[i] = Keys[(int)action];
            Keys[(int)action] = (int)key;
        }

        public static string KeyName(Key key)
        {
            // Keyboard.current is null when no keyboard is attached. The layout's display name is
            // preferred, and the enum name is the fallback.
            var control = Keyboard.current?[key];
            string name = control != null ? control.displayName : key.ToString();
            return !string.IsNullOrWhiteSpace(name) ? name.ToUpperInvariant() : key.ToString();
        }

        public string KeyLabel(BindAction action) => KeyName(KeyFor(action));

        static GameSettings Load()
        {
            try
            {
                var json = PlayerPrefs.GetString(PrefsKey, "");
                // FromJson may yield null, and a throw lands in the catch, so unreadable data
                // always ends in defaults.
                if (!string.IsNullOrEmpty(json)) return (JsonUtility.FromJson<GameSettings>(json) ?? new GameSettings()).Sanitized();
            }
            catch (Exception e) { Debug.LogWarning($"[NeonRain] Settings unreadable, using defaults: {e.Message}"); }
            return new GameSettings();
        }

        /// <summary>Clamps values read back from PlayerPrefs into range and restores the default key for any binding that is missing or unusable.</summary>
        GameSettings Sanitized()
        {
            MasterVolume = Mathf.Clamp01(MasterVolume);
            EngineVolume = Mathf.Clamp01(EngineVolume);
            RainVolume = Mathf.Clamp01(RainVolume);
            EffectsVolume = Mathf.Clamp01(EffectsVolume);
            RainDensity = Mathf.Clamp(RainDensity, 0.1f, 1f);
            // QualityLevel is not clamped here; ApplyQuality range-checks it against the live
            // quality list.
            FrameCapIndex = Mathf.Clamp(FrameCapIndex, 0, FrameCaps.Length - 1);
            if (!Enum.IsDefined(typeof(FullScreenMode), ScreenMode)) ScreenMode = FullScreenMode.Windowed;

            var defaults = DefaultKeys();
            if (Keys == null || Keys.Length != defaults.Length) Keys = defaults;
            // Repair is per slot, so one bad binding does not reset the others.
            for (int i = 0; i < Keys.Length; i++) if (!IsUsableKey((Key)Keys[i])) Keys[i] = defaults[i];
            return this;
        }

        /// <summary>
        /// With no keyboard attached, any defined key passes. With one attached, the key must
        /// resolve to a control on it.
        /// </summary>
        static bool IsUsableKey(Key k) => k != Key.None && Enum.IsDefined(typeof(Key), k) && (Keyboard.current == null || Keyboard.current[k] != null);

        public void Save()
        {
            PlayerPrefs.SetString(PrefsKey, JsonUtility.ToJson(this));
            PlayerPrefs.Save();
        }

        public static void ResetToDefaults()
        {
            // The display keeps its current mode and size; everything else goes back to defaults.
            Current = new GameSettings { ScreenMode = Screen.fullScreenMode, ResolutionWidth = Screen.width, ResolutionHeight = Screen.height };
            Current.Save();
            Current.ApplyAll(force: true);
        }

        /// <summary>Pushes the current settings into Unity. The display is only applied the first time or when forced.</summary>
        public void ApplyAll(bool force = false)
        {
            // Display changes can resize the window or change its mode, so repeated calls skip
            // them unless forced.
            if (force || !displayApplied)
            {
                ApplyDisplay();
                displayApplied = true;
            }
            ApplyQuality();
            ApplyFrameRate();
            AudioMix.Refresh();
            ApplyCameraAndPost();
        }

        public void ApplyDisplay()
        {
            // If either dimension is zero, the current size is kept and only the mode changes.
            if (ResolutionWidth > 0 && ResolutionHeight > 0) Screen.SetResolution(ResolutionWidth, ResolutionHeight, ScreenMode);
            else Screen.fullScreenMode = ScreenMode;
        }

        public void ApplyQuality()
        {
            // Captured on the first call, before any level is set here, so -1 can later return to
            // the level the project started with.
            if (defaultQuality < 0) defaultQuality = QualitySettings.GetQualityLevel();
            int level = QualityLevel >= 0 && QualityLevel < QualitySettings.names.Length ? QualityLevel : defaultQuality;
            if (QualitySettings.GetQualityLevel() != level) QualitySettings.SetQualityLevel(level, applyExpensiveChanges: true);
        }

        public void ApplyFrameRate()
        {
            QualitySettings.vSyncCount = VSync ? 1 : 0;
            int cap = FrameCaps[Mathf.Clamp(FrameCapIndex, 0, FrameCaps.Length - 1)];
            // A cap of 0 maps to -1, which removes the cap. While VSync is on, vSyncCount takes
            // precedence over targetFrameRate.
            Application.targetFrameRate = cap > 0 ? cap : -1;
        }

        public void ApplyCameraAndPost()
        {
            var cam = Camera.main;
            if (cam != null && cam.TryGetComponent<HDAdditionalCameraData>(out var data)) data.allowDeepLearningSuperSampling = Dlss;

            foreach (var volume in UnityEngine.Object.FindObjectsByType<Volume>(FindObjectsSortMode.None))
            {
                // Reading profile on a volume with no profile at all would create an empty one. On
                // a volume with only a shared profile it makes a per-volume copy, leaving the
                // shared asset unchanged.
                if (volume.HasInstantiatedProfile() || volume.sharedProfile != null)
                {
                    if (volume.profile.TryGet<UnityEngine.Rendering.HighDefinition.MotionBlur>(out var blur)) blur.active = MotionBlur;
                }
            }

            // Rain intensity is applied only to a RainSystem on the main camera.
            if (cam != null && cam.TryGetComponent<RainSystem>(out var rain)) rain.Intensity = RainDensity;
        }

        static int defaultQuality = -1;
    }
}
