/*
 * Runs classic fights from the player's side: each test places the hero with Face, presses mouse
 * buttons and keys through Host, then checks the ledger by LightReason together with the world's
 * walls, seals, enemies and checkpoints. The static helpers are shared with RunEndTests. Shown
 * scans the last frame's drawn text, Around finds a free standing spot on a circle, HoldMouse
 * holds a button for a span of game time, and Hearth ranks the hearth lamps by progress.
 */
using UnityEngine;
using Xunit;

namespace SelvoVio.Tests
{
    // A run's fights played from the title menu through the player's input: the beam and the flash,
    // a vault's mirror and lens, and the hearths.
    public class RunTests
    {
        // Some text drawn in the last frame contains this.
        internal static bool Shown(string part)
        {
            // Substring match over every drawn text, so a hint that carries a live number still
            // matches on its fixed part.
            foreach (string t in Host.ScreenText) if (t.Contains(part)) return true;
            return false;
        }

        // A spot dist from focus where the hero can stand, tried round the circle as the smoke run
        // does.
        internal static Vector3 Around(Vector3 focus, float dist)
        {
            // Sixteen angles, 22.5 degrees apart, starting on the −z side of focus (angle 0 gives
            // z − dist) and turning toward +x.
            for (int i = 0; i < 16; i++)
            {
                float a = i * Mathf.PI / 8f;
                var p = new Vector3(focus.x + Mathf.Sin(a) * dist, 0.1f, focus.z - Mathf.Cos(a) * dist);
                // A spot must pass the map's stand check at radius 0.5, and its 0.42 sphere at 0.9
                // m height must touch no solid collider other than the player's own.
                if (!CityMap.CanStand(p.x, p.z, 0.5f, true)) continue;
                bool blocked = false;
                foreach (Collider c in Physics.OverlapSphere(p + Vector3.up * 0.9f, 0.42f))
                    if (!c.isTrigger && c.GetComponentInParent<PlayerController>() == null) blocked = true;
                if (!blocked) return p;
            }
            // When all sixteen spots fail, the helper throws instead of placing the hero inside
            // something.
            throw new System.InvalidOperationException("no room to stand near the target");
        }

        internal static void HoldMouse(GameRun run, int button, float seconds)
        {
            // The button stays down for the given seconds of game time and is released afterwards.
            // The tests use 0 for the left button and 1 for the right.
            Host.SetMouseButton(button, true);
            run.Seconds(seconds);
            Host.SetMouseButton(button, false);
        }

        internal static Lamp Hearth(int progressRank)
        {
            var hearths = new System.Collections.Generic.List<Lamp>();
            foreach (Lamp l in Lamp.All) if (l.IsHearth) hearths.Add(l);
            // Sorted by progress in ascending order, so rank 0 is the hearth with the lowest
            // progress. A rank past the end throws.
            hearths.Sort((a, b) => a.Progress.CompareTo(b.Progress));
            return hearths[progressRank];
        }

