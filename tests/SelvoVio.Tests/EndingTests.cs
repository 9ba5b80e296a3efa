using UnityEngine;
using Xunit;

namespace SelvoVio.Tests
{
    // The finale after a classic win, played through the game's own path: a run started from the
    // title menu, the intro skipped, the bus's final stand brought to its end as the smoke run does.
    public class EndingTests
    {
        static void ReachEnding(GameRun run)
        {
            // The title menu takes keys after its first second, as in the smoke run.
            run.Seconds(1.5f);
            run.Press(KeyCode.Return);
            run.Seconds(1.2f);
            run.Press(KeyCode.Space);
            run.Seconds(1f);
            Assert.Equal(GameState.Playing, run.Gm.State);
            Bus.Instance.Feed(GameConfig.BusNeed + 1f);
            run.Frames(2);
            Bus.Instance.BoardedCount = 6;
            Bus.Instance.FinalLeft = 0.05f;
            run.Seconds(1.2f);
        }

        static int EndingMeshes()
        {
            int n = 0;
            foreach (var mf in Object.FindObjectsByType<MeshFilter>())
                if (mf.sharedMesh != null && mf.sharedMesh.name.StartsWith("PG_Ending")) n++;
            return n;
        }

        [Fact]
        public void AWinRidesIntoTheDarknessWakesInTheKitchenAndSpaceShowsTheResult()
        {
            using (var run = new GameRun())
            {
                ReachEnding(run);
                GameManager gm = run.Gm;
                Bus bus = Bus.Instance;
                Assert.Equal(GameState.Ending, gm.State);
                Assert.True(gm.Ending.Active && bus.Scripted);
                // The camera rides in the first-row seat of the moving bus.
                Assert.True(Vector3.Distance(gm.Player.Cam.transform.position, bus.transform.position + RideStage.SeatEye) < 0.6f);
                Assert.True(bus.transform.position.z > bus.StartPos.z + 1f);
                Assert.True(gm.Ending.HasDriver);
                Assert.InRange(gm.Ending.DriverClearance, 1.5f, 8f);

                gm.Ending.DebugSeek(11.9f);
                run.Seconds(0.3f);
                Assert.True(gm.Ending.DarknessVisible);
                gm.Ending.DebugSeek(14.2f);
                run.Seconds(0.3f);
                Assert.True(gm.Ending.DarkPuffsDrawn > 100, "wall puffs " + gm.Ending.DarkPuffsDrawn);
                gm.Ending.DebugSeek(15.3f);
                run.Seconds(0.3f);
                Assert.True(gm.Ending.CabinPuffsDrawn > 20, "cabin puffs " + gm.Ending.CabinPuffsDrawn);

                // The cut: the hero wakes at the table, the head beside the mug, the stage gone.
                gm.Ending.DebugSeek(18.9f);
                run.Seconds(0.4f);
                Kitchen room = gm.Intro.AcquireKitchen();
                Assert.True(room.Root.gameObject.activeSelf);
                Assert.True(Vector3.Distance(gm.Player.transform.position, room.World(Kitchen.SeatRoot)) < 0.05f);
                Assert.True(gm.Ending.MugClearance() > 0.12f && gm.Ending.TableClearance() > 0.1f,
                    "mug " + gm.Ending.MugClearance() + ", table " + gm.Ending.TableClearance());
                Assert.Equal(0, EndingMeshes());

                // The hands meet the mug and never go through it; the arms keep their bones.
                foreach (float at in new[] { 20.2f, 21f, 22.4f, 25.9f, 29.9f })
                {
                    gm.Ending.DebugSeek(at);
                    run.Seconds(0.5f);
                    for (int side = 0; side < 2; side++)
                    {
                        Assert.True(gm.Player.Body.HandPenetration(side) < 0.002f, "in the mug at " + at);
                        Vector3 s, e, w;
                        gm.Player.Body.GetArm(side, out s, out e, out w);
                        Assert.InRange((e - s).magnitude, 0.30f, 0.32f);
                        Assert.InRange((w - e).magnitude, 0.29f, 0.31f);
                        Assert.InRange(Vector3.Angle(s - e, w - e), 60f, 150f);
                    }
                }

                run.Press(KeyCode.Space);
                run.Seconds(1f);
                Assert.Equal(GameState.Victory, gm.State);
                Assert.False(gm.Ending.Active);
                Assert.False(room.Root.gameObject.activeSelf);
                // The result screen is drawn from the city, with the body handed back.
                Assert.True(Vector3.Distance(gm.Player.transform.position, room.Origin) > 100f);
                Assert.Equal(0f, gm.Player.Body.OverrideW);
                Assert.Null(gm.Player.Body.HandObstacle);
            }
        }

        [Fact]
        public void TheSwellKeepsItsPitchToItsEnd()
        {
            // Its tones repeat every 1/110 s; under a vibrato of ±0.4% its last second still does.
            AudioClip swell = ProcAudio.Get("swell");
            var d = new float[swell.samples];
            swell.GetData(d, 0);
            int period = Mathf.RoundToInt(swell.frequency / 110f);
            double apart = 0, all = 0;
            for (int i = swell.samples - swell.frequency; i < swell.samples - period; i++)
            {
                apart += (d[i + period] - d[i]) * (d[i + period] - d[i]);
                all += d[i] * d[i];
            }
            Assert.True(apart < 0.1 * all);
        }

        [Fact]
        public void TheEndingFinishesByItselfAndQuittingLeavesNoEndingBehind()
        {
            using (var run = new GameRun())
            {
                ReachEnding(run);
                GameManager gm = run.Gm;
                // The last seconds of the quiet minute, then the result on its own.
                gm.Ending.DebugSeek(88.5f);
                run.Seconds(1f);
                Assert.Equal(GameState.Ending, gm.State);
                run.Seconds(1f);
                Assert.Equal(GameState.Victory, gm.State);
                Assert.False(gm.Ending.Active);

                // A second win in a new run plays it again; quitting to the menu during the ride
                // ends it without a result and leaves nothing of it.
                run.Press(KeyCode.R);
                run.Seconds(0.5f);
                Assert.Equal(GameState.Playing, gm.State);
                Bus.Instance.Feed(GameConfig.BusNeed + 1f);
                run.Frames(2);
                Bus.Instance.FinalLeft = 0.05f;
                run.Seconds(1.2f);
                Assert.True(gm.State == GameState.Ending && gm.Ending.Active);
                Assert.True(EndingMeshes() > 0);
                gm.QuitToMenu();
                run.Frames(3);
                Assert.Equal(GameState.Title, gm.State);
                Assert.False(gm.Ending.Active);
                Assert.Equal(0, EndingMeshes());
                Assert.False(gm.Intro.AcquireKitchen().Root.gameObject.activeSelf);
                Assert.False(gm.Player.Body.HideBody);
                Assert.Equal(0f, gm.Player.Body.OverrideW);
            }
        }
    }
}
