using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using Xunit;

namespace SelvoVio.Tests
{
    // The title, pause, death and result menus with their pages (light report, records, settings), driven as a
    // player does: keys and mouse in, the screen's texts and the game's state out.
    public class MenuTests
    {
        // Each key pressed and let go, with a frame between, so the same key twice is two presses.
        internal static void Keys(GameRun run, params KeyCode[] keys)
        {
            foreach (KeyCode k in keys)
            {
                run.Press(k);
                run.Frames(1);
            }
        }

        // The first text drawn in the last frame that starts with start, or null.
        internal static string Drawn(string start)
        {
            foreach (string s in Host.ScreenText)
                if (s.StartsWith(start)) return s;
            return null;
        }

        internal static bool Shows(string start) { return Drawn(start) != null; }

        // The rect of a drawn text, in screen pixels.
        internal static Rect RectOf(string drawn)
        {
            string[] n = drawn.Substring(drawn.LastIndexOf('[') + 1).TrimEnd(']').Split(',');
            return new Rect(float.Parse(n[0], CultureInfo.InvariantCulture), float.Parse(n[1], CultureInfo.InvariantCulture),
                float.Parse(n[2], CultureInfo.InvariantCulture), float.Parse(n[3], CultureInfo.InvariantCulture));
        }

        // A click on r, the fraction along of its width from the left.
        internal static void Click(GameRun run, Rect r, float along)
        {
            Host.MoveMouse(r.x + r.width * along, r.y + r.height * 0.5f);
            Host.SetMouseButton(0, true);
            run.Frames(1);
            Host.SetMouseButton(0, false);
            run.Frames(1);
        }

        // From the title menu (it takes keys after a quarter second): the endless city, with no intro.
        internal static void StartEndless(GameRun run)
        {
            run.Seconds(0.3f);
            Keys(run, KeyCode.DownArrow, KeyCode.Return);
        }

        [Fact]
        public void TitleMenuStartsAClassicRunWithTheIntroAndSpaceSkipsIt()
        {
            using (var run = new GameRun())
            {
                GameManager gm = run.Gm;
                run.Seconds(0.3f);
                Assert.Equal(GameState.Title, gm.State);
                Assert.True(Shows("ИГРАТЬ  [") && Shows("ВЫХОД  ["));
                Keys(run, KeyCode.Return);
                Assert.Equal(GameState.Intro, gm.State);
                Assert.True(gm.Intro.Active);
                Assert.False(gm.Endless);
                Assert.False(Shows("ИГРАТЬ  ["));
                run.Seconds(1.2f);
                Assert.Equal(GameState.Intro, gm.State);

                Keys(run, KeyCode.Space);
                run.Seconds(1f);
                Assert.Equal(GameState.Playing, gm.State);
                Assert.False(gm.Intro.Active);
                Assert.True(Vector3.Distance(gm.Player.transform.position, LevelBuilder.StartPos) < 0.5f);
                Assert.True(Shows("Иди к свету на горизонте"));
                Assert.True(gm.PlayTime > 0.3f);
            }
        }

        [Fact]
        public void TitleMenuStartsTheEndlessCityWithThreeReturnsAndNoIntro()
        {
            using (var run = new GameRun())
            {
                GameManager gm = run.Gm;
                StartEndless(run);
                Assert.Equal(GameState.Playing, gm.State);
                Assert.False(gm.Intro.Active);
                Assert.True(gm.Endless);
                Assert.Equal(1, gm.City);
                Assert.Equal(3, gm.ReturnsLeft);
                Assert.Equal(1, GameDifficulty.City);
                Assert.Equal(0, LevelBuilder.CitySeed);
                run.Seconds(0.3f);
                Assert.True(Shows("Бесконечный город. Автобус увезёт дальше"));
                Assert.True(Shows("Город 1    Возвращений к очагу: 3"));
            }
        }

        [Fact]
        public void TitleMenuQuitsTheGame()
        {
            using (var run = new GameRun())
            {
                run.Seconds(0.3f);
                // Up from the first item wraps to the last, ВЫХОД.
                Keys(run, KeyCode.UpArrow, KeyCode.Return);
                Assert.True(Host.QuitRequested);
                Assert.Equal(0, Host.ExitCode);
            }
        }

