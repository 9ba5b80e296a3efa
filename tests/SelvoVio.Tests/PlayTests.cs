/*
 * Plays the hero's basic jobs in classic runs and also supplies the helpers that `PlayMoreTests`
 * imports statically. Each test starts a run, places the hero with `Approach` beside a target
 * found by `Nearest`, acts through held keys or mouse buttons, and then checks both the world
 * state and the ledger totals read through `Booked`. Ledger totals are cumulative, so the tests
 * compare snapshots. Static settings changed by a test are restored in `finally`, so they cannot
 * leak into later tests.
 */
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using static SelvoVio.Tests.MenuTests;

namespace SelvoVio.Tests
{
    // The hero's jobs in a classic run started from the title, driven through the keys and the mouse.
    public class PlayTests
    {
        readonly ITestOutputHelper log;
        public PlayTests(ITestOutputHelper log) { this.log = log; }

        /// <summary>
        /// Formats a vector to one decimal per axis for failure messages.
        /// </summary>
        internal static string F(Vector3 v) { return v.x.ToString("0.0") + "," + v.y.ToString("0.0") + "," + v.z.ToString("0.0"); }

        // A standable spot whose body space holds nothing solid but the hero, enemies or survivors.
        internal static bool Free(GameRun run, Vector3 p)
        {
            // Uses the map's standing check with a 0.5 body radius first, before any physics
            // query.
            if (!CityMap.CanStand(p.x, p.z, 0.5f, true)) return false;
            // Probes a 0.42 sphere centred 0.9 above the feet, at body height. Trigger colliders,
            // the hero's own colliders, enemies and survivors don't count as blocking; any other
            // collider does.
            foreach (Collider c in Physics.OverlapSphere(p + Vector3.up * 0.9f, 0.42f))
                if (!c.isTrigger && !c.transform.IsChildOf(run.Gm.Player.transform) &&
                    c.GetComponentInParent<Enemy>() == null && c.GetComponentInParent<Survivor>() == null) return false;
            return true;
        }

        // As the smoke run's Approach: the first free spot dist from focus, going round from behind it, facing it.
        internal static void Approach(GameRun run, Vector3 focus, float dist)
        {
            // Fallback when no candidate is free: the spot directly behind the focus, at the
            // focus's own height.
            Vector3 stand = focus + Vector3.back * dist;
            for (int i = 0; i < 16; i++)
            {
                // Sixteen candidates at 22.5° steps. The first (a = 0) is directly behind on the
                // −z side, and the search sweeps round from there; the spot is placed 0.1 above
                // the ground.
                float a = i * Mathf.PI / 8f;
                Vector3 c = new Vector3(focus.x + Mathf.Sin(a) * dist, 0.1f, focus.z - Mathf.Cos(a) * dist);
                if (Free(run, c)) { stand = c; break; }
            }
            run.Face(stand, focus);
        }

        /// <summary>
        /// Linear scan by base-position distance. Ties keep the lamp found first, and if nothing
        /// matches the predicate the result is null.
        /// </summary>
        internal static Lamp Nearest(Vector3 me, System.Predicate<Lamp> which)
        {
            Lamp best = null;
            foreach (Lamp l in Lamp.All)
                if (which(l) && (best == null || Vector3.Distance(l.BasePos, me) < Vector3.Distance(best.BasePos, me))) best = l;
            return best;
        }

        /// <summary>
        /// Reads the economy's running total for one reason, on the income side when `income` is
        /// true and on the expense side otherwise.
        /// </summary>
        internal static double Booked(GameRun run, LightReason r, bool income) { return run.Gm.Economy.Amount(r, income); }

