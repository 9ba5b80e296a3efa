using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace SelvoVio.Tests
{
    // The city LevelBuilder leaves, read from a game booted as the player does.
    public class WorldTests
    {
        // A collider other than the floor and the player in the body of someone standing at feet.
        static bool Solid(Vector3 feet)
        {
            foreach (Collider c in Physics.OverlapCapsule(feet + Vector3.up * 0.4f, feet + Vector3.up * 1.5f, 0.35f, ~0, QueryTriggerInteraction.Ignore))
                if (c.name != "Floor" && c.GetComponentInParent<PlayerController>() == null) return true;
            return false;
        }

        static bool Standable(Vector3 p) { return CityMap.CanStand(p.x, p.z, 0.5f, true) && !Solid(p); }

        static List<float> Spots<T>(List<T> all) where T : Component
        {
            var spots = new List<float>();
            foreach (T c in all) { spots.Add(c.transform.position.x); spots.Add(c.transform.position.z); }
            return spots;
        }

        [Fact]
        public void TheClassicCityHoldsItsPeopleLampsVaultsAndBus()
        {
            using (var run = new GameRun())
            {
                // VaultGlow checks its vault two frames after the build.
                run.Frames(3);
                Assert.Equal(GameState.Title, run.Gm.State);
                Assert.Equal(8, LevelBuilder.PizzasPlaced);
                Assert.Equal(0, LevelBuilder.PizzasMissed);
                Assert.Equal(8, Pizza.All.Count);
                Assert.Equal(10, Survivor.All.Count);
                for (int i = 0; i < Survivor.All.Count; i++)
                {
                    Vector3 p = Survivor.All[i].transform.position;
                    Assert.True(CityMap.CX(p.x) == CityMap.Survivors[i].X && CityMap.CZ(p.z) == CityMap.Survivors[i].Z, "survivor " + i);
                }

                Physics.SyncTransforms();
                int hearths = 0;
                var cramped = new List<string>();
                foreach (Lamp lamp in Lamp.All)
                {
                    if (lamp.IsHearth) { hearths++; continue; }
                    string hit = lamp.SolidContact(0f);
                    if (hit != null || !LevelBuilder.LampHasRoom(lamp.BasePos, lamp.ArmDir))
                        cramped.Add(lamp.BasePos.x + "," + lamp.BasePos.z + " " + hit);
                }
                Assert.Equal(4, hearths);
                Assert.Empty(cramped);
                var inTrees = new List<string>();
                Assert.True(LevelBuilder.FurnitureInTrees(inTrees) == 0, string.Join("; ", inTrees));

                // Three vaults, shut, their first mirror off the solution; the real beam opens each
                // one, and the check turns the mirrors back.
                Assert.Equal(3, LevelBuilder.Vaults.Count);
                foreach (LightVault v in LevelBuilder.Vaults)
                {
                    int step = v.Mirrors[0].Step;
                    Assert.False(v.Opened);
                    Assert.NotEqual(v.Solution[0], step);
                    Assert.True(LevelBuilder.VaultSolvable(v), "vault " + v.Tier);
                    Assert.Equal(step, v.Mirrors[0].Step);
                }

                // The start can be stood on, with 13 m of open ground north of it.
                Vector3 s = LevelBuilder.StartPos;
                for (int d = 0; d <= 13; d++) Assert.True(Standable(s + Vector3.forward * d), "start + " + d + " m");
                // The bus faces out on the exit road's line; the station spot is by its door.
                Bus bus = Bus.Instance;
                Assert.Equal(CityMap.ExitRoad.Center.X, bus.transform.position.x, 3);
                Assert.True(Vector3.Dot(bus.transform.forward, Vector3.forward) > 0.999f);
                Assert.True(Standable(LevelBuilder.StationPos));
                Assert.True(Vector3.Distance(LevelBuilder.StationPos, bus.DoorPos) < 2.1f);

                // Doors stand on house faces, on a cell edge.
                Assert.NotEmpty(LevelBuilder.Entrances);
                foreach (Vector3 e in LevelBuilder.Entrances)
                    Assert.True(Mathf.Abs(Mathf.Round(e.x / 6f) * 6f - e.x) < 0.01f || Mathf.Abs(Mathf.Round(e.z / 6f) * 6f - e.z) < 0.01f);
            }
        }

        [Fact]
        public void SignsShorterThanTheAtlasWhiteCornerLeaveItWhite()
        {
            // Scale-1 signs fill rows under 32 pixels; no sign may take the corner's pixels.
            SignAtlas.Begin();
            for (int i = 0; i < 100; i++)
            {
                SignAtlas.Sign("Д" + i, new Color32(90, 80, 70, 255), new Color32(250, 240, 220, 255), 1,
                    out Vector2 uv0, out Vector2 uv1, out float aspect);
                Assert.False(uv0.x * SignAtlas.Size < 32f && uv0.y * SignAtlas.Size < 32f);
            }
            SignAtlas.End();
        }

        [Fact]
        public void TheNextCityKeepsItsStreetsAndARebuildLeavesNothingBehind()
        {
            using (var run = new GameRun())
            {
                run.Frames(3);
                GameManager gm = run.Gm;
                List<float> lamps = Spots(Lamp.All), people = Spots(Survivor.All), pizzas = Spots(Pizza.All);
                var states = new List<float>();
                foreach (Lamp l in Lamp.All) states.Add(l.Charge + (l.Unstable ? 10f : 0f) + (l.IsDecoy ? 20f : 0f));
                var heights = (float[,])LevelBuilder.BuildingHeight.Clone();

                gm.StartEndless();
                gm.Win();
                gm.NextCity();
                run.Frames(3);
                Assert.Equal(2, gm.City);
                Assert.Equal(1, LevelBuilder.CitySeed);
                Assert.Equal(lamps, Spots(Lamp.All));
                Assert.Equal(people, Spots(Survivor.All));
                Assert.Equal(pizzas, Spots(Pizza.All));
                // The seed redresses the city: other heights, other lamp states.
                var statesNext = new List<float>();
                foreach (Lamp l in Lamp.All) statesNext.Add(l.Charge + (l.Unstable ? 10f : 0f) + (l.IsDecoy ? 20f : 0f));
                Assert.NotEqual(states, statesNext);
                Assert.NotEqual(heights, LevelBuilder.BuildingHeight);

                // Back to the classic city, twice: the same city again, and no meshes or materials
                // of the old one left over.
                gm.QuitToMenu();
                run.Frames(3);
                Assert.Equal(0, LevelBuilder.CitySeed);
                Assert.Equal(heights, LevelBuilder.BuildingHeight);
                int materials = Resources.FindObjectsOfTypeAll<Material>().Length, meshes = Resources.FindObjectsOfTypeAll<Mesh>().Length;
                gm.QuitToMenu();
                run.Frames(3);
                Assert.Equal(materials, Resources.FindObjectsOfTypeAll<Material>().Length);
                Assert.Equal(meshes, Resources.FindObjectsOfTypeAll<Mesh>().Length);
            }
        }
    }
}
