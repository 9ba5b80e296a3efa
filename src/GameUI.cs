/*
 * Draws the in-game overlay with immediate-mode OnGUI on repaint events, reading its state from
 * GameManager.Instance, its hero and player each frame. Other code queues event notes through
 * Notify, inner thoughts through Think, and floating world labels through the static Label calls.
 * Update ages the notes and thoughts in unscaled time and eases the control-hint fade. OnGUI first
 * lays full-screen tints, then the playing HUD, then the notes, and last a death or victory
 * screen. The label buffer is filled during the frame and emptied once OnGUI has drawn it or
 * chosen to skip it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SelvoVio
{
    /// <summary>
    /// Ни одного Unity-UI объекта: всё через OnGUI поверх кадра. Виньетка, блик, заголовки, кадры сна.
    /// </summary>
    public class GameUI : MonoBehaviour
    {
        /// <summary>
        /// Event notes, oldest first; all of them are drawn at once, stacked downward.
        /// </summary>
        private readonly List<Note> notes = new List<Note>();
        /// <summary>
        /// Thought queue; only the head entry is shown and aged, and the rest wait behind it.
        /// </summary>
        private readonly List<Note> thoughts = new List<Note>();
        /// <summary>
        /// Font size the styles were last built for; -1 forces the first build.
        /// </summary>
        private int lastFs = -1;
        /// <summary>
        /// Opacity of the control-hint line, eased toward 1 or 0 in Update.
        /// </summary>
        private float controlHintsAlpha = 1f;
        /// <summary>
        /// Seconds a thought stays on screen; the fade-out in OnGUI is measured back from this
        /// value.
        /// </summary>
        private const float ThoughtTime = 5.8f;
        private GUIStyle thoughtStyle;
        private GUIStyle small;
        private GUIStyle tiny;
        private GUIStyle mid;
        private GUIStyle big;
        private GUIStyle left;

        /// <summary>
        /// Per-frame buffer shared by every caller of Label, capped at 48 entries.
        /// </summary>
        private static readonly List<WorldLabel> labels = new List<WorldLabel>(48);
        private static int labelsFrame = -1;

        public static void Label(Vector3 pos, string text, Color col, float maxDist, Vector3 gaze, float cone)
        {
            // The first Label call in a new frame drops the previous frame's entries, so a caller
            // must repeat its call every frame to keep a label visible.
            int frame = Time.frameCount;
            if (labelsFrame != frame) { labels.Clear(); labelsFrame = frame; }
            // Once 48 labels are queued in one frame, later ones are silently dropped.
            if (labels.Count >= 48) return;
            labels.Add(new WorldLabel { Pos = pos, Gaze = gaze, Text = text, Col = col, MaxDist = maxDist, Cone = cone });
        }
        public static void Label(Vector3 pos, string text, Color col, float maxDist)
        {
            // Uses the label's own position as the gaze point, with a cone of 0.93. That is a
            // cosine, about 21.6 degrees off the camera's forward direction.
            Label(pos, text, col, maxDist, pos, 0.93f);
        }

        public void Notify(string text)
        {
            notes.Add(new Note { Text = text, Age = 0f });
            // Keeps the three newest notes by discarding the oldest.
            if (notes.Count > 3) notes.RemoveAt(0);
        }

        public void Think(string text)
        {
            thoughts.Add(new Note { Text = text, Age = 0f });
            // Above four, index 1 is removed rather than 0, so the thought currently on screen
            // survives. For example, A,B,C,D plus E becomes A,C,D,E.
            if (thoughts.Count > 4) thoughts.RemoveAt(1);
        }

        public void ResetRun()
        {
            // labelsFrame is reset too, so the next Label call starts a fresh frame.
            labels.Clear(); labelsFrame = -1;
            notes.Clear(); thoughts.Clear();
        }

        private void Update()
        {
            // The loop walks backward so that RemoveAt does not shift entries that have not been
            // visited yet.
            for (int i = notes.Count - 1; i >= 0; i--)
            {
                notes[i].Age += Time.unscaledDeltaTime;
                // A note lives 4.5 unscaled seconds, matching the fade-out window in OnGUI.
                if (notes[i].Age > 4.5f) notes.RemoveAt(i);
            }
            GameManager gm = GameManager.Instance;
            // Thoughts age only during unpaused play, so a pause or menu freezes the visible
            // thought in place.
            if (thoughts.Count > 0 && gm != null && gm.State == GameState.Playing && !gm.Paused)
            {
                thoughts[0].Age += Time.unscaledDeltaTime;
                if (thoughts[0].Age > ThoughtTime) thoughts.RemoveAt(0);
            }
            // Hints stay visible when there is no GameManager. At 0.8 per second, a full fade
            // takes 1.25 seconds.
            float target = gm == null || gm.ControlHintsVisible ? 1f : 0f;
            controlHintsAlpha = Mathf.MoveTowards(controlHintsAlpha, target, Time.unscaledDeltaTime * 0.8f);
        }

        /// <summary>
        /// Shared by every Text call; DrawVictory switches it off and back on around its dark text.
        /// </summary>
        private static bool textShadow = true;

        private class Note { public string Text; public float Age; }

        private struct WorldLabel
        {
            public Vector3 Pos, Gaze;
            public string Text;
            public Color Col;
            public float MaxDist, Cone;
        }

        private void EnsureStyles()
        {
            // Base size scales with screen height and the hint setting. For example, 1080 px at
            // scale 1 gives round(28.08) = 28, so tiny is 22, mid 45, big 95 and the thought style
            // 31.
            int fs = Mathf.Max(12, Mathf.RoundToInt(Screen.height * 0.026f * GameSettings.HintScale));
            // Styles are rebuilt only on the first call or when the size changes. They read
            // GUI.skin, so this must run inside OnGUI.
            if (small != null && lastFs == fs) return;
            lastFs = fs;
            small = new GUIStyle(GUI.skin.label) { fontSize = fs, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            small.normal.textColor = Color.white;
            tiny = new GUIStyle(small) { fontSize = Mathf.Max(10, Mathf.RoundToInt(fs * 0.8f)), wordWrap = false };
            mid = new GUIStyle(small) { fontSize = Mathf.RoundToInt(fs * 1.6f) };
            big = new GUIStyle(small) { fontSize = Mathf.RoundToInt(fs * 3.4f), fontStyle = FontStyle.Bold };
            left = new GUIStyle(small) { alignment = TextAnchor.UpperLeft };
            thoughtStyle = new GUIStyle(small) { fontSize = Mathf.RoundToInt(fs * 1.12f), fontStyle = FontStyle.Italic,
                alignment = TextAnchor.MiddleCenter };
        }

        private static void SetTextColor(GUIStyle st, Color c)
        {
            // Every state is set so the label draws in the same colour whatever state the style
            // renders with.
            st.normal.textColor = c; st.hover.textColor = c; st.active.textColor = c; st.focused.textColor = c;
        }

        /// <summary>
        /// Тень под каждой надписью.
        /// </summary>
        private static void Text(Rect r, string s, GUIStyle st, Color c)
        {
            // The shadow is the same text offset 2 px right and down, in black at 85% of the main
            // alpha. It is drawn first so the real text lands on top.
            if (textShadow)
            {
                SetTextColor(st, new Color(0f, 0f, 0f, c.a * 0.85f));
                GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), s, st);
            }
            // This changes the shared style, so the colour stays on it until the next Text call.
            SetTextColor(st, c);
            GUI.Label(r, s, st);
        }

        private static string Clock(float t)
        {
            // Whole minutes and seconds, with seconds padded to two digits. For example, 125.7
            // gives "2:05".
            int m = (int)(t / 60f), s = (int)(t % 60f);
            return m + ":" + (s < 10 ? "0" : "") + s;
        }

        private void DrawWorldLabels(PlayerController pl, float w, float h)
        {
            // Camera pixel size is clamped to at least 1 because the division below depends on it.
            Camera cam = pl.Cam;
            float iw = Mathf.Max(1f, cam.pixelWidth), ih = Mathf.Max(1f, cam.pixelHeight);
            Vector3 camPos = cam.transform.position;
            Vector3 fwd = cam.transform.forward;
            for (int i = 0; i < labels.Count; i++)
            {
                WorldLabel label = labels[i];
                Vector3 gz = label.Gaze - camPos; float gd = gz.magnitude;
                // Distance is measured to the gaze point, not to the drawn position. Under 0.01
                // the label is skipped so the normalisation below never divides by nearly zero.
                if (gd > label.MaxDist || gd < 0.01f) continue;
                // Cosine between the view direction and the gaze point; it must reach Cone for the
                // label to show.
                float align = Vector3.Dot(fwd, gz / gd);
                if (align < label.Cone) continue;
                Vector3 sp = cam.WorldToScreenPoint(label.Pos);
                // Points behind the camera, or closer than 0.5 in depth, are not projected.
                if (sp.z <= 0.5f) continue;
                // Scales camera pixels to screen size and flips y, because GUI coordinates grow
                // downward.
                float sx = sp.x / iw * w, sy = h - sp.y / ih * h;
                // Labels well off screen are skipped, with wider margins sideways for long text.
                if (sx < -200f || sx > w + 200f || sy < -50f || sy > h + 50f) continue;
                // Fades in over the first 0.03 of cosine past the cone and out over the last 0.8
                // units before MaxDist. For example, align 0.945 with cone 0.93 gives 0.5, and 0.4
                // units short of MaxDist gives 0.5, so alpha is 0.25 times the label's own alpha.
                float fade = Mathf.Clamp01((align - label.Cone) / 0.03f) * Mathf.Clamp01((label.MaxDist - gd) / 0.8f) * label.Col.a;
                // Box width grows with text length. For example, 30 characters at size 22 gives
                // 462 px, and 360 px is the minimum.
                float ww = Mathf.Max(360f, label.Text.Length * tiny.fontSize * 0.7f);
                float wh = Mathf.Max(28f, tiny.lineHeight * 1.25f);
                Color col = new Color(label.Col.r, label.Col.g, label.Col.b, fade);
                Text(new Rect(sx - ww * 0.5f, sy - wh * 0.5f, ww, wh), label.Text, tiny, col);
            }
        }

        private void OnGUI()
        {
            // OnGUI also runs for layout and input events; drawing only on Repaint keeps the
            // overlay to one pass per frame.
            if (Event.current.type != EventType.Repaint) return;
            GameManager gm = GameManager.Instance;
            // Without a player or hero nothing is drawn, and queued labels are discarded.
            if (gm == null || gm.Player == null || gm.Hero == null) { labels.Clear(); return; }
            GUI.depth = 0;
            EnsureStyles();
            float w = Screen.width, h = Screen.height;
            Rect full = new Rect(0, 0, w, h);
            HeroLight hero = gm.Hero;
            PlayerController pl = gm.Player;
            float life = hero.Life01;
            Color warm = new Color(1f, 0.92f, 0.75f, 1f);

            // Виньетка: чем меньше света, тем она плотнее.
            float vignette = 0.1f + (1f - life) * 0.85f;
            // Starts at 0.1 at full light and rises toward 0.95 as light drains, so life 0.5 gives
            // 0.525. It is forced to 1 during the last breath.
            if (hero.InLastBreath) vignette = 1f;
            // During the tide the vignette pulses between about 0.38 and 0.62. It never goes lower
            // than the light-based value.
            if (gm.Dir != null && gm.Dir.TideActive) vignette = Mathf.Max(vignette, 0.5f + 0.12f * Mathf.Sin(Time.unscaledTime * 2f));
            GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(vignette));
            GUI.DrawTexture(full, Gfx.TexVignette, ScaleMode.StretchToFill, true);
            // Plain darkening that grows to 20% as light runs out.
            GUI.color = new Color(0f, 0f, 0f, (1f - life) * 0.2f);
            GUI.DrawTexture(full, Texture2D.whiteTexture);
            // Red damage and warm pulse flashes are always drawn; at zero they are simply
            // transparent.
            GUI.color = new Color(0.7f, 0.05f, 0.03f, hero.DamageFlash * 0.5f);
            GUI.DrawTexture(full, Texture2D.whiteTexture);
            GUI.color = new Color(1f, 0.95f, 0.8f, hero.FlashPulse * 0.18f);
            GUI.DrawTexture(full, Texture2D.whiteTexture);
            if (pl.Combat != null && pl.Combat.ScreenFlash > 0.01f)
            {
                GUI.color = new Color(1f, 0.97f, 0.84f, pl.Combat.ScreenFlash);
                GUI.DrawTexture(full, Texture2D.whiteTexture);
            }
            GUI.color = Color.white;

            // Menus, intro, ending and pause show only the tints above.
            if (gm.State == GameState.Title || gm.State == GameState.Intro || gm.State == GameState.Ending ||
                (gm.State == GameState.Playing && gm.Paused)) { labels.Clear(); return; }

            if (gm.State == GameState.Playing)
            {
                // World labels are drawn only when hints are on, but the buffer is still cleared
                // further down.
                if (GameSettings.Hints) DrawWorldLabels(pl, w, h);

                // Прицел.
                GUI.color = new Color(1f, 0.95f, 0.8f, 0.55f);
                // 4 px dot at screen centre; the wake bar below it grows to 80 px as WakeProgress
                // reaches 1.
                GUI.DrawTexture(new Rect(w * 0.5f - 2f, h * 0.5f - 2f, 4f, 4f), Texture2D.whiteTexture);
                // Полоска пробуждения.
                if (pl.WakeProgress > 0.01f)
                    GUI.DrawTexture(new Rect(w * 0.5f - 40f, h * 0.5f + 22f, 80f * Mathf.Clamp01(pl.WakeProgress), 4f), Texture2D.whiteTexture);
                GUI.color = Color.white;

                // Подсказки у самого прицела.
                float py = h * 0.6f;
                // The F prompt moves down one slot only when an E prompt is shown.
                if (!string.IsNullOrEmpty(pl.PromptE))
                { Text(new Rect(w * 0.1f, py, w * 0.8f, h * 0.05f), pl.PromptE, small,
                    new Color(warm.r, warm.g, warm.b, 0.95f)); py += h * 0.045f; }
                if (!string.IsNullOrEmpty(pl.PromptF))
                    Text(new Rect(w * 0.1f, py, w * 0.8f, h * 0.05f), pl.PromptF, small,
                        new Color(warm.r, warm.g, warm.b, 0.95f));

                if (thoughts.Count > 0 && !gm.Paused)
                {
                    Note th = thoughts[0];
                    // Fades in over 0.8 s and out over the last 0.9 s. Age 0.4 gives 0.5, and so
                    // does age 5.35.
                    float t = Mathf.Clamp01(Mathf.Min(th.Age / 0.8f, (ThoughtTime - th.Age) / 0.9f));
                    GUI.color = new Color(0, 0, 0, 0.3f * t);
                    GUI.DrawTexture(new Rect(w * 0.14f, h * 0.745f, w * 0.72f, h * 0.085f * GameSettings.HintScale), Texture2D.whiteTexture);
                    GUI.color = Color.white;
                    Text(new Rect(w * 0.17f, h * 0.75f, w * 0.66f, h * 0.075f * GameSettings.HintScale), th.Text,
                        thoughtStyle, new Color(0.84f, 0.91f, 1f, t));
                }
                // Цель сверху.
                Text(new Rect(w * 0.12f, h * 0.012f, w * 0.76f, h * 0.075f), gm.ObjectiveText(), small,
                    new Color(warm.r, warm.g, warm.b, 0.85f));
                int survTotal = Survivor.All.Count;
                string status = "Со мной: " + gm.AwakeSurvivors() + "    Разбужено: " + gm.SurvivorsWoken +
                                " из " + survTotal;
                if (GuideWisp.CooldownLeft > 0.5f)
                    status += "\nПроводник: " + Mathf.CeilToInt(GuideWisp.CooldownLeft) + " с";
                // In endless mode a city and returns line is put in front of the survivor status.
                if (gm.Endless) status = "Город " + gm.City + "    Возвращений к очагу: " + gm.ReturnsLeft + "\n" + status;
                Text(new Rect(w * 0.02f, h * 0.012f, w * 0.3f, h * 0.1f), status, left,
                    new Color(warm.r, warm.g, warm.b, 0.5f));

                if (gm.Dir != null && gm.Dir.TideActive)
                    Text(new Rect(0, h * 0.1f, w, h * 0.08f), "ПРИЛИВ ТЬМЫ", mid,
                        new Color(0.75f, 0.6f, 1f, 0.9f));

                // The hint line keeps being drawn until its eased opacity is nearly zero.
                if (controlHintsAlpha > 0.01f)
                    Text(new Rect(w * 0.05f, h * 0.955f, w * 0.9f, h * 0.04f),
                        "ЛКМ выстрел/луч   ПКМ вспышка   E вдох   F выдох   G Проводник   Q прикрыть   Tab посмотреть на себя   - / = яркость",
                        tiny, new Color(warm.r, warm.g, warm.b, 0.4f * controlHintsAlpha));

                if (gm.DebugOverlay)
                {
                    // FPS comes from the last unscaled frame time, guarded against zero.
                    string dbg = "FPS " + Mathf.RoundToInt(1f / Mathf.Max(0.0001f, Time.unscaledDeltaTime)) +
                        "\nСвет " + hero.Life.ToString("0.0") + "  аура " + hero.LightRadius.ToString("0.0") +
                        "\nпрогресс " + (gm.Dir != null ? gm.Dir.HeroProgress.ToString("0.00") : "-") +
                        "  врагов " + Enemy.All.Count +
                        "\nламп живых " + gm.LampsLeft() + "  выживших рядом " + gm.AwakeSurvivors() +
                        "\nСвет за забег: +" + gm.Economy.TotalIncome.ToString("0.0") + " / −" + gm.Economy.TotalExpense.ToString("0.0") +
                        "\nЗа минуту, расход:\n" + gm.Economy.Breakdown(false, true) +
                        "\nF3 свет  F4 очаг  F5 вокзал  F6 Тень  F7 баланс";
                    Text(new Rect(w * 0.62f, h * 0.1f, w * 0.36f, h * 0.65f), dbg, left,
                        new Color(0.6f, 1f, 0.7f, 0.85f));
                }

                if (hero.InLastBreath)
                {
                    Text(new Rect(0, h * 0.3f, w, h * 0.12f), "ПОСЛЕДНИЙ ВЗДОХ", big,
                        new Color(1f, 0.55f, 0.3f, 1f));
                    Text(new Rect(w * 0.15f, h * 0.43f, w * 0.7f, h * 0.1f),
                        "Спасённые рядом могут раздуть тебя обратно... " + Mathf.CeilToInt(Mathf.Max(0f, hero.LastBreathLeft)),
                        small, warm);
                }
            }

            // Whatever was queued this frame is dropped, drawn or not, so labels never carry over.
            labels.Clear();

            // Ленточки событий — поверх всего.
            float ny = h * 0.17f;
            for (int i = 0; i < notes.Count; i++)
            {
                Note n = notes[i];
                // Fades in within a third of a second and out over the last half second. For
                // example, age 4.2 gives 0.6.
                float t = Mathf.Clamp01(Mathf.Min(n.Age * 3f, (4.5f - n.Age) * 2f));
                Text(new Rect(0, ny, w, h * 0.05f), n.Text, small, new Color(warm.r, warm.g, warm.b, t));
                ny += h * 0.045f;
            }

            if (gm.State == GameState.Dead)
            {
                GUI.color = new Color(0, 0, 0, 0.65f);
                GUI.DrawTexture(full, Texture2D.whiteTexture);
                GUI.color = Color.white;
                Text(new Rect(0, h * 0.34f, w, h * 0.14f), gm.RunOver ? "СВЕТ ПОГАС НАВСЕГДА" : "СВЕТ ПОГАС", big,
                    new Color(1f, 0.5f, 0.3f, 1f));
                // Only a finished endless run shows cities cleared and the rank line; other deaths
                // show a retry message.
                if (gm.Endless && gm.RunOver)
                {
                    int cleared = gm.CitiesCleared;
                    Text(new Rect(0, h * 0.5f, w, h * 0.06f), "Бесконечный город: пройдено городов — " + cleared +
                        ", время " + RunRecords.Clock(gm.PlayTime), mid, warm);
                    Text(new Rect(0, h * 0.57f, w, h * 0.05f), RankLine(gm), small, warm);
                }
                else if (gm.Endless)
                    Text(new Rect(0, h * 0.52f, w, h * 0.06f), "Тьма взяла своё. Очаг ещё горит. Возвращений осталось: " + gm.ReturnsLeft, mid, warm);
                else
                    Text(new Rect(0, h * 0.52f, w, h * 0.06f), "Тьма взяла своё. Очаг ещё горит: вернись к нему.", mid, warm);
            }
            else if (gm.State == GameState.Victory)
            {
                DrawVictory(gm, w, h, full, warm);
            }
        }

        private void DrawVictory(GameManager gm, float w, float h, Rect full, Color warm)
        {
            // The victory screen fades the whole screen toward warm white as WinFade rises.
            GUI.color = new Color(1f, 0.97f, 0.88f, Mathf.Clamp01(gm.WinFade));
            GUI.DrawTexture(full, Texture2D.whiteTexture);
            GUI.color = Color.white;
            // Text appears only after WinFade passes 0.55, reaching full opacity at 0.9. For
            // example, WinFade 0.725 gives alpha 0.5.
            if (gm.WinFade < 0.55f) return;

            // Shadows are off because the dark text sits on a near-white background.
            textShadow = false;
            float a = Mathf.Clamp01((gm.WinFade - 0.55f) / 0.35f);
            Color wDark = new Color(0.16f, 0.1f, 0.05f, a);
            int boarded = Bus.Instance != null ? Bus.Instance.BoardedCount : 0;
            int totalSurv = Survivor.All.Count;
            string verdict;
            if (gm.Endless)
            {
                // boarded*2 < total means fewer than half boarded. For example, 3 of 7 gives 6 <
                // 7, while 4 of 7 reaches the "almost all" line.
                if (boarded == 0) verdict = "Ты уехал один. Свет остался только в тебе.";
                else if (boarded * 2 < totalSurv) verdict = "Автобус уехал. Не все огоньки дошли.";
                else if (boarded < totalSurv) verdict = "Почти все добрались. За городом уже рассвет.";
                else verdict = "Все огоньки спасены. За городом уже рассвет.";
            }
            else
            {
                if (boarded == 0) verdict = "Во сне ты выбрался один. Наяву — только мокрые штаны.";
                else if (boarded * 2 < totalSurv) verdict = "Во сне ты спас не всех. Наяву — только мокрые штаны.";
                else if (boarded < totalSurv) verdict = "Во сне ты спас почти всех. Наяву — только мокрые штаны.";
                else verdict = "Во сне ты спас всех. Наяву — только мокрые штаны.";
            }
            int lampsLeft = gm.LampsLeft();
            // 14 or more live lamps counts as a city that can still light up.
            string cityNow = lampsLeft >= 14 ? "В городе ещё горят огни: он может загореться снова." : "Город погас. Огней почти не осталось.";
            string head = gm.Endless ? "ГОРОД " + gm.City + " ПРОЙДЕН" : "ВСЁ БЫЛО СНОМ";
            string time = gm.Endless
                ? "Время забега: " + Clock(gm.PlayTime) + "    Возвращений к очагу: " + gm.Deaths +
                  " (осталось " + gm.ReturnsLeft + ")\nСледующий город темнее: больше Теней, быстрее тает свет, больше погасших ламп."
                : "Время: " + Clock(gm.PlayTime) + "    Возвращений к очагу: " + gm.Deaths + "\n" + RankLine(gm);
            string stats = gm.Endless
                ? "Спасено: " + boarded + " из " + totalSurv + "\nОгней осталось городу: " + lampsLeft + "\n" + cityNow + "\n" + time
                : "Спасено во сне: " + boarded + " из " + totalSurv + "\n" + time;
            Text(new Rect(0, h * 0.18f, w, h * 0.14f), head, big, wDark);
            Text(new Rect(w * 0.1f, h * 0.36f, w * 0.8f, h * 0.08f), verdict, mid, wDark);
            Text(new Rect(w * 0.1f, h * 0.46f, w * 0.8f, h * 0.2f), stats, small, wDark);
            textShadow = true;
        }

        /// <summary>
        /// Checks run in order: the debug-key and difficulty-change notices win over any rank. An
        /// empty string means there is no record to report.
        /// </summary>
        private string RankLine(GameManager gm)
        {
            if (gm.Cheated) return "Рекорд не засчитан: использовались отладочные клавиши.";
            if (!gm.RunCounts) return "Рекорд не засчитан: сложность меняли во время забега.";
            if (gm.LastRecord == null) return "";
            if (gm.LastRank == 1) return "НОВЫЙ РЕКОРД! Первое место в таблице.";
            if (gm.LastRank > 1) return "Таблица рекордов: место " + gm.LastRank + " из " + RunRecords.Keep + ".";
            // A rank below 1 reaches this point; in endless mode a run with no cleared city gets
            // its own line.
            if (gm.Endless && gm.CitiesCleared < 1) return "Ни одного города не пройдено: в таблицу не попало.";
            return "В десятку лучших не вошло.";
        }
    }
}