        [Fact]
        public void HoldingTheLeftButtonShootsThenMergesTheBeamAndBurnsADarknessWall()
        {
            using (var run = new GameRun())
            {
                run.StartClassic();
                GameManager gm = run.Gm;
                Growth wall = Growth.All[0];
                CellRect cells = CityMap.Walls[0];
                Assert.False(wall.Sealed);
                // Both corners of the wall's cell rectangle start out blocked on the map.
                Assert.True(CityMap.Blocked[cells.X0, cells.Z0] && CityMap.Blocked[cells.X1, cells.Z1]);

                run.Face(Around(wall.Center, 8f), wall.Center + Vector3.up * 2f);
                Host.SetMouseButton(0, true);
                run.Seconds(1.5f);
                // The palm lights of the held beam glow by its rate, under their full intensity.
                PalmShot palms = gm.Player.Combat;
                // Halfway through the hold, palm glow lies between half and all of lightIntensity.
                Assert.InRange(palms.leftHand.glow.Intensity, 0.5f * palms.lightIntensity, palms.lightIntensity);
                run.Seconds(1.5f);
                Host.SetMouseButton(0, false);
                // The beam is held 3 s in all, then 0.3 s pass after release.
                run.Seconds(0.3f);

                Assert.True(wall.Dead && !wall.gameObject.activeSelf);
                for (int x = cells.X0; x <= cells.X1; x++)
                    for (int z = cells.Z0; z <= cells.Z1; z++)
                        Assert.False(CityMap.Blocked[x, z]);
                // One shot's price, then the held beam's drain by the second.
                Assert.Equal(GameConfig.ShotCost, gm.Economy.Amount(LightReason.Shot, false), 2);
                // About 3 s of beam drains between 15 and 24 light.
                Assert.InRange(gm.Economy.Amount(LightReason.Beam, false), 15.0, 24.0);
                Assert.True(Shown("Путь расчищен"));
                // Burning the wall leaves at least one uncollected orb within 3 m of its centre.
                Assert.Contains(LightOrb.All, o => !o.Collected && Vector3.Distance(o.transform.position, wall.Center) < 3f);
                // Life matches ExpectedLight to two decimals, so every change of light went
                // through the ledger.
                Assert.Equal(gm.Hero.Life, gm.Economy.ExpectedLight, 2);
            }
        }

        [Fact]
        public void TheRightButtonFlashStunsAndHurtsEnemiesWithinEightMetresAndNeedsItsLight()
        {
            using (var run = new GameRun())
            {
                run.StartClassic();
                GameManager gm = run.Gm;
                Vector3 s = LevelBuilder.StartPos;
                run.Face(s, s + Vector3.forward * 10f + Vector3.up * 1.6f);
                // Eaters at 6 m and 11 m ahead fall on either side of the flash's 8 m reach.
                Enemy near = Enemy.Spawn(EnemyKind.Eater, s + Vector3.forward * 6f);
                Enemy far = Enemy.Spawn(EnemyKind.Eater, s + Vector3.forward * 11f);
                float full = near.Health;

                HoldMouse(run, 1, 0.4f);
                Vector3 stunnedAt = near.transform.position, farAt = far.transform.position;
                run.Seconds(1.8f);
                Assert.Equal(GameConfig.NovaCost, gm.Economy.Amount(LightReason.Flash, false), 2);
                // The near eater loses exactly NovaDamage, and the far one keeps full health.
                Assert.Equal(full - GameConfig.NovaDamage, near.Health, 3);
                Assert.Equal(full, far.Health);
                // The near one stands stunned while the far one comes on; then it walks again.
                Assert.True(Vector3.Distance(near.transform.position, stunnedAt) < 0.01f);
                Assert.True(Vector3.Distance(far.transform.position, farAt) > 1f);
                run.Seconds(1f);
                Assert.True(Vector3.Distance(near.transform.position, stunnedAt) > 0.3f);

                // Without the flash's price and one light to spare, a click is lost with a hint.
                gm.Hero.SetLife(GameConfig.NovaCost, LightReason.Debug);
                HoldMouse(run, 1, 0.4f);
                Assert.Equal(GameConfig.NovaCost, gm.Economy.Amount(LightReason.Flash, false), 2);
                Assert.True(Shown("Мало света"));
            }
        }

