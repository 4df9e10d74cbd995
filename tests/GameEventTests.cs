/*
 * Drives the shared Game world through landings, departures, spawns and kills, then checks the
 * runtime's MoonState, the budget written into the level and enemy manager, the per-save sidecar
 * files and the built scene. Most tests begin with Game.NewSave so their ecology starts empty,
 * because the world and plug-in state are static and shared across tests that run one at a time.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace LethalEcology.Tests
{
    public class GameEventTests
    {
        [Fact]
        public void TheFirstLandingSurveysAndEachLaterOneAdvancesACycle()
        {
            Game.NewSave();
            Game.World.Land("Vow");
            MoonState moon = EcologyRuntime.CurrentMoon();
            Assert.True(moon.Initialized);
            // On a new save the first landing sets the cycle to 1.
            Assert.Equal(1, moon.Cycle);
            Assert.Contains("First survey of 56 Vow.", moon.Log.Last());
            Game.World.Leave();
            Game.World.Land("Vow");
            // The same MoonState instance now shows cycle 2, so the runtime updates it in place
            // rather than replacing it.
            Assert.Equal(2, moon.Cycle);
            Assert.Contains("Cycle 2: field survey updated.", moon.Log.Last());
        }

        [Fact]
        public void FullEcologyWritesTheBudgetAndCanonFirstRestoresTheLevel()
        {
            Game.NewSave();
            Game.World.Land("Experimentation");
            SelectableLevel level = Game.World.Round.currentLevel;
            BudgetResult budget = EcologyRuntime.CurrentBudget();
            Assert.Equal(24, budget.ApexPower);
            // Under FullEcology the level's outside power cap is zeroed and the budget's outside
            // share is set on the enemy manager instead.
            Assert.Equal(0, level.maxOutsideEnemyPowerCount);
            Assert.Equal(budget.InsideBudget, level.maxEnemyPowerCount);
            Assert.Equal(budget.OutsideBudget, Game.World.Manager.currentMaxOutsidePower);
            Assert.Equal(200, level.OutsideEnemies.Single(e => e.enemyType.enemyName == "Old Bird").rarity);
            // Profile is static plug-in state, so the finally block puts FullEcology back for
            // later tests.
            Plugin.Profile.Value = EcoProfile.CanonFirst;
            try
            {
                // Landing again on the same moon under CanonFirst rewrites the level: both outside
                // caps become 8 and every outside enemy's rarity becomes 30.
                Game.World.Land("Experimentation");
                Assert.Equal(8, level.maxOutsideEnemyPowerCount);
                Assert.Equal(8, Game.World.Manager.currentMaxOutsidePower);
                Assert.All(level.OutsideEnemies, e => Assert.Equal(30, e.rarity));
            }
            finally { Plugin.Profile.Value = EcoProfile.FullEcology; }
        }

        [Fact]
        public void AKillLowersThePopulationAndVacatesTheRelay()
        {
            Game.NewSave();
            Game.World.Land("Experimentation");
            MoonState moon = EcologyRuntime.CurrentMoon();
            // Read before spawning so the drop can be measured: one kill takes 25 off the
            // population, for example 100 to 75.
            float before = moon.Species["oldbird"].Population;
            Game.World.Spawn("Old Bird");
            Game.World.Kill("Old Bird");
            Assert.Equal(before - 25f, moon.Species["oldbird"].Population);
            Assert.Equal(1, moon.Species["oldbird"].Killed);
            TerritoryState relay = moon.Territories["relay1"];
            Assert.False(relay.Occupied);
            // After the kill the relay stays empty and counts 3 before it can be reclaimed.
            Assert.Equal(3, relay.ReclaimIn);
            Assert.Matches(@"Relay Spire 1 +EMPTY", Game.Type("ecoterritory"));
            Game.World.Leave();
        }

        [Fact]
        public void LeavingSavesTheSidecar()
        {
            string save = Game.NewSave();
            Game.World.Land("Assurance");
            // Removing the file first means its reappearance proves that Leave wrote it.
            File.Delete(Game.SidecarPath(save));
            Game.World.Leave();
            Assert.Contains("\"220 Assurance\"", File.ReadAllText(Game.SidecarPath(save)));
        }

        [Fact]
        public void EachSaveLoadsItsOwnSidecarAndAnUnreadableOneIsKeptAside()
        {
            string first = Game.NewSave();
            Game.World.Land("Assurance");
            // Two landings on one save give Visits 2, while the next save starts again at 1.
            Game.World.Land("Assurance");
            Game.NewSave();
            Game.World.Land("Assurance");
            Assert.Equal(1, EcologyRuntime.CurrentMoon().Visits);
            // Setting the save name alone is enough for CurrentMoon to return the first save's
            // state again.
            Game.World.Network.currentSaveFileName = first;
            Assert.Equal(2, EcologyRuntime.CurrentMoon().Visits);

            string broken = Game.NewSave();
            // The unreadable sidecar exists before any landing on this save.
            File.WriteAllText(Game.SidecarPath(broken), "{ not json");
            Assert.Contains("CYCLE      0", Game.Type("ecostatus"));
            string folder = Path.GetDirectoryName(Game.SidecarPath(broken));
            // The bad file is moved aside under exactly one ".json.broken-" name with its text
            // unchanged, and status falls back to cycle 0.
            Assert.Equal("{ not json", File.ReadAllText(Directory.GetFiles(folder, broken + ".json.broken-*").Single()));
        }

        [Fact]
        public void LandingBuildsTheTerritoryAnchorsAndTheCropRoot()
        {
            Game.NewSave();
            Game.World.Land("Experimentation");
            string scene = Game.World.Scene();
            Assert.Contains("LethalEcology_Cultivation", scene);
            // The two-space indent shows each anchor as a child of the cultivation root, and the
            // warning light, at four spaces, sits under its relay.
            Assert.Contains("  Relay_relay1", scene);
            Assert.Contains("    RelayWarningLight", scene);
            Assert.Contains("  Burrow_burrow1", scene);
            Game.World.Land("Vow");
            // Landing on Vow drops the previous moon's burrow anchor from the scene.
            Assert.DoesNotContain("Burrow_burrow1", Game.World.Scene());
        }
    }
}
