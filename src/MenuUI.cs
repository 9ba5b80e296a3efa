/*
 * Draws and drives the full-screen menus for the title screen, pause, death and victory, using
 * Unity's immediate-mode GUI. Update reads GameManager's state each frame to pick a mode, and it
 * handles keyboard navigation. OnGUI draws the current page and takes mouse clicks. Both paths
 * share one selection index, `sel`, so the keyboard and the mouse always point at the same item.
 * Each confirmed item calls into GameManager or opens a subpage: help, settings, records or the
 * run report. Settings pages read and write GameSettings by numeric id through small switch
 * tables.
 */
using UnityEngine;

namespace SelvoVio
{
    // Меню, пауза и концовки: стрелки и WASD выбирают, Enter подтверждает.
    public class MenuUI : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this object, so a
        /// second copy being destroyed does not blank the live one.
        /// </summary>
        public static MenuUI Instance;

        /// <summary>
        /// The palette used throughout: Gold for highlights and titles, Warm for selected or body
        /// text, Dim for unselected or secondary text.
        /// </summary>
        private static readonly Color Gold = new Color(1f, 0.8f, 0.45f, 1f);
        private static readonly Color Warm = new Color(1f, 0.92f, 0.75f, 1f);
        private static readonly Color Dim = new Color(0.66f, 0.62f, 0.58f, 1f);

        /// <summary>
        /// Activate branches on the position of an item, not its text, so reordering these arrays
        /// means updating the matching switch cases too.
        /// </summary>
        private static readonly string[] TitleItems = { "ИГРАТЬ", "БЕСКОНЕЧНЫЙ ГОРОД", "РЕКОРДЫ", "КАК ИГРАТЬ", "НАСТРОЙКИ", "ВЫХОД" };
        /// <summary>
        /// Index 6 opens the run report; 0–5 map to resume, restart, help, settings, main menu and
        /// quit in Activate.
        /// </summary>
        private static readonly string[] PauseItems = { "ПРОДОЛЖИТЬ", "НАЧАТЬ ЗАНОВО", "КАК ИГРАТЬ", "НАСТРОЙКИ", "В ГЛАВНОЕ МЕНЮ", "ВЫЙТИ ИЗ ИГРЫ", "СВЕТ ЗА ЗАБЕГ" };
        /// <summary>
        /// Used outside endless mode; in endless mode CurrentItems builds its own three-item list
        /// with the same order.
        /// </summary>
        private static readonly string[] DeadItems = { "К ОЧАГУ  (R)", "В ГЛАВНОЕ МЕНЮ", "СВЕТ ЗА ЗАБЕГ" };
        private static readonly string[] WinItems = { "СЫГРАТЬ СНОВА  (R)", "В ГЛАВНОЕ МЕНЮ", "СВЕТ ЗА ЗАБЕГ" };
        /// <summary>
        /// The position in this array is the setting id used by GetSetting, SetSetting,
        /// SettingRange, IsToggle and SettingValue; id 14 is difficulty and is handled separately
        /// from the float settings.
        /// </summary>
        private static readonly string[] SettingNames =
        {
            "Громкость", "Чувствительность мыши", "Яркость", "Эффект камкордера", "Подписи в мире",
            "Тряска камеры", "Музыка", "Эффекты", "Окружение", "Интерфейс",
            "Угол обзора", "Инверсия мыши Y", "Размер подсказок", "Пауза вне окна", "Сложность"
        };
        // Разделы настроек: номера пунктов из SettingNames.
        private static readonly int[][] SettingTabs =
        {
            new[] { 14, 1, 10, 11, 13 },
            new[] { 2, 3, 4, 12, 5 },
            new[] { 0, 6, 7, 8, 9 }
        };
        /// <summary>
        /// Must have as many entries as SettingTabs has rows; DrawSettings iterates TabNames while
        /// Update wraps by SettingTabs.Length.
        /// </summary>
        private static readonly string[] TabNames = { "ИГРА", "ВИД", "ЗВУК" };
        /// <summary>
        /// Row index into SettingTabs; the keyboard wraps it through every tab and mouse clicks set
        /// it directly.
        /// </summary>
        private int settingsTab;
        /// <summary>
        /// Difficulty column shown on the records page, kept in 0..2 by Adjust; it is reset to the
        /// current game difficulty each time records open from the title.
        /// </summary>
        private int recordsDiff = 1;
        /// <summary>
        /// 0 shows classic times, 1 shows endless city counts; the Tab key and a click on the
        /// header flip it with 1 - x.
        /// </summary>
        private int recordsMode;
        /// <summary>
        /// When true, the report shows only recent totals, the last 60 seconds according to the
        /// header text, instead of the whole run.
        /// </summary>
        private bool recentReport;

        /// <summary>
        /// Root is the mode's own item list; the others are subpages reached from it, and Back
        /// returns from any of them to Root.
        /// </summary>
        private enum Page { Root, Help, Settings, Report, Records }
        /// <summary>
        /// None means no menu is shown, which includes normal unpaused play.
        /// </summary>
        private enum Mode { None, Title, Pause, Dead, Victory }

        private Page page = Page.Root;
        private Mode mode = Mode.None;
        /// <summary>
        /// Selected item on the current page, shared by keyboard, mouse hover and clicks; on
        /// Settings the value equal to the row count means the back button.
        /// </summary>
        private int sel;
        /// <summary>
        /// Mouse position at the previous repaint, used only to tell whether the cursor actually
        /// moved before hover steals the selection.
        /// </summary>
        private Vector2 lastMouse;
        /// <summary>
        /// Unscaled seconds since the mode last changed; it drives the backdrop fade-in and the
        /// Enter lock-out.
        /// </summary>
        private float modeTime;

        /// <summary>
        /// Built lazily in EnsureStyles on the first OnGUI call; FitBox and FitWidth overwrite
        /// their font sizes during drawing.
        /// </summary>
        private GUIStyle sTitle, sSub, sBtn, sHead, sBody, sSmall, sRight, sRow;
        private AudioSource sfx;

        public bool Visible => mode != Mode.None;