        [Fact]
        public void WasdWalksAlongTheHeadingAndTheMouseTurnsAndTiltsWithYInversion()
        {
            using (var run = new GameRun())
            {
                run.StartClassic();
                PlayerController pl = run.Gm.Player;
                // Heading 0 faces +z, so W should move along z and D along x.
                pl.TeleportTo(LevelBuilder.StartPos, 0f);
                run.Frames(2);
                Vector3 from = pl.transform.position;
                run.Hold(KeyCode.W, 0.8f);
                Vector3 walked = pl.transform.position - from;
                // 0.8 s of W must cover 2.5–3.6 m forward with under 0.3 m of sideways drift.
                Assert.True(walked.z > 2.5f && walked.z < 3.6f && Mathf.Abs(walked.x) < 0.3f, "W " + F(walked));
                from = pl.transform.position;
                run.Hold(KeyCode.D, 0.5f);
                walked = pl.transform.position - from;
                Assert.True(walked.x > 1.5f && Mathf.Abs(walked.z) < 0.3f, "D " + F(walked));

                // Mouse X turns the body; then W walks the new way.
                pl.TeleportTo(LevelBuilder.StartPos, 0f);
                // Dividing 90 by the sensitivity gives a mouse delta that should turn the body
                // exactly 90°, so the next W walks along +x.
                Host.Look(90f / pl.MouseSens, 0f);
                run.Frames(2);
                Assert.InRange(pl.transform.eulerAngles.y, 89f, 91f);
                from = pl.transform.position;
                run.Hold(KeyCode.W, 0.5f);
                walked = pl.transform.position - from;
                Assert.True(walked.x > 1.5f && Mathf.Abs(walked.z) < 0.3f, "turned W " + F(walked));

                // Mouse Y up looks up; with InvertY the same move looks down.
                try
                {
                    pl.TeleportTo(LevelBuilder.StartPos, 0f);
                    Host.Look(0f, 10f);
                    run.Frames(2);
                    // The camera's forward y is positive when looking up and negative when looking
                    // down. The teleport before each look resets the tilt.
                    float up = pl.Cam.transform.forward.y;
                    pl.TeleportTo(LevelBuilder.StartPos, 0f);
                    GameSettings.InvertY = true;
                    Host.Look(0f, 10f);
                    run.Frames(2);
                    float inverted = pl.Cam.transform.forward.y;
                    Assert.True(up > 0.3f && inverted < -0.3f, "up " + up + ", inverted " + inverted);
                }
                finally { GameSettings.InvertY = false; }
            }
        }

        [Fact]
        public void HoldingEAtALampBooksItsLightAsLampIncomeAndDimsItButAHearthRefuses()
        {
            using (var run = new GameRun())
            {
                run.StartClassic();
                GameManager gm = run.Gm;
                // Only an ordinary, lit lamp over 80% charged qualifies, so the full-lamp
                // efficiency of close to 1 applies.
                Lamp lamp = Nearest(gm.Player.transform.position, l => !l.IsHearth && !l.IsDecoy && !l.Dead && l.Charge > 0.8f);
                gm.Hero.SetLife(35f, LightReason.Debug);
                Approach(run, lamp.FocusPoint, 2.1f);
                Assert.Equal(FocusKind.Lamp, gm.Player.FocusType);
                float charge = lamp.Charge;
                run.Hold(KeyCode.E, 0.7f);
                Assert.True(Shows("[E] вдох (держать)"));
                double took = Booked(run, LightReason.Lamp, true);
                // What the lamp lost, converted from a charge fraction into light units.
                float drawn = (charge - lamp.Charge) * GameConfig.LampCapacity;
                log.WriteLine("took " + took + " drawn " + drawn + " life " + gm.Hero.Life);
                // 14 a second for 0.7 s, given at the lamp's efficiency (a near full lamp gives nearly all).
                Assert.InRange(drawn, 9f, 10.5f);
                // Income is at most what was drawn and at least 85% of it, the efficiency of a
                // lamp that is nearly full.
                Assert.InRange(took, drawn * 0.85, drawn + 0.01);
                Assert.True(gm.Hero.Life > 35f + (float)took - 2f);

                // A nearly spent lamp gives less of what it loses, a hero low on light a third more;
                // drunk dry, it goes out and gives no more.
                lamp.Charge = 0.2f;
                gm.Hero.SetLife(20f, LightReason.Debug);
                run.Hold(KeyCode.E, 0.3f);
                double low = Booked(run, LightReason.Lamp, true) - took;
                double before = took;
                drawn = (0.2f - lamp.Charge) * GameConfig.LampCapacity;
                // Expected efficiency: 20% of the way from `InhaleEffMin` to 1 for a 0.2 charge,
                // times `LowLifeBonus` for low life. For example, if `InhaleEffMin` were 0.5 and
                // the bonus 1.33, this would give 0.6 × 1.33 ≈ 0.8.
                float eff = Mathf.Lerp(GameConfig.InhaleEffMin, 1f, 0.2f) * GameConfig.LowLifeBonus;
                log.WriteLine("low " + low + " drawn " + drawn + " eff " + eff);
                // Income falls just under drawn × eff, with 0.05 of slack for the efficiency
                // falling as the lamp empties.
                Assert.InRange(low, drawn * (eff - 0.05f), drawn * eff);
                run.Hold(KeyCode.E, 0.6f);
                Assert.True(lamp.Dead);
                Assert.Equal(0f, lamp.Charge);
                Assert.True(Shows("Лампа погасла"));
                took = Booked(run, LightReason.Lamp, true);
                // Everything drained from a 0.2 charge can yield no more than 0.2 × capacity ×
                // eff.
                Assert.True(took - before <= 0.2f * GameConfig.LampCapacity * eff);
                run.Hold(KeyCode.E, 0.3f);
                // Holding E at a dead lamp adds nothing.
                Assert.Equal(took, Booked(run, LightReason.Lamp, true));

                Lamp hearth = Nearest(gm.Player.transform.position, l => l.IsHearth);
                Approach(run, hearth.FocusPoint, 2f);
                Assert.Equal(FocusKind.Lamp, gm.Player.FocusType);
                run.Hold(KeyCode.E, 0.5f);
                Assert.True(Shows("Очаг общий: его не выпить"));
                Assert.Equal(took, Booked(run, LightReason.Lamp, true));
                // The hearth is untouched, with its charge still full.
                Assert.Equal(1f, hearth.Charge);
            }
        }