        [Fact]
        public void TurningAVaultMirrorWithELetsTheReflectedBeamBurnTheSealAndFreeTheShards()
        {
            using (var run = new GameRun())
            {
                run.StartClassic();
                GameManager gm = run.Gm;
                LightVault vault = LevelBuilder.Vaults[0];
                Growth seal = vault.Seal;

                // Light straight at the seal only shows its refusal.
                Vector3 outward = vault.Gate - vault.Center;
                outward.y = 0f;
                run.Face(vault.Gate + outward.normalized * 6f, seal.Center + Vector3.up * 1.6f);
                HoldMouse(run, 0, 1.5f);
                run.Seconds(0.1f);
                Assert.False(seal.Dead);
                Assert.Equal(seal.MaxHealth, seal.Health);
                // More than 5 light was spent on the beam, yet the seal kept full health.
                Assert.True(gm.Economy.Amount(LightReason.Beam, false) > 5);
                Assert.True(Shown("прямой свет её не берёт!"));

                LightOptic mirror = vault.Mirrors[0];
                // The hero stands 2 m from the mirror on the side of the vault's stand.
                Vector3 inward = mirror.transform.position - vault.Stand;
                inward.y = 0f;
                run.Face(mirror.transform.position - inward.normalized * 2f, mirror.FocusPoint);
                Assert.Equal(FocusKind.Optic, gm.Player.FocusType);
                int presses = 0;
                // Each E press turns the mirror one step. The loop stops at the first solution
                // step or after 4 presses.
                while (mirror.Step != vault.Solution[0] && presses < 4)
                {
                    run.Press(KeyCode.E);
                    run.Frames(1);
                    presses++;
                }
                Assert.Equal(vault.Solution[0], mirror.Step);
                // At least one press was needed, which confirms the mirror started off its
                // solution.
                Assert.True(presses > 0);

                run.Face(vault.Stand, vault.StandAim);
                HoldMouse(run, 0, 3f);
                run.Seconds(0.3f);
                Assert.True(seal.Dead && vault.Opened);
                int shards = 0;
                foreach (LightOrb o in LightOrb.All)
                    if (!o.Collected && Vector3.Distance(o.transform.position, vault.Center) < 3f) shards++;
                // Four uncollected shards lie within 3 m of the vault's centre once it opens.
                Assert.Equal(4, shards);
                Assert.True(Shown("Печать сгорела"));
            }
        }

        [Fact]
        public void WalkingIntoTheNextHearthMakesItTheCheckpointAndGivesLightBack()
        {
            using (var run = new GameRun())
            {
                run.StartClassic();
                GameManager gm = run.Gm;
                Lamp hearth = Hearth(1);
                Assert.NotSame(hearth, gm.Dir.Checkpoint);
                // Control hints show at the start of the run; they are checked again once the
                // hearth is reached.
                Assert.True(gm.ControlHintsVisible);

                // From 11 m out on an open line (the first found: y 0.1), W carries the hero into
                // its ring.
                Vector3 from = hearth.BasePos;
                // The loop stops at the first candidate that can be stood on and has a clear line
                // to the base. Unlike Around, the circle here starts on the +z side.
                for (int i = 0; i < 16 && from.y == 0f; i++)
                {
                    float a = i * Mathf.PI / 8f;
                    var p = new Vector3(hearth.BasePos.x + Mathf.Sin(a) * 11f, 0.1f, hearth.BasePos.z + Mathf.Cos(a) * 11f);
                    if (CityMap.CanStand(p.x, p.z, 0.5f, true) && CityMap.LineClear(p.x, p.z, hearth.BasePos.x, hearth.BasePos.z, 0.6f))
                        from = p;
                }
                run.Face(from, hearth.BasePos + Vector3.up * 1.6f);
                Assert.False(gm.Dir.InHearth);
                // 1.2 s of W walks the hero the 11 m into the ring.
                run.Hold(KeyCode.W, 1.2f);
                run.Frames(1);

                Assert.True(gm.Dir.InHearth);
                Assert.Same(hearth, gm.Dir.Checkpoint);
                Vector3 back = gm.Dir.CheckpointPos - hearth.BasePos;
                back.y = 0f;
                // CheckpointPos lies within 3 m of the hearth's base on the ground plane.
                Assert.True(back.magnitude < 3f);
                Assert.False(gm.ControlHintsVisible);
                Assert.True(Shown("Очаг: сюда вы вернётесь"));
                float life = gm.Hero.Life;
                run.Seconds(2f);
                Assert.True(gm.Hero.Life > life);
                // Two seconds in the hearth raise life and book more than half a light as a Hearth
                // gain.
                Assert.True(gm.Economy.Amount(LightReason.Hearth, true) > 0.5);
            }
        }

