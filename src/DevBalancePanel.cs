/*
 * Lets a debug build tune GameConfig's static float fields live during play. Awake resolves each
 * entry of Names to a field by reflection, Update toggles the panel on F7 and manages the pause
 * state, and OnGUI draws one slider per field and writes changes straight back. Names and Maximum
 * are parallel arrays, so an entry added to one needs a matching entry at the same index in the
 * other.
 */
using System.Reflection;
using UnityEngine;

namespace SelvoVio
{
    /// <summary>
    /// Панель баланса для отладки: в отладочной сборке клавиша F7 ставит игру
    /// на паузу и показывает слайдеры для полей GameConfig; изменения
    /// действуют сразу. Открытие панели помечает сессию как Cheated.
    /// </summary>
    public sealed class DevBalancePanel : MonoBehaviour
    {
        private static readonly string[] Names = {
            "SmolderPerSec", "AuraCostK", "HearthRegenPerSec", "InhaleRate",
            "ResonancePerSec", "OrbValueShade", "OrbValueSnuffer", "OrbValueEater",
            "DistrictPressure", "TidePressure", "FinalPressure", "FinalTime", "FinalEaterInterval"
        };
        /// <summary>
        /// Upper slider bound for the field at the same index in Names; every slider starts at
        /// zero.
        /// </summary>
        private static readonly float[] Maximum = {
            1f, 0.12f, 2f, 30f, 1.5f, 30f, 30f, 100f,
            1f, 3f, 4f, 120f, 40f
        };

        private FieldInfo[] fields;
        private bool shown;
        /// <summary>
        /// Pause state captured when the panel opens and restored on close, so a game that was
        /// already paused stays paused.
        /// </summary>
        private bool wasPaused;
        private GameManager gm;

        private void Awake()
        {
            gm = GetComponent<GameManager>();
            fields = new FieldInfo[Names.Length];
            for (int i = 0; i < fields.Length; i++)
            {
                fields[i] = typeof(GameConfig).GetField(Names[i]);
            }
        }

        private void Update()
        {
            if (!Debug.isDebugBuild || gm == null || gm.State != GameState.Playing) return;
            // If the game gets unpaused while the panel is open, the panel is dropped without
            // touching the pause state.
            if (shown && !gm.Paused) shown = false;
            if (!GameInput.Down(GKey.F7)) return;
            if (shown)
            {
                shown = false;
                gm.SetPaused(wasPaused);
            }
            else
            {
                wasPaused = gm.Paused;
                shown = true;
                gm.SetPaused(true);
                gm.Cheated = true;
            }
        }

        private void OnGUI()
        {
            if (!shown || gm.State != GameState.Playing) return;
            GUI.depth = -50;
            float w = Mathf.Min(620f, Screen.width - 40f);
            GUILayout.BeginArea(new Rect((Screen.width - w) / 2f, 20f, w, Screen.height - 40f), GUI.skin.box);
            GUILayout.Label("БАЛАНС — изменения действуют сразу (F7)");
            for (int i = 0; i < fields.Length; i++)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(Names[i], GUILayout.Width(w * 0.4f));
                // The value is read every frame, so a reset shows up in the slider at once; the
                // cast requires each listed field to be a float.
                float old = (float)fields[i].GetValue(null);
                float value = GUILayout.HorizontalSlider(old, 0f, Maximum[i]);
                // The field is written only when the slider actually moved.
                if (Mathf.Abs(old - value) > 1e-5f) fields[i].SetValue(null, value);
                GUILayout.Label(value.ToString("0.000"), GUILayout.Width(60f));
                GUILayout.EndHorizontal();
            }
            if (GUILayout.Button("Исходные значения")) GameConfig.ResetDefaults();
            if (GUILayout.Button("Закрыть"))
            {
                shown = false;
                gm.SetPaused(wasPaused);
            }
            GUILayout.EndArea();
        }
    }
}
