/*
 * Tests the capture key F8 and the hold key F9 as frame key presses, reading the tips they raise
 * through Game.Tips and checking the hold's specimens, species population and the round's spawned
 * enemies. Every test starts a new save, lands on a moon and ends the round with Game.World.Leave.
 * Changes to shared state, such as host mode and the pen count setting, are undone in finally
 * blocks.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace LethalEcology.Tests
{
    public class CaptureTests
    {
        /// <summary>
        /// The creature is stunned by name after it is spawned, and the spawned enemy is returned
        /// for later checks.
        /// </summary>
        private static EnemyAI SpawnStunned(string creature)
        {
            EnemyAI enemy = Game.World.Spawn(creature);
            Game.World.Stun(creature);
            return enemy;
        }

        [Fact]
        public void TheCaptureKeyHoldsANearbyStunnedCreatureAndItLeavesTheRound()
        {
            Game.NewSave();
            Game.World.Land("Experimentation");
            SpeciesState bugs = EcologyRuntime.CurrentMoon().Species["hoardingbug"];
            float before = bugs.Population;
            EnemyAI bug = SpawnStunned("Hoarding Bug");
            Assert.Contains("[Tip] Specimen Hold: Hoarding Bug captured. Pen 1.", Game.Tips(() => Game.World.Key("F8")));
            SpecimenState held = EcologyRuntime.Data.Hold.Specimens.Single();
            Assert.Equal("hoardingbug", held.Key);
            Assert.Equal(1, held.PenCost);
            // A capture lowers the species population on this moon by 12.5.
            Assert.Equal(before - 12.5f, bugs.Population);
            // A destroyed object compares equal to null, so this shows the captured creature was
            // destroyed.
            Assert.True(bug == null);
            Assert.DoesNotContain(bug, Game.World.Manager.SpawnedEnemies);
            Game.World.Leave();
        }

        [Fact]
        public void ACreatureNotStunnedTooFarOrSeenByAClientIsNotTaken()
        {
            Game.NewSave();
            Game.World.Land("Experimentation");
            Game.World.Spawn("Hoarding Bug");
            // An unstunned bug at hand gets the same tip as an empty area.
            Assert.Contains("No creature in range.", Game.Tips(() => Game.World.Key("F8")));
            EnemyAI far = SpawnStunned("Snare Flea");
            // At 5.5 units along x the flea is out of reach; at 4.5 units along z it is later
            // captured.
            far.transform.position = Game.World.Player.transform.position + new Vector3(5.5f, 0f, 0f);
            Assert.Contains("No creature in range.", Game.Tips(() => Game.World.Key("F8")));
            far.transform.position = Game.World.Player.transform.position + new Vector3(0f, 0f, 4.5f);
            Game.World.Netcode.StartClient();
            // A client gets no tip at all, and the hold stays empty.
            try { Assert.Empty(Game.Tips(() => Game.World.Key("F8"))); }
            finally { Game.World.Netcode.StartHost(); }
            Assert.Empty(EcologyRuntime.Data.Hold.Specimens);
            // Back in host mode the same flea is captured.
            Assert.Contains("Snare Flea captured.", Game.Tips(() => Game.World.Key("F8")));
            Game.World.Leave();
        }

        [Fact]
        public void ANonCapturableCreatureAndAFullHoldAreRefused()
        {
            Game.NewSave();
            Game.World.Land("Assurance");
            SpawnStunned("Jester");
            Assert.Contains("Jester cannot be captured alive.", Game.Tips(() => Game.World.Key("F8")));
            Game.World.Leave();
            // One pen is allowed; the finally block restores the setting to 6.
            Plugin.HoldPens.Value = 1;
            try
            {
                SpawnStunned("Hoarding Bug");
                Game.World.Key("F8");
                SpawnStunned("Hoarding Bug");
                // The first bug filled the only pen, so the second is refused with 0 pens free.
                Assert.Contains("Not enough pen space. Hoarding Bug needs 1 pen(s); 0 free.", Game.Tips(() => Game.World.Key("F8")));
                // Only the refused bug is still spawned; the captured one left the round.
                Assert.Single(Game.World.Manager.SpawnedEnemies);
            }
            finally { Plugin.HoldPens.Value = 6; }
            Game.World.Leave();
        }

        [Fact]
        public void F9OpensTheDeckWithTheHeldSpecimenInItsPenAndReturnsToTheShip()
        {
            Game.NewSave();
            Game.World.Land("Assurance");
            SpawnStunned("Baboon Hawk");
            Game.World.Key("F8");
            Vector3 onShip = Game.World.Player.transform.position;
            Game.World.Key("F9");
            Assert.True(SpecimenHold.InHold);
            Assert.True(Game.World.Player.transform.position.x > 3990f);
            // The replica is the only EnemyAI under the hold's scene root.
            EnemyAI replica = Engine.SceneRoots().Single(g => g.name == "LethalEcology_SpecimenHold").GetComponentsInChildren<EnemyAI>(true).Single();
            Assert.StartsWith("Held_Baboon Hawk_spec_", replica.gameObject.name);
            // The replica's AI and its agent are both disabled.
            Assert.False(replica.enabled);
            Assert.False(replica.agent.enabled);
            // The expected pen spot is written as offsets from 4000 on x and z.
            Assert.Equal(new Vector3(4000f - 3.3f, 200.1f, 4000f - 2.2f), replica.transform.position);
            // Pressing F9 again leaves the hold and returns the player to the ship position.
            Game.World.Key("F9");
            Assert.False(SpecimenHold.InHold);
            Assert.Equal(onShip, Game.World.Player.transform.position);
            Game.World.Leave();
        }
    }
}