        [Fact]
        public void HoldingFAtADeadLampBooksFeedLampAndLightsItAgain()
        {
            using (var run = new GameRun())
            {
                run.StartClassic();
                GameManager gm = run.Gm;
                // The nearest ordinary lamp that is already dead.
                Lamp lamp = Nearest(gm.Player.transform.position, l => !l.IsHearth && !l.IsDecoy && l.Dead);
                int left = gm.LampsLeft();
                gm.Hero.SetLife(80f, LightReason.Debug);
                Approach(run, lamp.FocusPoint, 2.1f);
                Assert.Equal(FocusKind.Lamp, gm.Player.FocusType);
                Assert.True(Shows("[F] выдох: зажечь лампу (держать)"));
                run.Hold(KeyCode.F, 1f);
                double given = Booked(run, LightReason.FeedLamp, false);
                // One second of exhaling gives about 12.
                Assert.InRange(given, 11.5, 12.5);
                Assert.False(lamp.Dead);
                // Expected charge: the light given, times `ExhaleLampEff`, divided by
                // `LampCapacity`, as a fraction.
                float fed = (float)given * GameConfig.ExhaleLampEff / GameConfig.LampCapacity;
                Assert.InRange(lamp.Charge, fed - 0.01f, fed + 0.01f);
                Assert.True(lamp.LightRadius > 0f);
                // Relighting one lamp raises the count of lamps left by exactly one.
                Assert.Equal(left + 1, gm.LampsLeft());
            }
        }

        [Fact]
        public void InhalingADecoyDrainsAndBurstsItIntoShadesWhileAFlashOrABeamUnmasksIt()
        {
            using (var run = new GameRun())
            {
                run.StartClassic();
                GameManager gm = run.Gm;
                Lamp decoy = Nearest(gm.Player.transform.position, l => l.IsDecoy);
                gm.Hero.SetLife(80f, LightReason.Debug);
                Approach(run, decoy.FocusPoint, 2.1f);
                // Enemies are cleared before acting, so every shade counted later comes from the
                // burst.
                Enemy.ClearAll();
                run.Frames(1);
                Assert.Equal(FocusKind.Lamp, gm.Player.FocusType);
                run.Hold(KeyCode.E, 1.6f);
                Assert.True(decoy.Dead);
                Assert.True(Shows("Это был Блуждающий огонь!"));
                // The drained light is booked as a Decoy expense of 22–27, and nothing as lamp
                // income.
                Assert.InRange(Booked(run, LightReason.Decoy, false), 22.0, 27.0);
                Assert.Equal(0.0, Booked(run, LightReason.Lamp, true));
                int shades = 0;
                foreach (Enemy e in Enemy.All)
                    if (e.Kind == EnemyKind.Shade && Vector3.Distance(e.transform.position, decoy.BasePos) < 5f) shades++;
                // The burst puts exactly three shades within 5 m of the decoy.
                Assert.Equal(3, shades);

                // Lit again (as a respawn leaves it), the flash shows it for what it is: no shades.
                Enemy.ClearAll();
                // Relights the decoy as if on respawn, so it can be unmasked a second time.
                decoy.ResetToInitial();
                run.Frames(1);
                // The right button, held for two frames, triggers the flash.
                Host.SetMouseButton(1, true);
                run.Frames(2);
                Host.SetMouseButton(1, false);
                run.Seconds(0.6f);
                Assert.True(decoy.Dead);
                Assert.True(Shows("Блуждающий огонь рассеялся"));
                Assert.Empty(Enemy.All);

                // And so does a shot of the beam at its light, once the flash is over.
                decoy.ResetToInitial();
                // Waits one second so the flash has ended; the beam alone must then unmask the
                // decoy.
                run.Seconds(1f);
                run.Face(gm.Player.transform.position, decoy.LightPosition);
                // The left button, aimed at the decoy's light, fires the beam.
                Host.SetMouseButton(0, true);
                run.Frames(2);
                Host.SetMouseButton(0, false);
                run.Seconds(0.5f);
                Assert.True(decoy.Dead);
                Assert.Empty(Enemy.All);
            }
        }