        [Fact]
        public void OnlyAMirrorPanelReflectsALensTriplesTheLegsAfterItAndSealsRefuseTheFlash()
        {
            using (var run = new GameRun())
            {
                run.StartClassic();
                GameManager gm = run.Gm;
                LightVault vault = LevelBuilder.Vaults[1];
                Growth seal = vault.Seal;
                LightOptic mirror = vault.Mirrors[0];
                // Full light, so the flash and shots below never run short.
                gm.Hero.SetLife(GameConfig.MaxLight, LightReason.Debug);

                // The flash's burn is direct light too.
                Vector3 outward = vault.Gate - vault.Center;
                outward.y = 0f;
                run.Face(vault.Gate + outward.normalized * 4f, seal.Center + Vector3.up * 1.6f);
                HoldMouse(run, 1, 0.4f);
                run.Seconds(0.8f);
                Assert.Equal(GameConfig.NovaCost, gm.Economy.Amount(LightReason.Flash, false), 2);
                // The flash was paid for, yet the seal kept full health.
                Assert.Equal(seal.MaxHealth, seal.Health);

                // The solved vault's trace: one bounce by the mirror's law, then triple focus past
                // the lens, and the last leg on the seal.
                mirror.SetStep(vault.Solution[0]);
                run.Face(vault.Stand, vault.StandAim);
                Transform eye = gm.Player.Cam.transform;
                // Traced from the camera along its forward direction, over CombatRange, against
                // all layers (~0).
                BeamTrace.Trace(eye.position, eye.forward, GameConfig.CombatRange, ~0, false);
                Assert.Equal(1, BeamTrace.Bounces);
                Assert.Null(BeamTrace.LastMirror);
                int bounce = 1;
                while (!BeamTrace.Segs[bounce].Reflected) bounce++;
                Vector3 d = BeamTrace.Segs[bounce - 1].D, n = mirror.PlaneNormal;
                Assert.True(Vector3.Dot(d - 2f * Vector3.Dot(d, n) * n, BeamTrace.Segs[bounce].D) > 0.999f);
                BeamSeg last = BeamTrace.Segs[BeamTrace.Count - 1];
                // The last leg has focus 3 and starts within LensRadius of the lens centre, and
                // every earlier leg has focus 1.
                Assert.Equal(3f, last.Focus);
                Assert.True(Vector3.Distance(last.O, vault.Lens.LensCenter) < LightOptic.LensRadius);
                for (int i = 0; i < BeamTrace.Count - 1; i++) Assert.Equal(1f, BeamTrace.Segs[i].Focus);
                float t;
                // The last leg's ray meets the seal's bounds within its length plus 0.3.
                Assert.True(seal.WorldBounds.IntersectRay(new Ray(last.O, last.D), out t) && t < last.Len + 0.3f);

                // A tap is one shot, burning the seal three times its damage through the lens.
                HoldMouse(run, 0, 2 / 60f);
                run.Seconds(0.6f);
                Assert.Equal(GameConfig.ShotCost, gm.Economy.Amount(LightReason.Shot, false), 2);
                // Through the lens the seal loses exactly 3 × ShotDamage.
                Assert.Equal(seal.MaxHealth - 3f * GameConfig.ShotDamage, seal.Health, 2);

                // The mirror's frame and stand stop the beam like a wall.
                Vector3 foot = mirror.transform.position + Vector3.up * 0.5f;
                // The beam starts 3 m back along the normal with a 0.3 sideways skew and aims half
                // a metre above the mirror's base, so it meets the frame or stand rather than the
                // panel.
                Vector3 from = foot - (n + new Vector3(n.z, 0f, -n.x) * 0.3f) * 3f;
                BeamTrace.Trace(from, (foot - from).normalized, GameConfig.CombatRange, ~0, false);
                Assert.Equal(0, BeamTrace.Bounces);
                Assert.Null(BeamTrace.LastMirror);
                Assert.Equal(1, BeamTrace.Count);
                // A single leg shorter than 3.2 m, with no bounce, shows the trace stopped at the
                // mirror's base.
                Assert.True(BeamTrace.Segs[0].Len < 3.2f);
            }
        }
    }
}