        [Fact]
        public void PauseResumesRestartsAndQuitsToTheMenu()
        {
            using (var run = new GameRun())
            {
                GameManager gm = run.Gm;
                run.StartClassic();
                run.Hold(KeyCode.W, 1f);
                Assert.True(Vector3.Distance(gm.Player.transform.position, LevelBuilder.StartPos) > 2f);

                // Esc pauses: time stands still under the pause menu; Esc again resumes.
                Keys(run, KeyCode.Escape);
                Assert.True(gm.Paused);
                Assert.Equal(0f, Time.timeScale);
                float t = gm.PlayTime;
                run.Seconds(0.5f);
                Assert.Equal(t, gm.PlayTime);
                Assert.True(Shows("ПАУЗА  [") && Shows("ПРОДОЛЖИТЬ  ["));
                Keys(run, KeyCode.Escape);
                Assert.False(gm.Paused);
                Assert.Equal(1f, Time.timeScale);
                run.Frames(5);
                Assert.True(gm.PlayTime > t);

                // On a sub-page Esc steps back to the pause menu; ПРОДОЛЖИТЬ resumes.
                Keys(run, KeyCode.Escape);
                run.Seconds(0.3f);
                Keys(run, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.Return);
                Assert.True(Shows("УПРАВЛЕНИЕ"));
                Keys(run, KeyCode.Escape);
                Assert.True(gm.Paused && Shows("ПРОДОЛЖИТЬ  ["));
                Keys(run, KeyCode.Return);
                Assert.False(gm.Paused);

                // НАЧАТЬ ЗАНОВО: a new run from the start, unpaused, without the intro.
                Keys(run, KeyCode.Escape);
                run.Seconds(0.3f);
                Keys(run, KeyCode.DownArrow, KeyCode.Return);
                Assert.Equal(GameState.Playing, gm.State);
                Assert.False(gm.Paused);
                Assert.Equal(1f, Time.timeScale);
                Assert.True(gm.PlayTime < 0.2f);
                Assert.True(Vector3.Distance(gm.Player.transform.position, LevelBuilder.StartPos) < 0.5f);
                Assert.Equal(GameConfig.StartLight, gm.Hero.Life, 1);

                // В ГЛАВНОЕ МЕНЮ: the title, with time running.
                Keys(run, KeyCode.Escape);
                run.Seconds(0.3f);
                Keys(run, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.Return);
                Assert.Equal(GameState.Title, gm.State);
                Assert.False(gm.Paused);
                Assert.Equal(1f, Time.timeScale);
                Assert.True(Shows("ИГРАТЬ  ["));
            }
        }

        [Fact]
        public void DeathWritesTheLightReportAndTheMenuShowsItWholeAndForTheLastMinute()
        {
            using (var run = new GameRun())
            {
                GameManager gm = run.Gm;
                StartEndless(run);
                // Light spent a minute before the death, then the last breath cut short.
                gm.Hero.SetLife(gm.Hero.Life - 10f, LightReason.Debug);
                gm.PlayTime += 61f;
                run.Seconds(0.5f);
                gm.Hero.Damage(1000f);
                gm.Hero.LastBreathLeft = 0.05f;
                run.Frames(10);
                Assert.Equal(GameState.Dead, gm.State);

                string csv = File.ReadAllText(Path.Combine(Application.persistentDataPath, "Reports", "last-run-light.csv"));
                Assert.Contains("deaths,1", csv);
                Assert.Contains("Debug,0.000,10.000,0.000,0.000", csv);
                Assert.Contains("\nSmolder,", csv);
                Assert.Contains("\nEnemy,", csv);

                // СВЕТ ЗА ЗАБЕГ from the death menu: the whole run, then Tab, the last minute.
                run.Seconds(0.3f);
                Keys(run, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.Return);
                Assert.True(Shows("Весь забег · Tab — последние 60 секунд"));
                Assert.Contains("Отладка: 10.0", Drawn("ПОТРАЧЕНО"));
                Assert.Contains("Урон врагов", Drawn("ПОТРАЧЕНО"));
                Assert.True(Shows("Время: 1:01"));
                Assert.Contains("Возвращений: 1", Drawn("Время:"));
                Keys(run, KeyCode.Tab);
                Assert.True(Shows("Последние 60 секунд · Tab — весь забег"));
                Assert.DoesNotContain("Отладка", Drawn("ПОТРАЧЕНО"));
                Assert.Contains("Урон врагов", Drawn("ПОТРАЧЕНО"));
                Assert.Contains("Тление", Drawn("ПОТРАЧЕНО"));
                Keys(run, KeyCode.Return);
                Assert.True(Shows("К ОЧАГУ  (R)  ["));
            }
        }