        [Fact]
        public void HoldingFWakesASleeperWhoFollowsAndHealsHerWhenHurt()
        {
            using (var run = new GameRun())
            {
                run.StartClassic();
                GameManager gm = run.Gm;
                Survivor sv = Survivor.All[0];
                // Picks the sleeper nearest to the hero.
                foreach (Survivor s in Survivor.All)
                    if (Vector3.Distance(s.transform.position, gm.Player.transform.position) < Vector3.Distance(sv.transform.position, gm.Player.transform.position)) sv = s;
                Approach(run, sv.FocusPoint, 2f);
                Assert.Equal(FocusKind.Sleeper, gm.Player.FocusType);

                // Too little light to give: nothing happens.
                gm.Hero.SetLife(2.5f, LightReason.Debug);
                run.Hold(KeyCode.F, 0.5f);
                Assert.True(sv.IsAsleep);
                Assert.Equal(0.0, Booked(run, LightReason.Wake, false));

                gm.Hero.SetLife(90f, LightReason.Debug);
                run.Hold(KeyCode.F, 1.4f);
                Assert.True(sv.IsAwake);
                Assert.Equal(1, gm.SurvivorsWoken);
                // Waking costs about 12, spent over 1.4 s of holding.
                Assert.InRange(Booked(run, LightReason.Wake, false), 11.5, 12.5);
                Assert.True(Shows("Огонёк разгорелся: ещё один спасённый"));

                // Hurt, she takes the hero's light at two health a unit.
                sv.Health = 60f;
                run.Frames(2);
                // Setting her health to 60 turns the focus from sleeper to hurt survivor.
                Assert.Equal(FocusKind.Hurt, gm.Player.FocusType);
                double healed = Booked(run, LightReason.Heal, false);
                run.Hold(KeyCode.F, 1f);
                double heal = Booked(run, LightReason.Heal, false) - healed;
                log.WriteLine("heal " + heal + " health " + sv.Health);
                Assert.InRange(heal, 7.5, 8.5);
                // Each light unit heals two health: about 8 light gives about 16 health, with ±1
                // of slack.
                Assert.InRange(sv.Health, 60f + (float)heal * 2f - 1f, 60f + (float)heal * 2f + 1f);

                // The hero moves off; she comes after him and warms him on the way.
                Vector3 start = sv.transform.position;
                Vector3 away = gm.Player.transform.position;
                // Searches 32 directions, 11.25° apart, for a free spot 10 m from her that she can
                // reach in a straight line, so following is not blocked by the map.
                for (int i = 0; i < 32; i++)
                {
                    float a = i * Mathf.PI / 16f;
                    Vector3 c = start + new Vector3(Mathf.Sin(a) * 10f, 0f, Mathf.Cos(a) * 10f);
                    if (Free(run, c) && CityMap.LineClear(start.x, start.z, c.x, c.z, 0.5f, true)) { away = c; break; }
                }
                gm.Player.TeleportTo(new Vector3(away.x, 0.1f, away.z), 0f);
                run.Seconds(3f);
                float gap = Vector3.Distance(sv.transform.position, gm.Player.transform.position);
                log.WriteLine("moved " + Vector3.Distance(sv.transform.position, start) + " gap " + gap + " resonance " + Booked(run, LightReason.Resonance, true));
                Assert.True(sv.IsAwake);
                Assert.True(Vector3.Distance(sv.transform.position, start) > 5f);
                // After 3 s she has moved more than 5 m and is within 4.5 m of the hero.
                Assert.True(gap < 4.5f, "gap " + gap);
                // Her warmth on the way is booked as Resonance income.
                Assert.True(Booked(run, LightReason.Resonance, true) > 0.3);
            }
        }
    }
}