        private void Awake()
        {
            Instance = this;
            // One interface-bus audio source is created here and reused for every click sound.
            sfx = ProcAudio.Source(gameObject, "orb", false, 1f, false, AudioBus.Interface);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Returns to the root list with the first item selected, without playing a sound.
        /// </summary>
        public void ShowRoot()
        {
            page = Page.Root;
            sel = 0;
        }

        /// <summary>
        /// Returns false and changes nothing when already on Root; otherwise it leaves the subpage,
        /// selects the first root item and returns true. Leaving Settings calls GameSettings.Save,
        /// so the changes made by Adjust and the sliders, which only call Apply, are saved at this
        /// point.
        /// </summary>
        public bool Back()
        {
            if (page == Page.Root) return false;
            if (page == Page.Settings) GameSettings.Save();
            page = Page.Root;
            sel = 0;
            Click(0.9f);
            return true;
        }

        /// <summary>
        /// Maps game state to menu mode; playing without pause gives None, which hides the menu. A
        /// missing GameManager also gives None.
        /// </summary>
        private static Mode ModeOf(GameManager gm)
        {
            if (gm == null) return Mode.None;
            switch (gm.State)
            {
                case GameState.Title: return Mode.Title;
                case GameState.Playing: return gm.Paused ? Mode.Pause : Mode.None;
                case GameState.Dead: return Mode.Dead;
                case GameState.Victory: return Mode.Victory;
                default: return Mode.None;
            }
        }

        /// <summary>
        /// Falls back to the title list for any other mode, so callers always get a non-null array.
        /// </summary>
        private static string[] ItemsOf(Mode m)
        {
            switch (m)
            {
                case Mode.Title: return TitleItems;
                case Mode.Pause: return PauseItems;
                case Mode.Dead: return DeadItems;
                case Mode.Victory: return WinItems;
                default: return TitleItems;
            }
        }

        /// <summary>
        /// In endless mode, death and victory get runtime labels. Victory advertises the next city
        /// number (City 3 shows "city 4"), and death reads "new run" or "to the hearth" depending
        /// on RunOver. Activate's index 0 branches on the same flags. A fresh array is built on
        /// each call.
        /// </summary>
        private string[] CurrentItems()
        {
            var gm = GameManager.Instance;
            if (gm != null && gm.Endless)
            {
                if (mode == Mode.Victory) return new[] { "ДАЛЬШЕ: ГОРОД " + (gm.City + 1) + "  (R)", "В ГЛАВНОЕ МЕНЮ", "СВЕТ ЗА ЗАБЕГ" };
                if (mode == Mode.Dead) return new[] { gm.RunOver ? "НОВЫЙ ЗАБЕГ  (R)" : "К ОЧАГУ  (R)", "В ГЛАВНОЕ МЕНЮ", "СВЕТ ЗА ЗАБЕГ" };
            }
            return ItemsOf(mode);
        }

        /// <summary>
        /// Subpages that only show information count as one item, the back button. Settings counts
        /// its rows plus that back button, for example 5 rows give 6.
        /// </summary>
        private int ItemCount()
        {
            if (page == Page.Settings) return SettingTabs[settingsTab].Length + 1;
            if (page == Page.Help || page == Page.Report || page == Page.Records) return 1;
            return CurrentItems().Length;
        }

        /// <summary>
        /// Both Update and OnGUI stop early while this is false, so during a victory fade the menu
        /// neither draws nor reacts to keys.
        /// </summary>
        private bool Ready(GameManager gm)
        {
            // Концовка показывается с задержкой; сначала пускай игрок рассмотреть разворот.
            if (mode == Mode.Victory && gm.WinFade < 0.9f) return false;
            return true;
        }

        private void Update()
        {
            var gm = GameManager.Instance;
            Mode m = ModeOf(gm);
            // On any mode change the menu resets to the root page with the first item selected, so
            // a subpage left open is never carried into another screen.
            if (m != mode)
            {
                mode = m;
                modeTime = 0f;
                page = Page.Root;
                sel = 0;
            }
            if (mode == Mode.None) return;
            // Unscaled time keeps this counting while the game is paused.
            modeTime += Time.unscaledDeltaTime;
            // modeTime has already advanced, so the Enter delay may have passed by the time the
            // victory menu appears.
            if (!Ready(gm)) return;

            // Вкладку переключаем и мышью, и клавишами.
            if (page == Page.Settings && GameInput.Down(GKey.Tab))
            {
                // Wraps forward through the tabs: with 3 tabs, tab 2 goes to 0. The selection
                // resets because tabs can have different row counts.
                settingsTab = (settingsTab + 1) % SettingTabs.Length;
                sel = 0;
                Click(0.8f);
            }
            if (page == Page.Report && GameInput.Down(GKey.Tab)) recentReport = !recentReport;
            if (page == Page.Records && GameInput.Down(GKey.Tab))
            {
                // Flips between 0 and 1 only.
                recordsMode = 1 - recordsMode;
                Click(0.8f);
            }

            // Up and down always move the selection; left and right only do something on the
            // Settings and Records pages (see Adjust).
            if (GameInput.Down(GKey.Down) || GameInput.Down(GKey.S)) Move(1);
            if (GameInput.Down(GKey.Up) || GameInput.Down(GKey.W)) Move(-1);
            if (GameInput.Down(GKey.Right) || GameInput.Down(GKey.D)) Adjust(1);
            if (GameInput.Down(GKey.Left) || GameInput.Down(GKey.A)) Adjust(-1);
            // Enter and Space are ignored for the first quarter second of a mode, so a press that
            // arrives just as the screen opens does not pick an item at once.
            if (modeTime > 0.25f && (GameInput.Down(GKey.Enter) || GameInput.Down(GKey.Space)))
                Activate(sel);
        }

        /// <summary>
        /// Wraps in both directions: with 6 items and sel 0, moving up gives (0 - 1 + 6) % 6 = 5.
        /// Pages with one item stay put and stay silent.
        /// </summary>
        private void Move(int dir)
        {
            int n = ItemCount();
            if (n <= 1) return;
            sel = (sel + dir + n) % n;
            Click(0.5f);
        }

        /// <summary>
        /// Left and right change values in place: the records difficulty, or the setting on the
        /// selected row. Toggles flip whatever the direction, difficulty cycles, and sliders step
        /// inside their range.
        /// </summary>
        private void Adjust(int dir)
        {
            if (page == Page.Records)
            {
                // Cycles 0..2 both ways: 0 with -1 gives (0 - 1 + 3) % 3 = 2.
                recordsDiff = (recordsDiff + dir + 3) % 3;
                Click(0.7f);
                return;
            }
            if (page != Page.Settings) return;
            if (sel >= SettingTabs[settingsTab].Length) return; // на «назад» стрелки ничего не делают
            int id = SettingTabs[settingsTab][sel];
            // Difficulty cycles rather than clamps, so it wraps from the last value to the first.
            if (id == 14) GameSettings.Difficulty = (Challenge)(((int)GameSettings.Difficulty + dir + 3) % 3);
            else if (IsToggle(id)) SetSetting(id, GetSetting(id) > 0.5f ? 0f : 1f);
            else
            {
                // Slider settings move one step and clamp. For example, sensitivity 3.95 plus 0.1
                // is clamped to 4.
                SettingRange(id, out float min, out float max, out float step);
                SetSetting(id, Mathf.Clamp(GetSetting(id) + dir * step, min, max));
            }
            // Applied right away so the change is seen live; saving waits until Back.
            GameSettings.Apply();
            Click(0.7f);
        }

        /// <summary>
        /// Pitch tells actions apart by ear: 0.5 move or hover, 0.7 adjust, 0.8 tab switch, 0.9
        /// back, 1.2 confirm.
        /// </summary>
        private void Click(float pitch)
        {
            if (sfx != null) ProcAudio.OneShot(sfx, "orb", 0.35f, pitch);
        }

        /// <summary>
        /// Runs the item at index i on the current page. It is called from the keyboard in Update
        /// and from button clicks in OnGUI. Nothing happens without a GameManager.
        /// </summary>
        private void Activate(int i)
        {
            var gm = GameManager.Instance;
            if (gm == null) return;

            // These pages show only a back button, so any confirm goes back.
            if (page == Page.Help || page == Page.Report || page == Page.Records)
            {
                Back();
                return;
            }

            if (page == Page.Settings)
            {
                // The index just past the rows is the back button. Enter on a toggle or difficulty
                // row advances it by one; Enter on a slider row does nothing.
                if (i == SettingTabs[settingsTab].Length) Back();
                else if (i >= 0 && i < SettingTabs[settingsTab].Length && (IsToggle(SettingTabs[settingsTab][i]) || SettingTabs[settingsTab][i] == 14))
                    Adjust(1);
                return;
            }

            // The confirm sound plays before the action, so it still plays when the action changes
            // state or quits.
            Click(1.2f);
            switch (mode)
            {
                case Mode.Title:
                    if (i == 0) gm.StartGame();
                    else if (i == 1) gm.StartEndless();
                    else if (i == 2)
                    {
                        page = Page.Records;
                        sel = 0;
                        // Records open on the classic table and at the difficulty currently set.
                        recordsMode = 0;
                        recordsDiff = (int)GameSettings.Difficulty;
                    }
                    else if (i == 3)
                    {
                        page = Page.Help;
                        sel = 0;
                    }
                    else if (i == 4)
                    {
                        page = Page.Settings;
                        sel = 0;
                    }
                    else gm.QuitGame();
                    break;
                case Mode.Pause:
                    // Index 0 unpauses; on the next Update ModeOf then returns None and the menu
                    // hides.
                    if (i == 0) gm.SetPaused(false);
                    else if (i == 1) gm.Restart();
                    else if (i == 2)
                    {
                        page = Page.Help;
                        sel = 0;
                    }
                    else if (i == 3)
                    {
                        page = Page.Settings;
                        sel = 0;
                    }
                    else if (i == 4) gm.QuitToMenu();
                    else if (i == 5) gm.QuitGame();
                    else { page = Page.Report; sel = 0; }
                    break;
                case Mode.Dead:
                    // The first item either starts over or respawns, matching the label
                    // CurrentItems chose from RunOver.
                    if (i == 0) { if (gm.RunOver) gm.Restart(); else gm.Respawn(); }
                    else if (i == 1) gm.QuitToMenu();
                    else { page = Page.Report; sel = 0; }
                    break;
                case Mode.Victory:
                    // In endless mode victory moves on to the next city; otherwise it restarts the
                    // same game.
                    if (i == 0) { if (gm.Endless) gm.NextCity(); else gm.Restart(); }
                    else if (i == 1) gm.QuitToMenu();
                    else { page = Page.Report; sel = 0; }
                    break;
            }
        }

        // ------------------------------ отрисовка -----------------------------

        private void EnsureStyles()
        {
            // GUI.skin is only usable inside OnGUI, hence the lazy build on the first call. Every
            // style derives from sTitle, so one null check covers all of them.
            if (sTitle != null) return;
            sTitle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 92,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };
            // Styles inherit alignment and other fields from their parent; only the overridden
            // fields differ.
            sSub = new GUIStyle(sTitle) { fontSize = 28, fontStyle = FontStyle.Normal };
            sBtn = new GUIStyle(sTitle) { fontSize = 26, fontStyle = FontStyle.Bold };
            sHead = new GUIStyle(sTitle) { fontSize = 54 };
            sBody = new GUIStyle(sTitle)
            {
                fontSize = 21,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.UpperLeft,
                wordWrap = true
            };
            sSmall = new GUIStyle(sBody) { fontSize = 16, alignment = TextAnchor.MiddleCenter, wordWrap = false };
            sRight = new GUIStyle(sSmall) { alignment = TextAnchor.MiddleRight };
            sRow = new GUIStyle(sBody) { fontSize = 23, alignment = TextAnchor.MiddleLeft, wordWrap = false };
        }

