/*
 * Runs the ecology terminal commands end to end. Every test begins from Game.NewSave, lands on a
 * moon, types commands through Game.Type and checks the reply text against the moon state, ship
 * credits and scene objects left behind. The world and EcologyRuntime.Data are shared statics, so
 * a test that switches the player to a client restores host mode in a finally block.
 */
using System.IO;
using Xunit;

namespace LethalEcology.Tests
{
    public class ActionTests
    {
        /// <summary>
        /// Credits are set after landing so each test starts from a known purse; with the default,
        /// 1000 minus a $40 planting leaves the $960 quoted in the first test.
        /// </summary>
        private static MoonState LandFresh(string moon, int credits = 1000)
        {
            Game.NewSave();
            Game.World.Land(moon);
            Game.World.Terminal.groupCredits = credits;
            return EcologyRuntime.CurrentMoon();
        }

        [Fact]
        public void EcoplantPaysThePriceAndPlantsAPatchWithMarkers()
        {
            MoonState moon = LandFresh("Experimentation");
            Assert.Contains("Saproot planted on 41 Experimentation for $40. Credits left: $960.", Game.Type("ecoplant saproot"));
            CropState crop = moon.Crops["saproot"];
            Assert.Equal(1, crop.Amount);
            Assert.Equal(100f, crop.Health);
            Assert.Equal(moon.Cycle, crop.PlantedCycle);
            // The spaced name still resolves to saproot, and the second planting raises the
            // existing crop's Amount to 2 rather than adding an entry; 960 minus 40 leaves 920.
            Game.Type("ecoplant sap root");
            Assert.Equal(2, crop.Amount);
            Assert.Equal(920, Game.World.Terminal.groupCredits);
            Assert.Contains("Crop_saproot_1", Game.World.Scene());
            // The cultivation list pads the crop name to a fixed width before the count.
            Assert.Contains("Saproot            x2", Game.Type("ecocultivation"));
        }

        [Fact]
        public void EcoplantRefusesACropThatDoesNotGrowHereAndAShortPurse()
        {
            MoonState moon = LandFresh("Experimentation", credits: 50);
            Assert.Contains("Ropevine does not grow on 41 Experimentation.", Game.Type("ecoplant ropevine"));
            // Nectar bloom costs $60 against a purse of $50, so it is refused.
            Assert.Contains("Not enough credits: this costs $60 and the ship has $50.", Game.Type("ecoplant nectar bloom"));
            Assert.Contains("No crop matches 'weeds'.", Game.Type("ecoplant weeds"));
            // None of the three refusals planted anything or took any credits.
            Assert.Empty(moon.Crops);
            Assert.Equal(50, Game.World.Terminal.groupCredits);
        }

        [Fact]
        public void EcocareLowersBlightByThirtyButNotBelowZero()
        {
            MoonState moon = LandFresh("Experimentation");
            Assert.Contains("No active crop 'glowcap'", Game.Type("ecocare glowcap"));
            Game.Type("ecoplant carrion bloom");
            moon.Crops["carrionbloom"].Blight = 50f;
            // Care lowers blight by 30, so 50 becomes 20.
            Assert.Contains("Blight is now 20.", Game.Type("ecocare carrion"));
            // A second care from 20 would reach -10, so blight stops at 0.
            Game.Type("ecocare carrion bloom");
            Assert.Equal(0f, moon.Crops["carrionbloom"].Blight);
            // The planting cost 30 and each of the two cares cost 25.
            Assert.Equal(1000 - 30 - 25 - 25, Game.World.Terminal.groupCredits);
        }

        [Fact]
        public void EcodestroyRemovesAnAnchorForGood()
        {
            MoonState moon = LandFresh("Experimentation");
            // Destroying the relay costs $150: 1000 less 150 is 850.
            Assert.Contains("Relay Spire 1 destroyed for good. Credits left: $850.", Game.Type("ecodestroy relay1"));
            Assert.True(moon.Territories["relay1"].Destroyed);
            Assert.False(moon.Territories["relay1"].Occupied);
            Assert.Equal(12, EcologyRuntime.CurrentBudget().ApexPower);
            Assert.Equal(0, Game.World.Round.currentLevel.OutsideEnemies.Find(e => e.enemyType.enemyName == "Old Bird").rarity);
            Assert.DoesNotContain("Relay_relay1", Game.World.Scene());
            // A destroyed anchor gets the same refusal as one that does not exist.
            Assert.Contains("No intact anchor 'relay1'", Game.Type("ecodestroy relay1"));
            Assert.Contains("No intact anchor 'relay9'", Game.Type("ecodestroy relay9"));
            // The mixed-case key still matches burrow1; its $200 takes credits from 850 to 650.
            Game.Type("ecodestroy Burrow1");
            Assert.Equal(650, Game.World.Terminal.groupCredits);
            // A fresh save brings the burrow back; 199 is one short of the $200 price, so it stays
            // intact.
            moon = LandFresh("Experimentation", credits: 199);
            Assert.Contains("Not enough credits: this costs $200", Game.Type("ecodestroy burrow1"));
            Assert.False(moon.Territories["burrow1"].Destroyed);
        }