        [Fact]
        public void TheRecordsPageShowsClassicAndEndlessRunsAndLeavesOutARunWhoseDifficultyChanged()
        {
            using (var run = new GameRun())
            {
                GameManager gm = run.Gm;
                RecordsStore.Submit(new RunRecord { Mode = 0, Difficulty = 1, Seconds = 83.5f, Returns = 2, Saved = 6, Date = "2026-01-02" });

                // An endless city cleared with the difficulty changed on the way (and set back) is not recorded.
                StartEndless(run);
                Keys(run, KeyCode.Escape);
                run.Seconds(0.3f);
                Keys(run, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.Return, KeyCode.RightArrow);
                Assert.Equal(Challenge.Harsh, GameDifficulty.Mode);
                Keys(run, KeyCode.Escape, KeyCode.Escape);
                Assert.False(gm.Paused);
                run.Seconds(0.2f);
                Keys(run, KeyCode.Escape);
                run.Seconds(0.3f);
                Keys(run, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.Return, KeyCode.LeftArrow, KeyCode.Escape, KeyCode.Escape);
                Assert.Equal(Challenge.Standard, GameDifficulty.Mode);
                gm.Win();
                gm.QuitToMenu();
                run.Frames(2);
                Assert.Equal(1, RecordsStore.Table.Count);

                // One that cleared a city and goes on to the next is recorded when the player leaves it for the menu.
                StartEndless(run);
                gm.Win();
                run.Frames(2);
                Keys(run, KeyCode.R);
                Assert.True(gm.State == GameState.Playing && gm.City == 2);
                Keys(run, KeyCode.Escape);
                run.Seconds(0.3f);
                Keys(run, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.Return);
                Assert.Equal(GameState.Title, gm.State);

                // РЕКОРДЫ: classic at the difficulty of the settings; Tab, endless; → the next difficulty.
                run.Seconds(0.3f);
                Keys(run, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.Return);
                Assert.True(Shows("Классика: время до отъезда автобуса  ·  Обычная"));
                Assert.True(Shows("1:23  [") && Shows("возвращений: 2  [") && Shows("спасено: 6  [") && Shows("2026-01-02  ["));
                Keys(run, KeyCode.Tab);
                Assert.True(Shows("Бесконечный город: пройдено городов  ·  Обычная"));
                Assert.True(Shows("городов: 1  ["));
                Assert.False(Shows("возвращений: 2"));
                Keys(run, KeyCode.RightArrow);
                Assert.True(Shows("Бесконечный город: пройдено городов  ·  Суровая"));
                Assert.False(Shows("городов: 1"));
                Keys(run, KeyCode.Escape);
                Assert.True(Shows("ИГРАТЬ  ["));
            }
        }