        /// <summary>
        /// Tints Unity's white texture to draw a solid rectangle, then resets GUI.color so later
        /// draws are not tinted.
        /// </summary>
        private static void Fill(Rect r, Color c)
        {
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws four strips of thickness th along the inner edges of r; the corners are drawn
        /// twice.
        /// </summary>
        private static void Frame(Rect r, Color c, float th)
        {
            Fill(new Rect(r.x, r.y, r.width, th), c);
            Fill(new Rect(r.x, r.yMax - th, r.width, th), c);
            Fill(new Rect(r.x, r.y, th, r.height), c);
            Fill(new Rect(r.xMax - th, r.y, th, r.height), c);
        }

        /// <summary>
        /// All four states get the color so labels do not change color when hovered or focused.
        /// </summary>
        private static void SetTextColor(GUIStyle st, Color c)
        {
            st.normal.textColor = c;
            st.hover.textColor = c;
            st.active.textColor = c;
            st.focused.textColor = c;
        }

        /// <summary>
        /// Draws a drop shadow 2 units right and down in black, at 80% of the text alpha, then the
        /// text itself. The style's text color is left at c afterwards.
        /// </summary>
        private static void Txt(Rect r, string s, GUIStyle st, Color c)
        {
            SetTextColor(st, new Color(0f, 0f, 0f, c.a * 0.8f));
            GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), s, st);
            SetTextColor(st, c);
            GUI.Label(r, s, st);
        }

        // Сужаем шрифт, пока текст с переносами не влезет в коробку: длинное описание нельзя обрезать.
        private static int FitBox(GUIStyle st, string text, float w, float h, int start, int min)
        {
            var gc = new GUIContent(text);
            int size = start;
            // Steps the size down by 1 until the wrapped height fits. For example, start 21 and
            // min 12 try 21, 20, and so on. If nothing fits, it stops at min even though the text
            // still overflows. The style is left at the returned size.
            while (size > min)
            {
                st.fontSize = size;
                if (st.CalcHeight(gc, w) <= h) break;
                size--;
            }
            st.fontSize = size;
            return size;
        }

        // То же для одной строки: подгоняем по ширине.
        private static int FitWidth(GUIStyle st, string text, float maxW, int start, int min)
        {
            // Same search as FitBox, but it measures single-line width instead of wrapped height.
            var gc = new GUIContent(text);
            int size = start;
            while (size > min)
            {
                st.fontSize = size;
                if (st.CalcSize(gc).x <= maxW) break;
                size--;
            }
            st.fontSize = size;
            return size;
        }

        /// <summary>
        /// Unity calls OnGUI several times per frame, once for layout, once for repaint and once
        /// per input event. Drawing is therefore gated on Repaint, while the invisible buttons are
        /// evaluated on every call so they can see clicks.
        /// </summary>
        private void OnGUI()
        {
            var gm = GameManager.Instance;
            if (gm == null || mode == Mode.None) return;
            if (!Ready(gm)) return;
            EnsureStyles();
            // A lower depth draws over other OnGUI scripts.
            GUI.depth = -10;

            float vh = 720f;
            // Everything is laid out on a virtual canvas 720 units high. At 1920×1080 the scale is
            // 1.5 and the virtual width is 1280, so wider screens get a wider canvas, not bigger
            // text.
            float scale = Screen.height / vh;
            Matrix4x4 old = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
            float vw = Screen.width / scale;

            Event e = Event.current;
            bool repaint = e.type == EventType.Repaint;
            // Hover is allowed to change the selection only when the cursor has moved since the
            // last repaint, so a resting mouse does not undo keyboard navigation.
            bool moved = repaint && (e.mousePosition - lastMouse).sqrMagnitude > 1f;

            // The backdrop is drawn first so pages paint over it.
            if (repaint) DrawBackdrop(vw, vh);
            switch (page)
            {
                case Page.Root: DrawRoot(vw, vh, repaint, moved); break;
                case Page.Help: DrawHelp(vw, vh, repaint, moved); break;
                case Page.Settings: DrawSettings(vw, vh, repaint, moved); break;
                case Page.Report: DrawReport(vw, repaint, moved); break;
                case Page.Records: DrawRecords(vw, repaint, moved); break;
            }
            // Updated after the page is drawn, so this repaint's buttons still compare against the
            // previous position.
            if (repaint) lastMouse = e.mousePosition;

            // The matrix is restored so other GUI code is not scaled.
            GUI.matrix = old;
        }

        private void DrawBackdrop(float vw, float vh)
        {
            var full = new Rect(0f, 0f, vw, vh);
            // Fades in over a third of a second: after 0.1 s, a = 0.3. Death and victory draw no
            // backdrop here.
            float a = Mathf.Clamp01(modeTime * 3f);
            if (mode == Mode.Title)
            {
                Fill(full, new Color(0f, 0f, 0f, 0.5f * a));
                GUI.color = new Color(1f, 1f, 1f, 0.85f * a);
                GUI.DrawTexture(full, Gfx.TexVignette);
                GUI.color = Color.white;
            }
            else if (mode == Mode.Pause)
            {
                Fill(full, new Color(0f, 0f, 0f, 0.62f * a));
            }
        }

        /// <summary>
        /// An invisible IMGUI button with custom drawing. It returns true when clicked this event
        /// and selects the clicked item. Mouse hover also moves the selection, with a soft click.
        /// </summary>
        private bool Button(Rect r, string text, int index, bool repaint, bool moved)
        {
            Event e = Event.current;
            bool over = r.Contains(e.mousePosition);
            if (moved && over && sel != index)
            {
                sel = index;
                Click(0.5f);
            }
            // GUIStyle.none keeps the hit area invisible; all visuals come from the Fill and Txt
            // calls below, which run only on repaint.
            bool pressed = GUI.Button(r, GUIContent.none, GUIStyle.none);
            if (repaint)
            {
                bool on = sel == index;
                if (on)
                {
                    Fill(r, new Color(0.34f, 0.20f, 0.05f, 0.82f));
                    Fill(new Rect(r.x, r.y, 5f, r.height), Gold);
                    Frame(r, new Color(Gold.r, Gold.g, Gold.b, 0.55f), 1f);
                }
                else Fill(r, new Color(0f, 0f, 0f, mode == Mode.Victory ? 0.74f : 0.38f));
                if (!on) Frame(r, new Color(1f, 1f, 1f, 0.07f), 1f);
                // Long labels shrink to fit the width, from 26 down to 15, with a 16-unit margin
                // on each side.
                FitWidth(sBtn, text, r.width - 32f, 26, 15);
                Txt(r, text, sBtn, on ? Warm : Dim);
            }
            if (pressed)
            {
                sel = index;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Lays out the root item list for the current mode. Title and pause stack items vertically
        /// and centered; death and victory place them in one horizontal row.
        /// </summary>
        private void DrawRoot(float vw, float vh, bool repaint, bool moved)
        {
            string[] items = CurrentItems();
            float cx = vw * 0.5f;
            // Шести пунктам в основном меню нужен свой набор геометрии: при 56 px и +12 px зазоре
            // блок ломается об нижний край.
            float bw = 400f;
            float bh = 56f;
            float gap = 12f;
            float top = 300f;
            // Applies whenever the title list has more than four items. With the defaults, six
            // items would reach 300 + 5 × 68 + 56 = 696, past the hint line at 670. The compact
            // set ends at 262 + 5 × 56 + 48 = 590.
            if (mode == Mode.Title && items.Length > 4)
            {
                bh = 48f;
                gap = 8f;
                top = 262f;
            }

            if (repaint)
            {
                if (mode == Mode.Title)
                {
                    // Бархатный ореол за надписью: фонарь прорезает тьму и чуть мерцает.
                    float t = Time.unscaledTime;
                    // The glow brightness wobbles between 0.9 and 1.0 with Perlin noise, and it
                    // drops to half whenever a slower noise channel goes above 0.87, which gives
                    // occasional dips.
                    float flick = 0.9f + 0.1f * Mathf.PerlinNoise(t * 7f, 1.7f);
                    if (Mathf.PerlinNoise(t * 1.6f, 9.1f) > 0.87f) flick *= 0.5f;
                    GUI.color = new Color(1f, 0.6f, 0.25f, 0.22f * flick);
                    GUI.DrawTexture(new Rect(cx - 480f, 50f, 960f, 220f), Gfx.TexHalo);
                    GUI.color = Color.white;
                    Txt(new Rect(0, 90, vw, 110), "ТЛЕЮЩАЯ ТЬМА", sTitle, new Color(Gold.r, Gold.g, Gold.b, flick));
                    Txt(new Rect(0, 200, vw, 40), "не дай погаснуть", sSub, new Color(Warm.r, Warm.g, Warm.b, 0.85f));
                    Txt(new Rect(0f, 670f, vw, 30f), "Выбор: стрелки или W/S, мышь    Подтвердить: Enter    Назад: Esc",
                        sSmall, new Color(Warm.r, Warm.g, Warm.b, 0.45f));
                    Txt(new Rect(vw - 248f, vh - 40f, 224f, 28f), "v0.10.0", sRight, new Color(Dim.r, Dim.g, Dim.b, 0.8f));
                }
                else if (mode == Mode.Pause)
                {
                    Txt(new Rect(0, 120, vw, 90), "ПАУЗА", sHead, Warm);
                    top = 250f;
                }
            }
            // Set outside the repaint block so every OnGUI pass places the pause buttons at the
            // same height, and clicks line up with what is drawn.
            if (mode == Mode.Pause) top = 220f;

            if (mode == Mode.Dead || mode == Mode.Victory)
            {
                // Действия концовки стоят в ряд; ширина кнопки считается от числа пунктов.
                float bwP = Mathf.Min(310f, (vw - 80f - 16f * (items.Length - 1)) / items.Length);
                float yd = mode == Mode.Dead ? 470f : 610f;
                for (int i = 0; i < items.Length; i++)
                {
                    // The row is centered: total width 3 × 310 + 2 × 16 = 962. With cx 640 the
                    // first button starts at 159, and each next one is 326 further right.
                    Rect r = new Rect(cx - (bwP * items.Length + 16f * (items.Length - 1)) * 0.5f + i * (bwP + 16f), yd, bwP, bh);
                    if (Button(r, items[i], i, repaint, moved)) Activate(i);
                }
                return;
            }

            // Item i sits at top + i × (bh + gap); the index also serves as the selection id.
            for (int i = 0; i < items.Length; i++)
            {
                Rect r = new Rect(cx - bw * 0.5f, top + i * (bh + gap), bw, bh);
                if (Button(r, items[i], i, repaint, moved)) Activate(i);
            }
        }

        /// <summary>
        /// Dims the whole 720-unit canvas behind the panel, then draws the panel box, its gold
        /// frame and a centered title.
        /// </summary>
        private void DrawPanel(float vw, Rect p, string title, bool repaint)
        {
            if (!repaint) return;
            Fill(new Rect(0, 0, vw, 720f), new Color(0f, 0f, 0f, 0.35f));
            Fill(p, new Color(0.03f, 0.03f, 0.05f, 0.9f));
            Frame(p, new Color(Gold.r, Gold.g, Gold.b, 0.45f), 2f);
            Txt(new Rect(p.x, p.y + 18f, p.width, 70f), title, sHead, Gold);
        }

        private void DrawHelp(float vw, float vh, bool repaint, bool moved)
        {
            // The panel is at most 1120 units wide, with 40-unit margins on narrow screens, and
            // 640 units tall starting at y 40.
            float w = Mathf.Min(vw - 80f, 1120f);
            Rect p = new Rect((vw - w) * 0.5f, 40f, w, 640f);
            DrawPanel(vw, p, "КАК ИГРАТЬ", repaint);
            if (repaint)
            {
                // Two equal columns: the left at +36 and the right at +64 + half, which leaves a
                // 28-unit gutter.
                float half = (w - 100f) * 0.5f;
                Rect left = new Rect(p.x + 36f, p.y + 100f, half, 440f);
                Rect right = new Rect(p.x + 64f + half, p.y + 100f, half, 440f);
                string aim = "ЦЕЛЬ\nГород накрыла Тьма. Твой свет — это и здоровье, и фонарь, и оружие.\n\n"
                    + "Проведи выживших до заброшенного автовокзала: над ним стоит столб света. "
                    + "Широкие улицы — главный путь, узкие переулки — петли и тупики, там люди, лампы и пицца (E — съесть: это свет). "
                    + "Потерялся — нажми G, огонёк покажет дорогу.\n\n"
                    + "Свет можно взять у лампы (она потускнеет) или отдать: разбудить человека, раздуть лампу, завести автобус. "
                    + "Спасённые согревают тебя в ответ. Заведёшь автобус — продержись минуту, пока люди садятся: Тьма пойдёт на свет, а у двери свет не тлеет, как у очага.\n\n"
                    + "Стену Тьмы, перегородившую улицу, выжги лучом (ЛКМ, держать).\n\n"
                    + "На площадях стоят хранилища света: каморки за печатью Тьмы. Прямой свет печать не берёт — направь луч в зеркало (E — повернуть), чтобы он отразился в печать. Линза усиливает луч втрое.\n\n"
                    + "Бесконечный город: за автобусом ждёт следующий город, темнее и опаснее; возвращений к очагу мало. Результаты — в «Рекордах».\n"
                    + "Чтобы увидеть свой свет, посмотри на себя: вниз или Tab — на груди горит полоска из перьев.";
                string keys = "УПРАВЛЕНИЕ\n"
                    + "WASD — идти, Shift — бежать, мышь — смотреть\n"
                    + "ЛКМ — выстрел, держать — слитый луч\n"
                    + "ПКМ — вспышка света вокруг\n"
                    + "E (держать) — вдох: взять свет; у зеркала — повернуть\n"
                    + "F (держать) — выдох: отдать свет\n"
                    + "Q (держать) — прикрыть огонь\n"
                    + "G — Проводник к автобусу\n"
                    + "Колесо мыши — радиус ауры\n"
                    + "Tab — посмотреть на себя\n"
                    + "Esc — пауза    - и = — яркость\n"
                    + "Пробел — пропустить предысторию и концовку";
                // Оба столбца одного кегля: так справка читается как одна страница.
                int size = Mathf.Min(FitBox(sBody, aim, left.width, left.height, 21, 12),
                    FitBox(sBody, keys, right.width, right.height, 21, 12));
                // The shared size is set again after both FitBox calls, since the second call
                // leaves the size it found for its own column.
                sBody.fontSize = size;
                Txt(left, aim, sBody, Warm);
                Txt(right, keys, sBody, Warm);
            }
            // The single back button uses index 0, matching ItemCount's count of 1 for this page.
            Rect back = new Rect(vw * 0.5f - 160f, p.yMax - 90f, 320f, 56f);
            if (Button(back, "НАЗАД", 0, repaint, moved)) Activate(0);
        }

        // Полоска с кареткой: IMGUI-слайдер с GUISkin ломает эргономичность, рисуем сами.
        private float DoSlider(Rect r, float v, float min, float max, bool on)
        {
            Event e = Event.current;
            // A control id is requested on every event, so hotControl can keep the drag captured
            // across events.
            int id = GUIUtility.GetControlID(FocusType.Passive);
            // Maps the value into 0..1 for drawing; for example, brightness 1.1 in 0.6..1.6 gives
            // t = 0.5.
            float t = Mathf.InverseLerp(min, max, v);
            if (e.type == EventType.Repaint)
            {
                float cy = r.y + r.height * 0.5f;
                Fill(new Rect(r.x, cy - 3f, r.width, 6f), new Color(1f, 1f, 1f, 0.14f));
                Fill(new Rect(r.x, cy - 3f, r.width * t, 6f), on ? Gold : new Color(0.8f, 0.62f, 0.35f, 0.9f));
                // The caret is a 14×26 block centered on the fill edge.
                Fill(new Rect(r.x + r.width * t - 7f, cy - 13f, 14f, 26f), on ? Warm : Gold);
            }
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (r.Contains(e.mousePosition))
                    {
                        // A press inside the bar captures the mouse and jumps the value to the
                        // pressed x. Drags then track x, clamped to the bar ends, even when the
                        // cursor leaves the bar.
                        GUIUtility.hotControl = id;
                        v = Mathf.Lerp(min, max, Mathf.Clamp01((e.mousePosition.x - r.x) / r.width));
                        GUI.changed = true;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        v = Mathf.Lerp(min, max, Mathf.Clamp01((e.mousePosition.x - r.x) / r.width));
                        GUI.changed = true;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        // Releasing frees the capture; the value is not changed on release.
                        GUIUtility.hotControl = 0;
                        e.Use();
                    }
                    break;
            }
            return v;
        }

        /// <summary>
        /// Ids 3, 4, 5, 11 and 13 are boolean settings, stored here as 1 and 0.
        /// </summary>
        private static bool IsToggle(int id)
        {
            return id == 3 || id == 4 || id == 5 || id == 11 || id == 13;
        }

        /// <summary>
        /// Returns each setting as a float. Booleans become 1 or 0, and any other id returns
        /// difficulty as its enum number.
        /// </summary>
        private static float GetSetting(int id)
        {
            switch (id)
            {
                case 0: return GameSettings.Volume;
                case 1: return GameSettings.Sensitivity;
                case 2: return GameSettings.Brightness;
                case 3: return GameSettings.Camcorder ? 1f : 0f;
                case 4: return GameSettings.Hints ? 1f : 0f;
                case 5: return GameSettings.Shake ? 1f : 0f;
                case 6: return GameSettings.MusicVolume;
                case 7: return GameSettings.EffectsVolume;
                case 8: return GameSettings.AmbienceVolume;
                case 9: return GameSettings.InterfaceVolume;
                case 10: return GameSettings.FieldOfView;
                case 11: return GameSettings.InvertY ? 1f : 0f;
                case 12: return GameSettings.HintScale;
                case 13: return GameSettings.PauseOnFocusLost ? 1f : 0f;
                default: return (int)GameSettings.Difficulty;
            }
        }

        /// <summary>
        /// Booleans are set from a threshold of 0.5. Difficulty is rounded and clamped to 0..2, so
        /// out-of-range input cannot create an invalid enum.
        /// </summary>
        private static void SetSetting(int id, float value)
        {
            switch (id)
            {
                case 0: GameSettings.Volume = value; break;
                case 1: GameSettings.Sensitivity = value; break;
                case 2: GameSettings.Brightness = value; break;
                case 3: GameSettings.Camcorder = value > 0.5f; break;
                case 4: GameSettings.Hints = value > 0.5f; break;
                case 5: GameSettings.Shake = value > 0.5f; break;
                case 6: GameSettings.MusicVolume = value; break;
                case 7: GameSettings.EffectsVolume = value; break;
                case 8: GameSettings.AmbienceVolume = value; break;
                case 9: GameSettings.InterfaceVolume = value; break;
                case 10: GameSettings.FieldOfView = value; break;
                case 11: GameSettings.InvertY = value > 0.5f; break;
                case 12: GameSettings.HintScale = value; break;
                case 13: GameSettings.PauseOnFocusLost = value > 0.5f; break;
                case 14: GameSettings.Difficulty = (Challenge)Mathf.Clamp(Mathf.RoundToInt(value), 0, 2); break;
            }
        }

        /// <summary>
        /// Unlisted ids keep 0..1 with step 0.05, which covers the volume settings. Toggles and
        /// difficulty never reach this.
        /// </summary>
        private static void SettingRange(int id, out float min, out float max, out float step)
        {
            min = 0f; max = 1f; step = 0.05f;
            if (id == 1) { min = 0.5f; max = 4f; step = 0.1f; }
            else if (id == 2) { min = 0.6f; max = 1.6f; }
            else if (id == 10) { min = 60f; max = 100f; step = 2f; }
            else if (id == 12) { min = 0.8f; max = 1.5f; }
        }

        /// <summary>
        /// Text shown at the right of each settings row.
        /// </summary>
        private static string SettingValue(int id)
        {
            if (IsToggle(id)) return GetSetting(id) > 0.5f ? "ВКЛ" : "ВЫКЛ";
            if (id == 14) return GameDifficulty.Name(GameSettings.Difficulty);
            if (id == 1) return GetSetting(id).ToString("0.0");
            if (id == 10) return Mathf.RoundToInt(GetSetting(id)) + "°";
            // Values on a 0..1-style scale show as percentages: 0.75 shows "75%", and brightness
            // 1.6 shows "160%".
            return Mathf.RoundToInt(GetSetting(id) * 100f) + "%";
        }

        /// <summary>
        /// Draws the tabs, the rows of the active tab and the back button. Toggle and difficulty
        /// rows are whole-row buttons; slider rows use DoSlider and snap to the step.
        /// </summary>
        private void DrawSettings(float vw, float vh, bool repaint, bool moved)
        {
            float w = Mathf.Min(840f, vw - 40f);
            Rect p = new Rect((vw - w) * 0.5f, 40f, w, 640f);
            DrawPanel(vw, p, "НАСТРОЙКИ", repaint);
            for (int t = 0; t < TabNames.Length; t++)
            {
                // The panel's inner width minus 60 is split into three tab cells, each with an
                // 8-unit gap on its right.
                Rect tr = new Rect(p.x + 30f + t * (w - 60f) / 3f, p.y + 98f, (w - 60f) / 3f - 8f, 42f);
                if (repaint)
                {
                    Fill(tr, settingsTab == t ? new Color(0.34f, 0.2f, 0.05f, 0.9f) : new Color(1f, 1f, 1f, 0.06f));
                    Txt(tr, TabNames[t], sSmall, settingsTab == t ? Gold : Dim);
                }
                // A click on a tab switches to it and selects its first row, the same as the Tab
                // key.
                if (GUI.Button(tr, GUIContent.none, GUIStyle.none))
                {
                    settingsTab = t;
                    sel = 0;
                    Click(0.8f);
                }
            }
            int[] ids = SettingTabs[settingsTab];
            for (int n = 0; n < ids.Length; n++)
            {
                int id = ids[n];
                Rect row = new Rect(p.x + 30f, p.y + 166f + n * 62f, w - 60f, 52f);
                // Hover selects a row only after real mouse movement, as with Button.
                if (moved && row.Contains(Event.current.mousePosition)) sel = n;
                bool on = sel == n;
                if (repaint)
                {
                    if (on) Fill(row, new Color(0.34f, 0.20f, 0.05f, 0.55f));
                    Txt(new Rect(row.x + 14f, row.y, row.width * 0.46f, row.height), SettingNames[id], sRow, on ? Warm : Dim);
                }
                // The slider occupies 52%–79% of the row width; the value text takes the last 20%.
                Rect hit = new Rect(row.x + row.width * 0.52f, row.y, row.width * 0.27f, row.height);
                if (IsToggle(id) || id == 14)
                {
                    // A click anywhere on a toggle row flips it, the same as pressing right.
                    if (GUI.Button(row, GUIContent.none, GUIStyle.none)) { sel = n; Adjust(1); }
                }
                else
                {
                    SettingRange(id, out float min, out float max, out float step);
                    float before = GetSetting(id);
                    float after = DoSlider(hit, before, min, max, on);
                    if (Mathf.Abs(before - after) > 0.0001f)
                    {
                        // The dragged value snaps to the step grid. For example, 0.737 with step
                        // 0.05 becomes round(14.74) × 0.05 = 0.75, clamped to the range.
                        SetSetting(id, Mathf.Clamp(Mathf.Round(after / step) * step, min, max));
                        sel = n;
                        GameSettings.Apply();
                    }
                }
                if (repaint)
                    Txt(new Rect(row.x + row.width * 0.8f, row.y, row.width * 0.2f, row.height), SettingValue(id), sRow, on ? Warm : Dim);
            }
            if (repaint)
                Txt(new Rect(p.x + 20f, p.yMax - 132f, w - 40f, 30f), "Tab — раздел   ↑↓ — выбор   ←→ — значение", sSmall, Dim);
            Rect back = new Rect(vw * 0.5f - 160f, p.yMax - 86f, 320f, 56f);
            // The back button's index is the row count, matching ItemCount and Activate's back
            // check.
            if (Button(back, "НАЗАД", ids.Length, repaint, moved)) Back();
        }

        /// <summary>
        /// Shows ten ranked rows from RecordsStore for the chosen mode and difficulty. Rows without
        /// a record show a dash, and the first real row is gold.
        /// </summary>
        private void DrawRecords(float vw, bool repaint, bool moved)
        {
            float w = Mathf.Min(1000f, vw - 40f);
            Rect p = new Rect((vw - w) * 0.5f, 30f, w, 660f);
            DrawPanel(vw, p, "РЕКОРДЫ", repaint);
            Rect tab = new Rect(p.x + 30f, p.y + 100f, w - 60f, 42f);
            // A click on the header flips classic and endless, like Tab.
            if (GUI.Button(tab, GUIContent.none, GUIStyle.none))
            {
                recordsMode = 1 - recordsMode;
                Click(0.8f);
            }
            if (repaint)
            {
                // The list is fetched on every repaint and may hold fewer than ten entries.
                var list = RecordsStore.Table.Top(recordsMode, recordsDiff);
                Txt(tab, (recordsMode == 0 ? "Классика: время до отъезда автобуса" : "Бесконечный город: пройдено городов")
                    + "  ·  " + GameDifficulty.Name((Challenge)recordsDiff) + "   (Tab — режим, ←→ — сложность)", sSmall, Gold);
                float rowH = 38f;
                float left = p.x + 40f;
                float width = w - 80f;
                for (int n = 0; n < 10; n++)
                {
                    float y = p.y + 158f + n * rowH;
                    if (n % 2 == 0) Fill(new Rect(left, y, width, rowH), new Color(1f, 1f, 1f, 0.035f));
                    // Ranks past the end of the list get a null record.
                    RunRecord r = n < list.Count ? list[n] : null;
                    Color c = r == null ? Dim : (n == 0 ? Gold : Warm);
                    Txt(new Rect(left + 8f, y, 56f, rowH), (n + 1) + ".", sRow, c);
                    if (r == null)
                    {
                        Txt(new Rect(left + 70f, y, 200f, rowH), "—", sRow, Dim);
                        continue;
                    }
                    if (recordsMode == 0)
                    {
                        Txt(new Rect(left + 70f, y, 210f, rowH), RunRecords.Clock(r.Seconds), sRow, c);
                        Txt(new Rect(left + 290f, y, 230f, rowH), "возвращений: " + r.Returns, sRow, c);
                        Txt(new Rect(left + 530f, y, 190f, rowH), "спасено: " + r.Saved, sRow, c);
                    }
                    else
                    {
                        Txt(new Rect(left + 70f, y, 210f, rowH), "городов: " + r.Cities, sRow, c);
                        Txt(new Rect(left + 290f, y, 230f, rowH), RunRecords.Clock(r.Seconds), sRow, c);
                        Txt(new Rect(left + 530f, y, 190f, rowH), "спасено: " + r.Saved, sRow, c);
                    }
                    Txt(new Rect(left + width - 170f, y, 160f, rowH), r.Date, sRow, Dim);
                }
            }
            Rect back = new Rect(vw * 0.5f - 160f, p.yMax - 86f, 320f, 56f);
            if (Button(back, "НАЗАД", 0, repaint, moved)) Back();
        }

        /// <summary>
        /// Shows received and spent light as two columns. Tab or a click switches between the
        /// recent window and the whole run. Play time, current light and return count appear below.
        /// </summary>
        private void DrawReport(float vw, bool repaint, bool moved)
        {
            var gm = GameManager.Instance;
            float w = Mathf.Min(1000f, vw - 40f);
            Rect p = new Rect((vw - w) * 0.5f, 30f, w, 660f);
            DrawPanel(vw, p, "СВЕТ ЗА ЗАБЕГ", repaint);
            Rect tab = new Rect(p.x + 30f, p.y + 100f, w - 60f, 42f);
            if (GUI.Button(tab, GUIContent.none, GUIStyle.none)) recentReport = !recentReport;
            if (repaint)
            {
                Txt(tab, recentReport ? "Последние 60 секунд · Tab — весь забег" : "Весь забег · Tab — последние 60 секунд", sSmall, Gold);
                float half = (w - 100f) * 0.5f;
                string recv = "ПОЛУЧЕНО\n\n" + gm.Economy.Breakdown(true, recentReport);
                string spent = "ПОТРАЧЕНО\n\n" + gm.Economy.Breakdown(false, recentReport);
                // Оба столбца одного кегля: берём меньший из размеров, при которых каждый влезает.
                int size = Mathf.Min(FitBox(sBody, recv, half, 340f, 20, 14),
                                     FitBox(sBody, spent, half, 340f, 20, 14));
                // The smaller of the two fitted sizes is used for both columns.
                sBody.fontSize = size;
                Txt(new Rect(p.x + 36f, p.y + 157f, half, 340f), recv, sBody, Warm);
                Txt(new Rect(p.x + 64f + half, p.y + 157f, half, 340f), spent, sBody, Warm);
                float t = gm.PlayTime;
                // Play time is shown as minutes and zero-padded seconds: 125.7 s becomes "2:05".
                string stats = "Время: " + Mathf.FloorToInt(t / 60f) + ":" + ((int)t % 60).ToString("00")
                    + "   Сейчас света: " + gm.Hero.Life.ToString("0.0")
                    + "   Возвращений: " + gm.Deaths;
                Txt(new Rect(p.x + 30f, p.yMax - 154f, w - 60f, 52f), stats, sSmall, Dim);
            }
            // The back button uses index 0, like the other one-button pages.
            Rect back = new Rect(vw * 0.5f - 160f, p.yMax - 86f, 320f, 56f);
            if (Button(back, "НАЗАД", 0, repaint, moved)) Back();
        }
    }
}