        [Fact]
        public void EcoholdEnterAndExitMoveThePlayerToTheDeckAndBack()
        {
            LandFresh("Vow");
            UnityEngine.Vector3 onShip = Game.World.Player.transform.position;
            Assert.Contains("SPECIMEN HOLD", Game.Type("ecohold enter"));
            Assert.True(SpecimenHold.InHold);
            // An x beyond 3990 shows the player was moved far from the ship onto the hold deck.
            Assert.True(Game.World.Player.transform.position.x > 3990f);
            Game.Type("ecohold exit");
            Assert.False(SpecimenHold.InHold);
            // Exiting puts the player back at the exact spot held before entering.
            Assert.Equal(onShip, Game.World.Player.transform.position);
        }

        [Fact]
        public void EcoreleaseReleasesAHeldSpecimenOnThisMoon()
        {
            MoonState moon = LandFresh("Vow");
            Assert.Contains("Usage: ecorelease <pen number>", Game.Type("ecorelease one"));
            Assert.Contains("No specimen in pen 8.", Game.Type("ecorelease 8"));
            EnemyAI bug = Game.World.Spawn("Hoarding Bug");
            Assert.True(EcologyRuntime.TryCapture(bug, out _));
            Game.World.Leave();
            // The pen number is read from the hold rather than assumed.
            int pen = EcologyRuntime.Data.Hold.Specimens.Find(s => s.Key == "hoardingbug").Pen;
            Assert.Contains("Hoarding Bug released into 56 Vow.", Game.Type("ecorelease " + pen));
            Assert.DoesNotContain(EcologyRuntime.Data.Hold.Specimens, s => s.Key == "hoardingbug");
            SpeciesState released = moon.Species["hoardingbug"];
            Assert.True(released.Introduced);
            Assert.Equal(18f, released.Population);
            // The released species is added to the level's inside enemy list.
            Assert.Contains(Game.World.Round.currentLevel.Enemies, e => e.enemyType.enemyName == "Hoarding Bug");
        }

        [Fact]
        public void EcosaveWritesTheSidecarAndEcoresetWipesOnlyWhenConfirmed()
        {
            string save = Game.NewSave();
            Game.World.Land("Assurance");
            // The sidecar is deleted first, so File.Exists below proves that ecosave wrote it.
            File.Delete(Game.SidecarPath(save));
            Assert.Contains("Ecology saved to " + Game.SidecarPath(save), Game.Type("ecosave"));
            Assert.True(File.Exists(Game.SidecarPath(save)));
            // Without confirm, ecoreset only prompts and leaves the moons in place.
            Assert.Contains("Type 'ecoreset confirm'", Game.Type("ecoreset"));
            Assert.NotEmpty(EcologyRuntime.Data.Moons);
            Assert.Contains("wiped", Game.Type("ecoreset confirm"));
            Assert.Empty(EcologyRuntime.Data.Moons);
            // After the wipe the sidecar no longer names the moon, so the reset also rewrote the
            // file.
            Assert.DoesNotContain("\"220 Assurance\"", File.ReadAllText(Game.SidecarPath(save)));
        }

        [Fact]
        public void AClientIsRefusedEveryAction()
        {
            MoonState moon = LandFresh("Experimentation");
            // The finally block returns to host mode so later tests sharing the world still run as
            // host.
            Game.World.Netcode.StartClient();
            try
            {
                foreach (string action in new[] { "ecoplant saproot", "ecodestroy relay1", "ecohold enter", "ecoreset confirm" })
                    Assert.Contains("Only the host can use " + action.Split(' ')[0] + ".", Game.Type(action));
                // A bare ecohold is still shown to a client; only its actions are refused.
                Assert.Contains("SPECIMEN HOLD", Game.Type("ecohold"));
            }
            finally { Game.World.Netcode.StartHost(); }
            // None of the refused actions changed the crops, the anchor, the hold or the 1000
            // credits.
            Assert.Empty(moon.Crops);
            Assert.False(moon.Territories["relay1"].Destroyed);
            Assert.False(SpecimenHold.InHold);
            Assert.Equal(1000, Game.World.Terminal.groupCredits);
        }
    }
}