        [Fact]
        public void SettingsApplyAtOnceAndComeBackClampedAfterARestart()
        {
            string folder = Path.Combine(Path.GetTempPath(), "selvovio-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var run = new GameRun(folder))
                {
                    GameManager gm = run.Gm;
                    run.Seconds(0.3f);
                    Keys(run, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.Return);
                    Assert.True(Shows("Сложность  [") && Shows("Обычная  ["));
                    // ИГРА: the difficulty and the mouse, each at once.
                    Keys(run, KeyCode.RightArrow);
                    Assert.Equal(Challenge.Harsh, GameDifficulty.Mode);
                    Assert.True(Shows("Суровая  ["));
                    Keys(run, KeyCode.DownArrow, KeyCode.RightArrow);
                    Assert.Equal(2.1f, gm.Player.MouseSens, 3);
                    // One Tab, one tab on: ВИД, whose first row is the brightness.
                    Keys(run, KeyCode.Tab);
                    Assert.True(Shows("Яркость  ["));
                    Assert.False(Shows("Сложность  [") || Shows("Громкость  ["));
                    Keys(run, KeyCode.RightArrow);
                    Assert.Equal(1.05f, Gfx.Brightness, 3);
                    Assert.True(Shows("105%  ["));
                    // Leaving the page saves.
                    Keys(run, KeyCode.Escape);
                    Assert.True(Shows("ИГРАТЬ  ["));
                    // Values out of range, as from a hand-edited file.
                    PlayerPrefs.SetFloat("pg_fov", 500f);
                    PlayerPrefs.SetFloat("pg_text", 9f);
                    PlayerPrefs.SetFloat("pg_volume", -3f);
                }
                // A new process starts from the defaults in the code.
                GameSettings.Difficulty = Challenge.Standard;
                GameSettings.Sensitivity = 2f;
                GameSettings.Brightness = 1f;
                using (var run = new GameRun(folder))
                {
                    Assert.Equal(Challenge.Harsh, GameDifficulty.Mode);
                    Assert.Equal(2.1f, run.Gm.Player.MouseSens, 3);
                    Assert.Equal(1.05f, Gfx.Brightness, 3);
                    Assert.Equal(GameSettings.FovMax, run.Gm.Player.Cam.fieldOfView);
                    Assert.Equal(1.5f, GameSettings.HintScale);
                    Assert.Equal(0f, AudioListener.volume);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void MenusTakeNoConfirmInTheirFirstQuarterSecondAndTheResultMenuWaitsForItsFade()
        {
            using (var run = new GameRun())
            {
                GameManager gm = run.Gm;
                StartEndless(run);
                // Enter right after Esc doesn't pick the pause menu's first item; a moment later it does.
                Keys(run, KeyCode.Escape, KeyCode.Return);
                Assert.True(gm.Paused);
                run.Seconds(0.3f);
                Keys(run, KeyCode.Return);
                Assert.False(gm.Paused);

                // A cleared city: its menu is neither drawn nor answers until the result screen has faded in.
                gm.Win();
                run.Seconds(1f);
                Assert.Equal(GameState.Victory, gm.State);
                Assert.False(Shows("ДАЛЬШЕ: ГОРОД 2  (R)"));
                Keys(run, KeyCode.Return);
                Assert.True(gm.State == GameState.Victory && gm.City == 1);
                run.Seconds(1.8f);
                Assert.True(Shows("ДАЛЬШЕ: ГОРОД 2  (R)  ["));
                Keys(run, KeyCode.Return);
                Assert.True(gm.State == GameState.Playing && gm.City == 2);
                Assert.Equal(4, gm.ReturnsLeft);
            }
        }

        [Fact]
        public void RecordsStartEmptyWithoutAFileAndStillRankWhenTheFileCannotBeWritten()
        {
            string folder = Path.Combine(Path.GetTempPath(), "selvovio-test-" + Guid.NewGuid().ToString("N"));
            var record = new RunRecord { Mode = 0, Difficulty = 1, Seconds = 83.47f, Returns = 1, Saved = 6, Date = "2026-01-02" };
            try
            {
                // No file yet (nor its folder): an empty table; the first record makes both, and a restart reads it.
                RecordsStore.PathOverride = Path.Combine(folder, "records", "records.txt");
                RecordsStore.Forget();
                Assert.Equal(0, RecordsStore.Table.Count);
                Assert.Equal(1, RecordsStore.Submit(record));
                Assert.True(File.Exists(RecordsStore.PathOverride));
                Assert.False(File.Exists(RecordsStore.PathOverride + ".tmp"));
                RecordsStore.Forget();
                Assert.Equal(83.5f, RecordsStore.Table.Best(0, 1).Seconds);

                // A folder where the file should be: nothing to read, nothing written, and the run still ranks.
                RecordsStore.PathOverride = Path.Combine(folder, "records");
                RecordsStore.Forget();
                Assert.Equal(0, RecordsStore.Table.Count);
                Assert.Equal(1, RecordsStore.Submit(record));
                Assert.Equal(1, RecordsStore.Table.Count);
                Assert.True(Directory.Exists(RecordsStore.PathOverride));
            }
            finally
            {
                RecordsStore.PathOverride = null;
                RecordsStore.Forget();
                Directory.Delete(folder, true);
            }
        }
    }
}
