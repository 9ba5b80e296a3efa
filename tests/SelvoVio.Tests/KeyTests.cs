using UnityEngine;
using Xunit;
using static SelvoVio.Tests.MenuTests;

namespace SelvoVio.Tests
{
    // The keys that work over the game: brightness, the camcorder filter, and the debug keys with the balance panel.
    public class KeyTests
    {
        [Fact]
        public void BrightnessKeysStepAndStopAtTheLimitAndF2TogglesTheCamcorder()
        {
            using (var run = new GameRun())
            {
                GameManager gm = run.Gm;
                StartEndless(run);
                Keys(run, KeyCode.Minus);
                Assert.Equal(0.9f, Gfx.Brightness, 3);
                Assert.True(Shows("Яркость: 90%"));
                Assert.Equal(0.9f, PlayerPrefs.GetFloat("pg_bright", 0f), 3);
                for (int i = 0; i < 8; i++) Keys(run, KeyCode.Equals);
                Assert.Equal(GameSettings.BrightnessMax, Gfx.Brightness, 3);
                Assert.True(Shows("Яркость: 160%"));

                // The camcorder filter off: the camera draws straight to the screen; saved. Then on again.
                Assert.NotNull(gm.Player.Cam.targetTexture);
                Keys(run, KeyCode.F2);
                Assert.False(GameSettings.Camcorder);
                Assert.Null(gm.Player.Cam.targetTexture);
                Assert.Equal(0, PlayerPrefs.GetInt("pg_cam", 1));
                Keys(run, KeyCode.F2);
                Assert.True(GameSettings.Camcorder);
                Assert.NotNull(gm.Player.Cam.targetTexture);
                Assert.Equal(1, PlayerPrefs.GetInt("pg_cam", 0));
            }
        }

        [Fact]
        public void DebugKeysAndTheBalancePanelWorkAndTheRunDoesNotCount()
        {
            using (var run = new GameRun())
            {
                GameManager gm = run.Gm;
                StartEndless(run);
                // F1, the overlay, is no cheat.
                Keys(run, KeyCode.F1);
                Assert.True(gm.DebugOverlay && Shows("FPS "));
                Assert.True(gm.RunCounts);
                // F3: full light.
                Keys(run, KeyCode.F3);
                Assert.InRange(gm.Hero.Life, GameConfig.MaxLight - 0.5f, GameConfig.MaxLight);
                Assert.True(Shows("[debug] свет полон"));
                Assert.False(gm.RunCounts);
                // F4: beside the next hearth on the way.
                float progress = gm.Dir.HeroProgress;
                Keys(run, KeyCode.F4);
                Lamp hearth = null;
                foreach (Lamp l in Lamp.All)
                    if (l.IsHearth && Vector3.Distance(l.BasePos, gm.Player.transform.position) < 4f) hearth = l;
                Assert.True(hearth != null && hearth.Progress > progress);
                // F5: at the station, every survivor there too.
                Keys(run, KeyCode.F5);
                Assert.True(Vector3.Distance(gm.Player.transform.position, LevelBuilder.StationPos) < 1f);
                Assert.NotEmpty(Survivor.All);
                foreach (Survivor s in Survivor.All)
                    Assert.True(s.IsAwake && Vector3.Distance(s.transform.position, LevelBuilder.StationPos) < 10f);
                // F6: a shade ahead.
                int enemies = Enemy.All.Count;
                Keys(run, KeyCode.F6);
                Assert.Equal(enemies + 1, Enemy.All.Count);
                Assert.Equal(EnemyKind.Shade, Enemy.All[Enemy.All.Count - 1].Kind);

                // F7: the balance panel pauses; a click a quarter along a slider sets a quarter of its range,
                // the reset button brings the default back, F7 again closes it.
                float smolder = GameConfig.SmolderPerSec;
                Keys(run, KeyCode.F7);
                Assert.True(gm.Paused && Shows("БАЛАНС — изменения действуют сразу (F7)"));
                Rect name = RectOf(Drawn("SmolderPerSec  [")), value = name;
                foreach (string s in Host.ScreenText)
                    if (RectOf(s).y == name.y && RectOf(s).x > value.x) value = RectOf(s);
                Click(run, new Rect(name.xMax, name.y, value.x - name.xMax, name.height), 0.25f);
                Assert.Equal(0.25f, GameConfig.SmolderPerSec, 2);
                Assert.True(Shows("0.250  ["));
                Click(run, RectOf(Drawn("Исходные значения  [")), 0.5f);
                Assert.Equal(smolder, GameConfig.SmolderPerSec);
                Assert.True(gm.Paused && gm.State == GameState.Playing);
                Keys(run, KeyCode.F7);
                Assert.False(gm.Paused || Shows("БАЛАНС"));

                // The city cleared and left for the menu: no record.
                gm.Win();
                gm.QuitToMenu();
                run.Frames(2);
                Assert.Equal(0, RecordsStore.Table.Count);
            }
        }
    }
}
