/*
 * Drives full classic runs through simulated keys, mouse wheel and frame steps, and checks the
 * outcome by reading the economy ledger through `Booked` and the hero's and objects' state. Each
 * test starts a fresh `GameRun` inside `using`, so the run is torn down even when an assert fails.
 * Light is usually pinned first with `SetLife(…, LightReason.Debug)`, which gives each check a
 * known starting amount. Standing spots come from `Approach` and `Nearest`, and light totals come
 * from `Booked`, all defined in `PlayTests`. Each measured amount is a difference of cumulative
 * ledger totals taken before and after a timed stretch.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using static SelvoVio.Tests.MenuTests;
using static SelvoVio.Tests.PlayTests;

namespace SelvoVio.Tests
{
    // More of the hero's jobs in a classic run: orbs, pizza, the flame's cover and aura, the guide, the generator.
    public class PlayMoreTests
    {
        /// <summary>
        /// Output sink for the measured numbers, so a failing range can be compared against what
        /// was actually seen.
        /// </summary>
        readonly ITestOutputHelper log;
        public PlayMoreTests(ITestOutputHelper log) { this.log = log; }

        [Fact]
        public void AnOrbIsTakenWithEOrDrawnInNearbyAsOrbIncomeButNotAtFullLightAndFadesAfterForty()
        {
            using (var run = new GameRun())
            {
                run.StartClassic();
                GameManager gm = run.Gm;
                PlayerController pl = gm.Player;
                // Fifty is well below full light, so the orb can be taken; at full light it would
                // be refused, as the last section shows.
                gm.Hero.SetLife(50f, LightReason.Debug);
                Vector3 at = LevelBuilder.StartPos;
                // Spawned 2.8 m straight ahead of the start, which is close enough to focus but
                // outside the magnet pull, so only E takes it.
                LightOrb ahead = LightOrb.Spawn(new Vector3(at.x, 0f, at.z + 2.8f), 10f);
                run.Face(at, ahead.transform.position);
                Assert.Equal(FocusKind.Orb, pl.FocusType);
                Assert.False(ahead.Collected);
                Assert.True(Shows("[E] вдохнуть освобождённый свет"));
                run.Hold(KeyCode.E, 0.1f);
                Assert.True(ahead.Collected);
                // The orb is marked collected at once, but it stays in `LightOrb.All` until this
                // second has passed.
                run.Seconds(1f);
                Assert.DoesNotContain(ahead, LightOrb.All);
                // The ledger total is cumulative, so this is exactly the first orb's 10.
                Assert.Equal(10.0, Booked(run, LightReason.Orb, true), 3);

                // Walked up to within the magnet radius, an orb flies in by itself.
                LightOrb further = LightOrb.Spawn(new Vector3(at.x, 0f, at.z + 4.5f), 6f);
                // Half a second of walking is not yet inside the magnet radius; the further 0.3 s
                // is. Together they place the magnet edge between those two distances.
                run.Hold(KeyCode.W, 0.5f);
                Assert.False(further.Collected);
                run.Hold(KeyCode.W, 0.3f);
                run.Seconds(0.5f);
                Assert.DoesNotContain(further, LightOrb.All);
                // 10 from the first orb plus 6 from this one gives 16.
                Assert.Equal(16.0, Booked(run, LightReason.Orb, true), 3);

                // At full light (kept full by the hearth) it stays where it is, and fades after 40 s.
                Lamp hearth = Nearest(pl.transform.position, l => l.IsHearth);
                // Standing in the hearth keeps life at the maximum for the rest of the test, so
                // the "full light" state can't drain away during the long wait.
                Approach(run, hearth.FocusPoint, 3f);
                gm.Hero.SetLife(GameConfig.MaxLight, LightReason.Debug);
                Vector3 fwd = pl.transform.forward;
                // Spawned 1.2 m in front of the hero and slightly low, so it is within reach and
                // in focus.
                LightOrb full = LightOrb.Spawn(pl.transform.position + new Vector3(fwd.x, -0.1f, fwd.z) * 1.2f, 6f);
                run.Face(pl.transform.position, full.transform.position);
                // Holding E for a full second shows that a sustained attempt is refused too, not
                // just a single press.
                run.Hold(KeyCode.E, 1f);
                Assert.True(gm.Dir.InHearth);
                Assert.Equal(FocusKind.Orb, pl.FocusType);
                Assert.True(Shows("Свет полон"));
                Assert.False(full.Collected);
                // The orb has now existed about 39.5 s (1 s of holding plus 38.5 s), so it must
                // still be present. One more second takes it to about 40.5 s, past the 40 s fade.
                run.Seconds(38.5f);
                Assert.Contains(full, LightOrb.All);
                run.Seconds(1f);
                Assert.DoesNotContain(full, LightOrb.All);
                // Unity's overloaded `==` reports a destroyed object as null, so this confirms the
                // orb was destroyed and not just removed from the list.
                Assert.True(full == null);
                // Still 16: an orb that fades is not booked as income.
                Assert.Equal(16.0, Booked(run, LightReason.Orb, true), 3);
            }
        }

        [Fact]
        public void EEatsAPizzaInThreeBitesForExactly24LightButNotNearFullLight()
        {
            using (var run = new GameRun())
            {
                run.StartClassic();
                GameManager gm = run.Gm;
                // A copy sorted by distance from the hero. The nearest pizza is kept untouched for
                // the real eating check, and the second nearest is used for the refusal.
                var pizzas = new List<Pizza>(Pizza.All);
                Vector3 me = gm.Player.transform.position;
                pizzas.Sort((a, b) => Vector3.Distance(a.transform.position, me).CompareTo(Vector3.Distance(b.transform.position, me)));

                // 99.9 counts as "near full", so E is refused even though the light is not exactly
                // at the maximum.
                gm.Hero.SetLife(99.9f, LightReason.Debug);
                Approach(run, pizzas[1].FocusPoint, 2f);
                Assert.Equal(FocusKind.Pizza, gm.Player.FocusType);
                run.Press(KeyCode.E);
                Assert.True(Shows("Свет полон: пицца подождёт"));
                run.Seconds(0.5f);
                // Checked after half a second, which shows the refusal did not start a delayed
                // eat.
                Assert.False(pizzas[1].Taken);

                Pizza pizza = pizzas[0];
                gm.Hero.SetLife(40f, LightReason.Debug);
                Approach(run, pizza.FocusPoint, 2f);
                Assert.Equal(FocusKind.Pizza, gm.Player.FocusType);
                Assert.True(Shows("[E] съесть пиццу"));
                run.Press(KeyCode.E);
                Assert.True(pizza.Taken);
                // One bite is done 0.8 s after the press, and all three are done by 2.0 s, which
                // bounds the bite pace.
                run.Seconds(0.8f);
                Assert.Equal(1, pizza.BitesDone);
                run.Seconds(1.2f);
                Assert.True(pizza.Finished);
                Assert.Equal(3, pizza.BitesDone);
                // 24 over three bites is 8 a bite.
                Assert.Equal(24.0, Booked(run, LightReason.Pizza, true), 2);
                // Life must end above 60. Of the 64 that 40 + 24 would give, at most 4 may be lost
                // to the ordinary drain during the two seconds of eating.
                Assert.True(gm.Hero.Life > 40f + 24f - 4f);
            }
        }

        [Fact]
        public void QCoversTheFlameToACheapEmberAndTheWheelWidensTheAuraAtTheSquareOfItsCost()
        {
            using (var run = new GameRun())
            {
                run.StartClassic();
                GameManager gm = run.Gm;
                HeroLight hero = gm.Hero;
                hero.SetLife(80f, LightReason.Debug);
                // Two frames let the hero settle, so the starting ledger snapshot is not taken
                // mid-transition.
                run.Frames(2);
                Assert.False(gm.Dir.InHearth);
                double aura = Booked(run, LightReason.Aura, false), smolder = Booked(run, LightReason.Smolder, false);
                run.Seconds(1f);
                // Aura cost per second with the flame open at the starting aura.
                double open = Booked(run, LightReason.Aura, false) - aura;
                float openRadius = hero.LightRadius;

                Host.SetKey(KeyCode.Q, true);
                // Thirty frames give the cover time to take full effect before its one-second cost
                // is measured.
                run.Frames(30);
                aura = Booked(run, LightReason.Aura, false);
                run.Seconds(1f);
                double covered = Booked(run, LightReason.Aura, false) - aura;
                Assert.True(hero.Covered);
                // Covered, the lit radius falls below 2, far smaller than the open radius.
                Assert.True(hero.LightRadius < 2f, "covered radius " + hero.LightRadius);
                // The wheel does nothing under cover.
                Host.Scroll(1f);
                run.Frames(2);
                // The scroll is ignored while covered, so the target stays at `AuraStart`.
                Assert.Equal(GameConfig.AuraStart, hero.AuraTarget);
                Host.SetKey(KeyCode.Q, false);
                run.Frames(2);
                Assert.False(hero.Covered);

                for (int i = 0; i < 3; i++) { Host.Scroll(1f); run.Frames(2); }
                // Three notches add 1.8 in total, 0.6 per notch.
                Assert.Equal(GameConfig.AuraStart + 1.8f, hero.AuraTarget, 3);
                aura = Booked(run, LightReason.Aura, false);
                run.Seconds(1f);
                double wide = Booked(run, LightReason.Aura, false) - aura;
                log.WriteLine("open " + open + " covered " + covered + " wide " + wide + " radius " + openRadius + " -> " + hero.LightRadius);
                float k = GameConfig.AuraCostK;
                // Aura cost per second is `AuraCostK` times the aura squared, within 3%. The open
                // check against 25 (5 squared) and the wide check against 6.8 squared (5 + 1.8)
                // are consistent only with an `AuraStart` of 5.
                Assert.InRange(open, k * 25f * 0.97f, k * 25f * 1.03f);
                // The covered cost is bounded by 1.2 squared (1.44), scaled by `CoverCostMul`,
                // with 10% slack. Zero is allowed as the lower end.
                Assert.InRange(covered, 0.0, k * 1.44f * GameConfig.CoverCostMul * 1.1f);
                Assert.InRange(wide, k * 6.8f * 6.8f * 0.97f, k * 6.8f * 6.8f * 1.03f);
                Assert.True(hero.LightRadius > openRadius + 1f);
                // The ember smoulders the same under all three.
                Assert.InRange(Booked(run, LightReason.Smolder, false) - smolder, 0.24 * 3.5, 0.24 * 4.1);

                // Eight notches down from 6.8 drive the target to the floor, and the check expects
                // it to sit exactly at `AuraMin`.
                for (int i = 0; i < 8; i++) { Host.Scroll(-1f); run.Frames(2); }
                Assert.Equal(GameConfig.AuraMin, hero.AuraTarget, 3);
            }
        }

        /// <summary>
        /// Route length from a point to the bus door. It uses the wall-crossing search from the map
        /// test, so the distance exists even where a darkness wall blocks the streets.
        /// </summary>
        static float WayToBus(Vector3 from)
        {
            Vector3 door = Bus.Instance.DoorPos;
            return CityMap.PathLength(CityMap.FindPath(new Pt(from.x, from.z), new Pt(door.x, door.z), true, 80f));
        }

        [Fact]
        public void GCastsTheGuideFreeFirstThenRestsAndCostsAndItLeadsTowardTheBus()
        {
            using (var run = new GameRun())
            {
                run.StartClassic();
                GameManager gm = run.Gm;
                run.Press(KeyCode.G);
                Assert.True(GuideWisp.IsActive);
                Assert.True(GuideWisp.PlayerActivated);
                Assert.True(Shows("Проводник показывает путь к автобусу"));
                // The first cast books nothing, yet it still starts the full cooldown below.
                Assert.Equal(0.0, Booked(run, LightReason.Guide, false));
                Assert.InRange(GuideWisp.CooldownLeft, GameConfig.GuideCooldown - 0.1f, GameConfig.GuideCooldown);

                float heroWay = WayToBus(gm.Player.transform.position);
                run.Seconds(3f);
                // The wisp's position is measured along the same route, so the difference is how
                // far ahead of the hero the wisp is on the way to the bus.
                float wispWay = WayToBus(GuideWisp.Instance.LightPosition);
                log.WriteLine("hero " + heroWay + " wisp " + wispWay);
                // It goes ahead, and waits 15 m on for the hero.
                Assert.InRange(heroWay - wispWay, 12f, 17f);

                // Asked again while it leads, or while it rests after going out, it says so and costs nothing.
                run.Seconds(4.6f);
                // At about 7.6 s in, the wisp is still leading, so this press is answered with
                // "already leading" instead of a new cast.
                run.Press(KeyCode.G);
                Assert.True(Shows("Проводник уже ведёт тебя"));
                // Putting the wisp out while the cooldown keeps running makes the next press hit
                // the resting branch.
                GuideWisp.CancelActive();
                run.Frames(1);
                run.Press(KeyCode.G);
                Assert.True(Shows("Проводник отдыхает: "));
                Assert.False(GuideWisp.IsActive);
                Assert.Equal(0.0, Booked(run, LightReason.Guide, false));

                // Rested: it needs its cost and three more, then costs 8 and rests again.
                run.Seconds(GuideWisp.CooldownLeft + 0.1f);
                // `GuideCost` plus 2 is one short of the required `GuideCost` plus 3, so the cast
                // is refused. A refusal leaves the cooldown at zero.
                gm.Hero.SetLife(GameConfig.GuideCost + 2f, LightReason.Debug);
                run.Press(KeyCode.G);
                Assert.True(Shows("Мало света для Проводника"));
                Assert.False(GuideWisp.IsActive);
                Assert.Equal(0f, GuideWisp.CooldownLeft);
                gm.Hero.SetLife(50f, LightReason.Debug);
                // One frame lets the new life value register before the next press.
                run.Frames(1);
                run.Press(KeyCode.G);
                Assert.True(GuideWisp.IsActive);
                // Only this paid cast is booked: the earlier free cast and the refusals added
                // nothing.
                Assert.Equal(GameConfig.GuideCost, Booked(run, LightReason.Guide, false), 3);
                Assert.True(GuideWisp.CooldownLeft > GameConfig.GuideCooldown - 0.1f);
            }
        }

        [Fact]
        public void HoldingFAtTheGeneratorStartsItAndItRelightsTheDeadLampsAroundIt()
        {
            using (var run = new GameRun())
            {
                run.StartClassic();
                GameManager gm = run.Gm;
                Generator gen = Generator.All[0];
                var near = new List<Lamp>();
                var far = new List<Lamp>();
                // Hearths, decoys and lit lamps are skipped. Each dead lamp is sorted by its
                // ground-plane distance to the generator, `Reach` or less counting as near, so
                // that only near lamps are expected to relight.
                foreach (Lamp l in Lamp.All)
                {
                    if (l.IsHearth || l.IsDecoy || !l.Dead) continue;
                    Vector3 d = l.BasePos - gen.BasePos;
                    (new Vector2(d.x, d.z).magnitude <= Generator.Reach ? near : far).Add(l);
                }
                log.WriteLine("dead near " + near.Count + " far " + far.Count);
                // The test means something only if at least one dead lamp lies within reach.
                Assert.NotEmpty(near);

                gm.Hero.SetLife(60f, LightReason.Debug);
                Approach(run, gen.FocusPoint, 2.2f);
                Assert.Equal(FocusKind.Generator, gm.Player.FocusType);
                run.Hold(KeyCode.F, 1f);
                Assert.True(Shows("[F] выдох: запустить генератор (держать)"));
                Assert.False(gen.Running);
                // After 1 s of holding, the charge is about 12, so the feed rate is about 12 a
                // second.
                Assert.InRange(gen.Charge, 11.8f, 12.2f);
                run.Hold(KeyCode.F, 1.5f);
                Assert.True(gen.Running);
                // The total fed must reach `Need`. Overshoot up to 0.25 is allowed for the frame
                // on which the generator starts.
                Assert.InRange(Booked(run, LightReason.FeedGenerator, false), Generator.Need - 0.01, Generator.Need + 0.25);
                // The message carries the count of relit lamps, which must equal the count of near
                // dead lamps found above.
                Assert.True(Shows("Генератор запущен: вокруг зажглись огни (" + near.Count + ")"));
                foreach (Lamp l in near) Assert.False(l.Dead);
                foreach (Lamp l in far) Assert.True(l.Dead);

                // Running, it takes no more light.
                double given = Booked(run, LightReason.FeedGenerator, false);
                run.Hold(KeyCode.F, 0.5f);
                // Once running, further holding of F must not move the feed total at all.
                Assert.Equal(given, Booked(run, LightReason.FeedGenerator, false));
            }
        }
        /// <summary>
        /// A single E tap: pressed for one frame, then released for one. The focus tests use it to
        /// act exactly once, rather than holding across a focus change.
        /// </summary>
        static void TapE(GameRun run)
        {
            Host.SetKey(KeyCode.E, true);
            run.Frames(1);
            Host.SetKey(KeyCode.E, false);
            run.Frames(1);
        }

        [Fact]
        public void FocusTakesWhatIsUnderTheGazeHoldsItAgainstASlightlyBetterOneAndNeverWhatIsBehind()
        {
            using (var run = new GameRun())
            {
                run.StartClassic();
                GameManager gm = run.Gm;
                gm.Hero.SetLife(50f, LightReason.Debug);
                Vector3 at = LevelBuilder.StartPos;
                // Two orbs 2.4 m apart, both 2.6 m ahead of the start. Looking at one or the other
                // is enough to choose between them.
                LightOrb left = LightOrb.Spawn(new Vector3(at.x - 1.2f, 0f, at.z + 2.6f), 6f);
                LightOrb right = LightOrb.Spawn(new Vector3(at.x + 1.2f, 0f, at.z + 2.6f), 6f);
                run.Face(at, left.transform.position);
                Assert.Equal(FocusKind.Orb, gm.Player.FocusType);
                // The gaze a little nearer the right one: the left one, already held, keeps the focus.
                run.Face(at, Vector3.Lerp(left.transform.position, right.transform.position, 0.55f));
                TapE(run);
                Assert.True(left.Collected);
                Assert.False(right.Collected);

                // Clearly nearer the other one, the focus moves to it.
                LightOrb again = LightOrb.Spawn(new Vector3(at.x - 1.2f, 0f, at.z + 2.6f), 6f);
                run.Face(at, again.transform.position);
                // Lerp at 0.8 aims clearly nearer the right orb, which passes the margin, so focus
                // switches to it.
                run.Face(at, Vector3.Lerp(again.transform.position, right.transform.position, 0.8f));
                TapE(run);
                Assert.True(right.Collected);
                Assert.False(again.Collected);

                // Behind the hero and beyond arm's length, nothing is in focus and nothing is offered.
                run.Face(at, at + new Vector3(0f, 1.5f, -5f));
                Assert.Equal(FocusKind.None, gm.Player.FocusType);
                Assert.False(Shows("[E]"));
                TapE(run);
                // The tap does nothing without a focus.
                Assert.False(again.Collected);
            }
        }

        [Fact]
        public void AHearthStopsTheDrainAndRefillsAndRunningDryStartsTheLastBreathWhereNoLightComesIn()
        {
            using (var run = new GameRun())
            {
                run.StartClassic();
                GameManager gm = run.Gm;
                HeroLight hero = gm.Hero;
                Lamp hearth = Nearest(gm.Player.transform.position, l => l.IsHearth);
                // Three metres from the hearth's focus point is inside the hearth area, and the
                // check one frame later confirms it.
                Approach(run, hearth.FocusPoint, 3f);
                hero.SetLife(50f, LightReason.Debug);
                run.Frames(1);
                Assert.True(gm.Dir.InHearth);
                double smolder = Booked(run, LightReason.Smolder, false), aura = Booked(run, LightReason.Aura, false);
                run.Seconds(2f);
                // Inside the hearth both drains stop entirely, so the smoulder and aura totals
                // must be unchanged after 2 s.
                Assert.Equal(smolder, Booked(run, LightReason.Smolder, false));
                Assert.Equal(aura, Booked(run, LightReason.Aura, false));
                // The hearth refills at 0.3 a second, so 2 s gives 0.6 ± 0.02 and life ends at
                // about 50.6.
                Assert.InRange(Booked(run, LightReason.Hearth, true), 2 * 0.3 - 0.02, 2 * 0.3 + 0.02);
                Assert.InRange(hero.Life, 50.55f, 50.65f);

                // Out of it the light drains again, and once it runs dry the last breath begins.
                gm.Player.TeleportTo(LevelBuilder.StartPos, 0f);
                // Back at the start, outside any hearth, 0.5 light runs out within the 0.6 s wait.
                hero.SetLife(0.5f, LightReason.Debug);
                run.Seconds(0.6f);
                Assert.False(gm.Dir.InHearth);
                Assert.True(Booked(run, LightReason.Smolder, false) > smolder);
                Assert.True(hero.InLastBreath);
                Assert.Equal(0f, hero.Life);
                Assert.True(Shows("Свет гаснет… последний вздох"));
                Assert.True(Shows("ПОСЛЕДНИЙ ВЗДОХ"));
                // An orb at hand stays put, and a gain is refused.
                LightOrb orb = LightOrb.Spawn(gm.Player.transform.position + new Vector3(1f, -0.1f, 0f), 6f);
                run.Seconds(1f);
                Assert.False(orb.Collected);
                hero.Gain(10f, LightReason.Other);
                Assert.Equal(0f, hero.Life);
                // Running dry does not end the run by itself; the state stays `Playing` during the
                // last breath.
                Assert.Equal(GameState.Playing, gm.State);
            }
        }
    }
}
