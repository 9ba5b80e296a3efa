/*
 * Checks the pure rules with no game booted: the records table, its text format, the light ledger,
 * difficulty scaling and city map queries. Each test builds its own object or map directly and
 * asserts exact values. The one test that changes static difficulty settings puts them back in
 * `finally`.
 */
using System.Collections.Generic;
using Xunit;

namespace SelvoVio.Tests
{
    // The rules the jobs rest on, through the game's own classes without booting the game.
    public class RulesTests
    {
        /// <summary>
        /// Builds a record with difficulty 1, the difficulty the top-list queries below ask for.
        /// </summary>
        static RunRecord Run(int mode, float seconds, int cities = 1, int returns = 0, int saved = 0, string date = "2026-12-13")
        {
            return new RunRecord { Mode = mode, Difficulty = 1, Seconds = seconds, Cities = cities, Returns = returns, Saved = saved, Date = date };
        }

        [Fact]
        public void RecordsRankEachModeByItsOwnRules()
        {
            var table = new RunRecords();
            // 200.03 is within 0.05 s of 200, so the two times tie and the run with 1 return ranks
            // above the one with 2.
            RunRecord slow = Run(0, 300f), fast = Run(0, 200f, returns: 2), tieFewerReturns = Run(0, 200.03f, returns: 1);
            Assert.Equal(1, table.Submit(slow));
            Assert.Equal(1, table.Submit(fast));
            // Within 0.05 s the times tie, and fewer returns win.
            Assert.Equal(1, table.Submit(tieFewerReturns));
            // A table place is 1-based.
            Assert.Equal(new[] { tieFewerReturns, fast, slow }, table.Top(0, 1));
            // A full tie keeps the earlier record above.
            RunRecord same = Run(0, 300f);
            // Equal in time and returns to `slow`, it goes below it, in fourth place.
            Assert.Equal(4, table.Submit(same));

            // Endless: more cities first, then the faster run, then more saved.
            RunRecord far = Run(1, 900f, cities: 3), quick = Run(1, 100f, cities: 2), kind = Run(1, 100f, cities: 2, saved: 5);
            table.Submit(far); table.Submit(quick); table.Submit(kind);
            // Three cities rank first. The other two tie on cities and time, so `kind` ranks above
            // `quick` with 5 saved.
            Assert.Equal(new[] { far, kind, quick }, table.Top(1, 1));
            // An endless run that cleared no city is not recorded.
            Assert.Equal(0, table.Submit(Run(1, 10f, cities: 0)));
            // No run was submitted at difficulty 2.
            Assert.Empty(table.Top(0, 2));
        }

        [Fact]
        public void RecordsKeepTenAndSubmitTellsThePlace()
        {
            var table = new RunRecords();
            // Ten classic times: 100, 110, …, 190.
            for (int i = 0; i < 10; i++) table.Submit(Run(0, 100f + i * 10f));
            // 500 is slower than all ten, so it is not entered.
            Assert.Equal(0, table.Submit(Run(0, 500f)));
            Assert.Equal(10, table.Top(0, 1).Count);
            // 115 ranks after 100 and 110, in third place, and pushes 190 off the end.
            Assert.Equal(3, table.Submit(Run(0, 115f)));
            List<RunRecord> top = table.Top(0, 1);
            Assert.Equal(10, top.Count);
            Assert.Equal(180f, top[9].Seconds);
            // `Count` covers the whole table, and here only classic records exist.
            Assert.Equal(10, table.Count);
        }

        [Fact]
        public void RecordsSurviveSerializeAndParseSkipsBadLines()
        {
            var table = new RunRecords();
            table.Submit(Run(0, 83.47f, returns: 1, saved: 6, date: "a;b"));
            table.Submit(Run(1, 400f, cities: 2, saved: 3));
            RunRecords back = RunRecords.Parse(table.Serialize());
            RunRecord c = back.Best(0, 1), e = back.Best(1, 1);
            // Times are stored to one decimal, so 83.47 comes back as 83.5.
            Assert.Equal(83.5f, c.Seconds);
            Assert.Equal(1, c.Returns);
            Assert.Equal(6, c.Saved);
            // A semicolon in the date comes back as a space, because semicolons separate the
            // fields.
            Assert.Equal("a b", c.Date);
            Assert.Equal(2, e.Cities);

            // Only the first data line is valid. The others have too few fields, a non-number,
            // mode 2, difficulty 3, a negative time, NaN, or are blank; each is skipped on its
            // own, and the blank line is skipped too.
            string text = "PGREC1\r\n0;1;50.0;1;0;0;ok\r\n0;1;40;1;0\n0;x;40;1;0;0;d\n2;1;40;1;0;0;d\n0;3;40;1;0;0;d\n0;1;-4;1;0;0;d\n0;1;NaN;1;0;0;d\n\n";
            RunRecords parsed = RunRecords.Parse(text);
            Assert.Equal(1, parsed.Count);
            Assert.Equal("ok", parsed.Best(0, 1).Date);
            Assert.Equal(0, RunRecords.Parse(null).Count);
        }

