/*
 * Plays whole runs through GameRun, feeding keys, the wheel and waiting time through Host, Frames,
 * Seconds, Press and Hold, then reads the outcome from GameManager, the bus, the economy's ledger
 * and the records store. Each test opens its own GameRun in a using block, so every run is
 * disposed when its test ends. ClearCity feeds the bus and skips its countdown, and Die drains the
 * hero through the last breath; the endless test uses both helpers to move from city to city.
 * Shown, Around and Hearth are shared from RunTests.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace SelvoVio.Tests
{
    // How a run ends: the enemies the Director sends, the bus's final stand and the win, the last
    // breath and the return to the hearth, and the endless city from one city to the next.
    public class RunEndTests
    {
        [Fact]
        public void TheDirectorSpawnsShadesInTheDarkAndTheyHurtADimHero()
        {
            using (var run = new GameRun())
            {
                run.StartClassic();
                GameManager gm = run.Gm;
                // The wheel turns the aura down to its least, so a shade is not burned away.
                for (int i = 0; i < 6; i++) { Host.Scroll(-1f); run.Frames(1); }
                // The assertion reads AuraTarget, the value the wheel sets, and checks that six
                // notches down land it on AuraMin.
                Assert.Equal(GameConfig.AuraMin, gm.Hero.AuraTarget);

                Enemy shade = null;
                // Polls up to 600 frames and stops at the first frame in which Enemy.All holds
                // anything, so shade is the earliest spawn.
                for (int f = 0; f < 600 && shade == null; f++)
                {
                    run.Frames(1);
                    if (Enemy.All.Count > 0) shade = Enemy.All[0];
                }
                Assert.NotNull(shade);
                Assert.Equal(EnemyKind.Shade, shade.Kind);
                Vector3 hero = gm.Player.transform.position;
                // Distance is taken on the ground plane from x and z only, so the spawn's height
                // does not count toward the 19.5 to 36.5 range.
                float d = new Vector2(shade.transform.position.x - hero.x, shade.transform.position.z - hero.z).magnitude;
                Assert.InRange(d, 19.5f, 36.5f);

                // Waits up to 900 more frames for the ledger to book light lost to an enemy. The
                // false flag selects the same side that shot and flash costs use.
                for (int f = 0; f < 900 && gm.Economy.Amount(LightReason.Enemy, false) <= 0; f++) run.Frames(1);
                Assert.True(gm.Economy.Amount(LightReason.Enemy, false) > 0);
                // DamageFlash above zero shows the hit also reached the hero, not only the ledger.
                Assert.True(gm.Hero.DamageFlash > 0f);
            }
        }

        [Fact]
        public void HoldingFInTheBusRingStartsTheFinalStandAndTheDepartureWinsARecordedRun()
        {
            using (var run = new GameRun())
            {
                run.StartClassic();
                GameManager gm = run.Gm;
                Bus bus = Bus.Instance;
                // The hero stands at the station spot facing the bus's focus point, so focus
                // resolves to the bus before F is used.
                run.Face(LevelBuilder.StationPos, bus.FocusPoint);
                Assert.Equal(FocusKind.Bus, gm.Player.FocusType);
                // Beside the bus its beacon fades through its own renderer; the shared material keeps its
                // colour.
                Renderer beacon = Object.FindObjectsByType<BeaconFade>()[0].GetComponent<Renderer>();
                Assert.Equal(0.3f, beacon.sharedMaterial.GetColor("_Color").a, 3);

                // Four light or less is not enough to give.
                gm.Hero.SetLife(4f, LightReason.Debug);
                // Half a second of F at 4 light must leave the charge at exactly zero.
                run.Hold(KeyCode.F, 0.5f);
                Assert.Equal(0f, bus.Charge);
                gm.Hero.SetLife(GameConfig.StartLight, LightReason.Debug);

                // F is set by hand rather than with Hold, so the loop can stop on the first frame
                // the bus leaves Idle, within 480 frames.
                Host.SetKey(KeyCode.F, true);
                for (int f = 0; f < 480 && bus.State == Bus.Mode.Idle; f++) run.Frames(1);
                Host.SetKey(KeyCode.F, false);
                Assert.Equal(Bus.Mode.Running, bus.State);
                Assert.True(gm.Dir.FinalStand);
                // The fed total must land between BusNeed and half a light above it.
                Assert.InRange(gm.Economy.Amount(LightReason.FeedBus, false), GameConfig.BusNeed, GameConfig.BusNeed + 0.5);
                Assert.Equal(GameConfig.FinalTime, bus.StandLength);
                Assert.True(RunTests.Shown("Автобус заведён!"));

                run.Seconds(2f);
                Assert.Equal(Bus.Mode.Running, bus.State);
                // Two seconds into the stand leave 58 seconds, give or take half a second, which
                // matches the 0:58 in the hint.
                Assert.InRange(bus.FinalLeft, 57.5f, 58.5f);
                Assert.True(RunTests.Shown("Держи круг! До отправления: 0:58"));

                // The rest of the minute skipped: the bus leaves, the ending plays, Space skips it.
                bus.FinalLeft = 0.05f;
                run.Seconds(1.2f);
                Assert.Equal(GameState.Ending, gm.State);
                // The rank is already set once the Ending state begins, before Space skips it.
                Assert.Equal(1, gm.LastRank);
                run.Press(KeyCode.Space);
                run.Seconds(2.5f);
                Assert.Equal(GameState.Victory, gm.State);
                Assert.True(RunTests.Shown("ВСЁ БЫЛО СНОМ"));
                Assert.True(RunTests.Shown("НОВЫЙ РЕКОРД!"));

                // The table on disk holds this run.
                RecordsStore.Forget();
                var top = RecordsStore.Table.Top(RunRecords.Classic, (int)GameDifficulty.Mode);
                Assert.Single(top);
                // Seconds matches PlayTime to one decimal. Returns is zero in a classic run, and
                // Saved equals the bus's boarded count.
                Assert.Equal(gm.PlayTime, top[0].Seconds, 1);
                Assert.Equal(0, top[0].Returns);
                Assert.Equal(bus.BoardedCount, top[0].Saved);
            }
        }

        [Fact]
        public void TheLastBreathEndsInDeathAndRBringsTheHeroBackToTheHearthWithTheWorldPastItReset()
        {
            using (var run = new GameRun())
            {
                run.StartClassic();
                GameManager gm = run.Gm;
                Lamp hearth = RunTests.Hearth(1);
                // The hero stands 3 m from the hearth with progress rank 1 for two frames, which
                // makes that hearth the checkpoint.
                gm.Player.TeleportTo(RunTests.Around(hearth.BasePos, 3f), 0f);
                run.Frames(2);
                Assert.Same(hearth, gm.Dir.Checkpoint);

                // What lies past the checkpoint changes: a wall burns, a lamp dies, the bus is fed,
                // the first vault opens; a lamp behind it dies too.
                float cp = hearth.Progress;
                Growth wall = Growth.All[0];
                // The two lamps are picked more than 0.05 progress on either side of the
                // checkpoint, skipping hearths, decoys and lamps already dead.
                Lamp ahead = Lamp.All.Find(l => !l.IsHearth && !l.IsDecoy && !l.Dead && l.Progress > cp + 0.05f);
                Lamp behind = Lamp.All.Find(l => !l.IsHearth && !l.IsDecoy && !l.Dead && l.Progress < cp - 0.05f);
                Growth seal = LevelBuilder.Vaults[0].Seal;
                // Wall and seal must both lie past the checkpoint, or the reset checks below would
                // prove nothing.
                Assert.True(wall.Progress > cp && seal.Progress > cp);
                wall.Burn(1000f);
                seal.BurnBeam(1000f, true);
                ahead.Snuff(10f);
                behind.Snuff(10f);
                Bus.Instance.Feed(10f);

                gm.Player.TeleportTo(RunTests.Around(hearth.BasePos, 14f), 0f);
                gm.Hero.SetLife(1f, LightReason.Debug);
                run.Seconds(1.5f);
                Assert.True(gm.Hero.InLastBreath);
                Assert.True(RunTests.Shown("ПОСЛЕДНИЙ ВЗДОХ"));
                // The first 1.5 s started the breath. Waiting its full length on top of that ends
                // in death.
                run.Seconds(GameConfig.LastBreathTime);
                Assert.Equal(GameState.Dead, gm.State);
                Assert.Equal(1, gm.Deaths);
                Assert.True(RunTests.Shown("СВЕТ ПОГАС"));
                // The death writes a light report CSV under persistentDataPath/Reports.
                Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "Reports", "last-run-light.csv")));

                run.Press(KeyCode.R);
                run.Frames(2);
                Assert.Equal(GameState.Playing, gm.State);
                // R books RespawnLight as a gain, to one decimal, and the ledger's expected light
                // stays equal to life.
                Assert.Equal(GameConfig.RespawnLight, gm.Economy.Amount(LightReason.Respawn, true), 1);
                Assert.Equal(gm.Hero.Life, gm.Economy.ExpectedLight, 2);
                // Only the ground-plane offset from CheckpointPos is measured, and it must be
                // under 0.3 m.
                Vector3 at = gm.Player.transform.position - gm.Dir.CheckpointPos;
                at.y = 0f;
                Assert.True(at.magnitude < 0.3f);
                Assert.True(gm.Dir.IsInHearth(gm.Player.transform.position));

                // After the return the wall stands again and blocks its first cell, the lamp ahead
                // is lit and the bus charge is zero. The opened seal and the lamp behind the
                // checkpoint keep their state.
                Assert.False(wall.Dead);
                Assert.True(wall.gameObject.activeSelf && CityMap.Blocked[CityMap.Walls[0].X0, CityMap.Walls[0].Z0]);
                Assert.True(seal.Dead);
                Assert.False(ahead.Dead);
                Assert.True(behind.Dead);
                Assert.Equal(0f, Bus.Instance.Charge);
            }
        }

        /// <summary>
        /// Feeds one light over BusNeed and gives two frames for the bus to start before the
        /// countdown is cut. With no Space pressed, 4.2 s lets the ending play out, where the
        /// classic test needed 1.2 s plus 2.5 s after the skip.
        /// </summary>
        static void ClearCity(GameRun run)
        {
            // The bus fed and its minute skipped, as the ending tests do; the run goes on.
            Bus.Instance.Feed(GameConfig.BusNeed + 1f);
            run.Frames(2);
            Bus.Instance.FinalLeft = 0.05f;
            run.Seconds(4.2f);
        }

        /// <summary>
        /// Damage of MaxLight empties any life. The last breath plus 0.2 s of slack then ends in
        /// Dead, and the helper asserts that so its callers do not have to.
        /// </summary>
        static void Die(GameRun run)
        {
            run.Gm.Hero.Damage(GameConfig.MaxLight, LightReason.Enemy);
            run.Seconds(GameConfig.LastBreathTime + 0.2f);
            Assert.Equal(GameState.Dead, run.Gm.State);
        }

        [Fact]
        public void TheEndlessCityCarriesTheRunToTheNextCityAndADeathWithoutReturnsEndsItIntoTheTable()
        {
            using (var run = new GameRun())
            {
                GameManager gm = run.Gm;
                // From the title, after 1.5 s, Down then Return picks the menu entry below the
                // first one, which starts the endless run.
                run.Seconds(1.5f);
                run.Press(KeyCode.DownArrow);
                run.Press(KeyCode.Return);
                run.Seconds(0.5f);
                Assert.True(gm.Endless && gm.State == GameState.Playing);
                Assert.Equal(1, gm.City);
                Assert.Equal(GameManager.EndlessReturnsStart, gm.ReturnsLeft);

                // Life is set to 90 before the clear, so the carry into the next city can be told
                // apart from StartLight.
                gm.Hero.SetLife(90f, LightReason.Debug);
                ClearCity(run);
                Assert.Equal(GameState.Victory, gm.State);
                Assert.Equal(1, gm.CitiesCleared);
                // LastRecord stays null because clearing a city does not end an endless run.
                Assert.Null(gm.LastRecord);
                run.Seconds(1.6f);
                Assert.True(RunTests.Shown("ГОРОД 1 ПРОЙДЕН"));
                float time = gm.PlayTime, life = gm.Hero.Life;
                run.Press(KeyCode.R);
                run.Frames(2);
                Assert.Equal(GameState.Playing, gm.State);
                Assert.Equal(2, gm.City);
                Assert.Equal(2, GameDifficulty.City);
                // City 2 is built from seed 1, and clearing a city adds one return.
                Assert.Equal(1, LevelBuilder.CitySeed);
                Assert.Equal(GameManager.EndlessReturnsStart + 1, gm.ReturnsLeft);
                Assert.True(gm.PlayTime >= time);
                // The next city opens with the life the hero ended with, and the ledger records
                // that as OpeningLight.
                Assert.True(life > GameConfig.StartLight);
                Assert.Equal(life, gm.Economy.OpeningLight, 2);
                Assert.True(RunTests.Shown("Город 2. Темнее прежнего"));

                // The returns stop at their cap.
                gm.ReturnsLeft = GameManager.EndlessReturnsMax;
                ClearCity(run);
                run.Press(KeyCode.R);
                run.Frames(2);
                Assert.Equal(3, gm.City);
                // At the cap, a further clear adds no return.
                Assert.Equal(GameManager.EndlessReturnsMax, gm.ReturnsLeft);

                // A death with a return left spends it at R; with none left the run is over.
                gm.ReturnsLeft = 1;
                Die(run);
                // With one return left, the death does not end the run, and R spends that return.
                Assert.False(gm.RunOver);
                Assert.True(RunTests.Shown("Возвращений осталось: 1"));
                run.Press(KeyCode.R);
                run.Frames(2);
                Assert.Equal(GameState.Playing, gm.State);
                Assert.Equal(0, gm.ReturnsLeft);
                Die(run);
                Assert.True(gm.RunOver);
                Assert.True(RunTests.Shown("СВЕТ ПОГАС НАВСЕГДА"));
                // The final screen and the best record both count two cities, and the record holds
                // 2 returns.
                Assert.True(RunTests.Shown("пройдено городов — 2"));
                Assert.Equal(1, gm.LastRank);
                RecordsStore.Forget();
                RunRecord best = RecordsStore.Table.Best(RunRecords.Endless, (int)GameDifficulty.Mode);
                Assert.Equal(2, best.Cities);
                Assert.Equal(2, best.Returns);

                // R then starts a fresh endless run from the first city.
                run.Press(KeyCode.R);
                run.Frames(2);
                Assert.True(gm.Endless && gm.State == GameState.Playing && !gm.RunOver);
                Assert.Equal(1, gm.City);
                Assert.Equal(GameManager.EndlessReturnsStart, gm.ReturnsLeft);

                // The last breath runs out as the bus drives off: R brings back the bus and its door
                // ring.
                Transform ring = null;
                // The ring is found by name among the bus's siblings, before the death.
                foreach (Transform t in Bus.Instance.transform.parent) if (t.name == "BusRing") ring = t;
                gm.Hero.Damage(GameConfig.MaxLight, LightReason.Enemy);
                // All but 2 s of the breath pass first. ClearCity's frames then outlast the
                // breath, so the hero dies while the bus leaves and the ring is already hidden.
                run.Seconds(GameConfig.LastBreathTime - 2f);
                ClearCity(run);
                Assert.Equal(GameState.Dead, gm.State);
                Assert.False(ring.gameObject.activeSelf);
                run.Press(KeyCode.R);
                run.Frames(2);
                Assert.Equal(Bus.Mode.Idle, Bus.Instance.State);
                Assert.True(ring.gameObject.activeSelf);
            }
        }
    }
}
