/*
 * Static store of player preferences. Fields hold the defaults, Load reads PlayerPrefs once per
 * session and clamps each value, and Save writes everything back. Apply pushes the values into
 * audio, difficulty, brightness, the player's mouse and FOV, and the camcorder filter.
 * GameManager.Awake calls Load and then Apply; AddBrightness and the Camcorder setter change
 * values live.
 */
using System;
using UnityEngine;

namespace SelvoVio
{
    public static class GameSettings
    {
        public static float Volume = 0.8f;     // master, drives AudioListener.volume
        public static float MusicVolume = 0.65f;
        public static float EffectsVolume = 1f;
        public static float AmbienceVolume = 1f;
        public static float InterfaceVolume = 1f;
        /// <summary>
        /// Ranges shared by Load, AddBrightness and Apply.
        /// </summary>
        public const float BrightnessMin = 0.6f, BrightnessMax = 1.6f;
        public static float Sensitivity = 2f;
        public const float SensitivityMin = 0.5f, SensitivityMax = 4f;
        public const float FovMin = 60f, FovMax = 100f;
        public static float FieldOfView = 76f;
        public static float Brightness = 1f;
        public static float HintScale = 1f;
        public static bool InvertY = false;
        public static bool PauseOnFocusLost = true;
        public static Challenge Difficulty = Challenge.Standard;
        public static bool Hints = true;       // hold-E ring prompts
        public static bool Shake = true;       // death shake / hit flash
        /// <summary>
        /// Backing value for Camcorder. While a LowRes instance exists, the getter reports that
        /// instance's live state instead.
        /// </summary>
        static bool camcorder = true;          // low-res camcorder filter; logic never depends on it
        /// <summary>
        /// Guards Load against running twice. ResetLoaded clears it at subsystem registration, so
        /// each new play session reads the stored prefs again.
        /// </summary>
        static bool loaded;

        // Preferences are read again on the next play session.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetLoaded() => loaded = false;
        public static bool Camcorder
        {
            get { return LowRes.Instance != null ? LowRes.Instance.Enabled : camcorder; }
            set { camcorder = value; if (LowRes.Instance != null) LowRes.Instance.Enabled = value; }
        }

        /// <summary>
        /// Values are clamped so that edited or corrupt prefs cannot push settings out of range;
        /// difficulty is clamped to 0..2 before the cast. An exception leaves any later fields at
        /// their current values.
        /// </summary>
        public static void Load()
        {
            if (loaded) return; loaded = true;
            try
            {
                Volume = Mathf.Clamp01(PlayerPrefs.GetFloat("pg_volume", 0.8f));
                MusicVolume = Mathf.Clamp01(PlayerPrefs.GetFloat("pg_music", 0.65f));
                EffectsVolume = Mathf.Clamp01(PlayerPrefs.GetFloat("pg_effects", 1f));
                AmbienceVolume = Mathf.Clamp01(PlayerPrefs.GetFloat("pg_ambience", 1f));
                InterfaceVolume = Mathf.Clamp01(PlayerPrefs.GetFloat("pg_interface", 1f));
                FieldOfView = Mathf.Clamp(PlayerPrefs.GetFloat("pg_fov", 76f), FovMin, FovMax);
                HintScale = Mathf.Clamp(PlayerPrefs.GetFloat("pg_text", 1f), 0.8f, 1.5f);
                InvertY = PlayerPrefs.GetInt("pg_invert_y", 0) != 0;
                PauseOnFocusLost = PlayerPrefs.GetInt("pg_pause_focus", 1) != 0;
                Difficulty = (Challenge)Mathf.Clamp(PlayerPrefs.GetInt("pg_difficulty", 1), 0, 2);
                Sensitivity = Mathf.Clamp(PlayerPrefs.GetFloat("pg_sens", 2f), SensitivityMin, SensitivityMax);
                Brightness = Mathf.Clamp(PlayerPrefs.GetFloat("pg_bright", 1f), BrightnessMin, BrightnessMax);
                camcorder = PlayerPrefs.GetInt("pg_cam", 1) != 0;
                Hints = PlayerPrefs.GetInt("pg_hints", 1) != 0;
                Shake = PlayerPrefs.GetInt("pg_shake", 1) != 0;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Writes every preference and flushes it to disk; failures are ignored and the in-memory
        /// values stay as they are.
        /// </summary>
        public static void Save()
        {
            try
            {
                PlayerPrefs.SetFloat("pg_volume", Volume);
                PlayerPrefs.SetFloat("pg_music", MusicVolume); PlayerPrefs.SetFloat("pg_effects", EffectsVolume); PlayerPrefs.SetFloat("pg_ambience", AmbienceVolume); PlayerPrefs.SetFloat("pg_interface", InterfaceVolume);
                PlayerPrefs.SetFloat("pg_fov", FieldOfView); PlayerPrefs.SetFloat("pg_text", HintScale);
                PlayerPrefs.SetInt("pg_invert_y", InvertY ? 1 : 0); PlayerPrefs.SetInt("pg_pause_focus", PauseOnFocusLost ? 1 : 0);
                PlayerPrefs.SetInt("pg_difficulty", (int)Difficulty);
                PlayerPrefs.SetFloat("pg_sens", Sensitivity); PlayerPrefs.SetFloat("pg_bright", Brightness);
                PlayerPrefs.SetInt("pg_cam", camcorder ? 1 : 0); PlayerPrefs.SetInt("pg_hints", Hints ? 1 : 0); PlayerPrefs.SetInt("pg_shake", Shake ? 1 : 0);
                PlayerPrefs.Save();
            }
            catch (Exception) { }
        }

        /// <summary>Applies stored settings globally. Called at boot and after edits.
        /// Refreshes master volume, per-group levels, difficulty, brightness, mouse and camera.</summary>
        public static void Apply()
        {
            AudioListener.volume = Mathf.Clamp01(Volume);
            AudioMix.ApplyAll();
            // Changing the difficulty here during play makes GameManager mark the current run as
            // not counting.
            GameDifficulty.Mode = Difficulty;
            Gfx.SetBrightness(Brightness);
            var gm = GameManager.Instance;
            if (gm != null && gm.Player != null) gm.Player.MouseSens = Sensitivity;
            // Intro temporarily holds a cinematic FOV; the player FOV is left alone during it.
            if (gm != null && gm.Player != null && gm.State != GameState.Intro)
                gm.Player.Cam.fieldOfView = Mathf.Clamp(FieldOfView, FovMin, FovMax);
            if (LowRes.Instance != null) LowRes.Instance.Enabled = camcorder;
        }

        public static void AddBrightness(float delta)
        {
            // Rounding to hundredths keeps repeated 0.1 steps from drifting. Example: 0.6 minus
            // 0.1 gives 0.5, which is clamped back up to 0.6.
            Brightness = Mathf.Clamp(Mathf.Round((Brightness + delta) * 100f) / 100f, BrightnessMin, BrightnessMax);
            Gfx.SetBrightness(Brightness);
            Save();
        }
    }
}