        [Fact]
        public void LedgerBooksByReasonAndKeepsTheRollingMinute()
        {
            var ledger = new LightLedger();
            // The starting light is 75.
            ledger.Reset(75);
            ledger.Record(LightReason.Lamp, 10, 1.5);
            ledger.Record(LightReason.Shot, -5, 2);
            ledger.Record(LightReason.Lamp, 4, 70);
            ledger.Record(LightReason.Other, 0, 70);
            Assert.Equal(14, ledger.Amount(LightReason.Lamp, true));
            Assert.Equal(5, ledger.Amount(LightReason.Shot, false));
            Assert.Equal(0, ledger.Amount(LightReason.Shot, true));
            // Only the last sixty seconds stay in the rolling minute.
            Assert.Equal(4, ledger.Amount(LightReason.Lamp, true, true));
            Assert.Equal(0, ledger.Amount(LightReason.Shot, false, true));
            // Expected light: 75 + 10 − 5 + 4 + 0 = 84.
            Assert.Equal(84, ledger.ExpectedLight);

            ledger.Record(LightReason.Debug, -1, 71);
            // A Debug expense of 1 at time 71 falls within the minute.
            string csv = ledger.Csv(71, 83, 2);
            Assert.Contains("deaths,2", csv);
            // Columns: total income, total expense, minute income, minute expense.
            Assert.Contains("Lamp,14.000,0.000,4.000,0.000", csv);
            Assert.Contains("Shot,0.000,5.000,0.000,0.000", csv);
            Assert.Contains("Debug,0.000,1.000,0.000,1.000", csv);
            // A reason with only a zero entry is left out of the CSV.
            Assert.DoesNotContain("Other", csv);
            Assert.Contains("Лампы: 4.0", ledger.Breakdown(true, true));
            // An empty ledger gives a placeholder and a zero total, separated by the platform
            // newline.
            Assert.Equal("Пока нет\nВсего: 0.0".Replace("\n", System.Environment.NewLine), new LightLedger().Breakdown(false, false));
            // `LightReason.Count` is the end of the enum, not a valid reason, so it is rejected.
            Assert.Throws<System.ArgumentOutOfRangeException>(() => ledger.Record(LightReason.Count, 1, 72));
        }

        [Fact]
        public void DifficultyScalesByModeAndCity()
        {
            // Saved so the shared static state can be restored afterwards.
            Challenge mode = GameDifficulty.Mode;
            int city = GameDifficulty.City;
            try
            {
                GameDifficulty.Mode = Challenge.Harsh; GameDifficulty.City = 4;
                Assert.Equal(1.2535f, GameDifficulty.DrainScale, 4);
                Assert.Equal(1.74f, GameDifficulty.PressureScale, 4);
                Assert.Equal(0.9f, GameDifficulty.OrbScale);
                Assert.Equal(1, GameDifficulty.ExtraShades);
                Assert.Equal(0.09, GameDifficulty.LampWearBonus, 6);
                GameDifficulty.Mode = Challenge.Gentle; GameDifficulty.City = 1;
                Assert.Equal(0.8f, GameDifficulty.DrainScale);
                Assert.Equal(1.2f, GameDifficulty.ResonanceScale);
                Assert.Equal(0.0, GameDifficulty.LampWearBonus);
                GameDifficulty.Mode = Challenge.Standard; GameDifficulty.City = 12;
                Assert.Equal(0.20, GameDifficulty.LampWearBonus);
                Assert.Equal(1f, GameDifficulty.OrbScale);
            }
            finally { GameDifficulty.Mode = mode; GameDifficulty.City = city; }
        }

        [Fact]
        public void MapStandsLinesAndPathsKeepToStreets()
        {
            CityMap.Build();
            Pt start = CityMap.CenterOf(CityMap.StartX, CityMap.StartZ);
            Assert.True(CityMap.CanStand(start.X, start.Z, 0.5f));
            // Point (3, 3) lies inside a building.
            Assert.False(CityMap.CanStand(3f, 3f, 0.5f));                 // a building
            CellRect wall = CityMap.Walls[0];
            Pt inWall = CityMap.CenterOf(wall.X0, wall.Z0);
            Assert.False(CityMap.CanStand(inWall.X, inWall.Z, 0.5f));
            // A wall cell blocks only the default check; passing `false` ignores it.
            Assert.True(CityMap.CanStand(inWall.X, inWall.Z, 0.5f, false));
            Assert.False(CityMap.LineClear(inWall.X - 9f, inWall.Z, inWall.X + 9f, inWall.Z));
            // The same line passes with no clearance and with walls ignored.
            Assert.True(CityMap.LineClear(inWall.X - 9f, inWall.Z, inWall.X + 9f, inWall.Z, 0f, false));

            // A route keeps to the streets; the first darkness wall is the only way across, so the
            // default search finds none there, and one that may break walls goes straight through.
            Pt hearth = CityMap.CenterOf(CityMap.Hearths[1].X, CityMap.Hearths[1].Z);
            List<Pt> route = CityMap.FindPath(start, hearth);
            Assert.True(CityMap.PathLength(route) > 100f);
            // Samples every 5% of each route segment, checking that every point lies on a road.
            for (int i = 1; i < route.Count; i++)
                for (float t = 0f; t <= 1f; t += 0.05f)
                    Assert.True(CityMap.IsRoad(route[i - 1].X + (route[i].X - route[i - 1].X) * t,
                        route[i - 1].Z + (route[i].Z - route[i - 1].Z) * t, true));
            Pt a = new Pt(inWall.X - 9f, inWall.Z), b = new Pt(inWall.X + 9f, inWall.Z);
            // Points 9 m either side of a wall cell: the default search finds no route across.
            Assert.Null(CityMap.FindPath(a, b));
            // With walls allowed, the route is under 20 m, close to the 18 m straight line.
            Assert.True(CityMap.PathLength(CityMap.FindPath(a, b, true, 80f)) < 20f);
            // A target far off the map gives no route.
            Assert.Null(CityMap.FindPath(start, new Pt(-500f, -500f)));
        }
    }
}
