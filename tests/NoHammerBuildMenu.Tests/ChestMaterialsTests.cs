/*
 * Checks where building takes wood from: loose ground items first, then nearby chests, with the
 * player's own inventory also counted. Each test builds a hammer world with Session.HammerWorld,
 * drives it with World.Play and asserts on the returned frames, one text snapshot per input
 * string. Session.With changes a config entry only for the duration of its callback. In the hammer
 * world, 3 Wood lie on the ground and a chest at (3, 0, 0) holds 10, which is why the full count
 * reads 13.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace NoHammerBuildMenu.Tests
{
    public class ChestMaterialsTests
    {
        /// <summary>
        /// Returns the Container of the first piece in Piece.s_allPieces that has one. If several
        /// chests exist, which one it returns depends on list order, so the tests that use it keep
        /// a single chest.
        /// </summary>
        private static Container Chest() => Piece.s_allPieces.Select(p => p.GetComponent<Container>()).First(c => c != null);

        [Fact]
        public void Building_TakesFromTheGroundFirst_ThenFromTheChest()
        {
            World world = Session.HammerWorld();

            // Two wall builds of 2 Wood each. The first takes 2 of the 3 ground Wood and leaves
            // x1. The second takes that last ground piece plus 1 from the chest, so the chest
            // drops from 10 to 9.
            string[] frames = world.Play("aim=0,0,-3", "Mouse0", "aim=0,0,-5", "", "", "Mouse0");

            Assert.Contains("needs Wood 13/2", frames[0]);
            Assert.Contains("ground Wood at (1, 0, 1) x1", frames[1]);
            Assert.Contains("holding Wood x10", frames[1]);
            Assert.DoesNotContain("ground", frames[5]);
            Assert.Contains("holding Wood x9", frames[5]);
            Assert.Contains("inventory nothing", frames[5]);
        }

        [Fact]
        public void NearestChest_IsEmptiedFirst()
        {
            World world = Session.HammerWorld();
            // A second chest holding 5 Wood. With the ground radius at 0, only the chests can
            // supply the 2 Wood.
            World.Place("piece_chest_wood", new Vector3(-2f, 0f, 0f)).GetComponent<Container>().GetInventory().AddItem(World.NewItem("Wood", 5));

            Session.With("Ground Items", "Radius", 0f, () =>
            {
                string[] frames = world.Play("aim=0,0,-3", "Mouse0");

                // The expected result treats the chest at (-2, 0, 0) as the nearer one: it goes
                // from 5 to 3 while the chest at (3, 0, 0) keeps all 10.
                Assert.Contains("piece_chest_wood at (3, 0, 0) turned 0 holding Wood x10", frames[1]);
                Assert.Contains("piece_chest_wood at (-2, 0, 0) turned 0 holding Wood x3", frames[1]);
            });
        }

        [Fact]
        public void ChestsBeyondTheRadius_OrSwitchedOff_AndGroundRadiusZero_AreNotCounted()
        {
            World world = Session.HammerWorld();

            // Each setting alone drops a source. A chest radius of 2 or switching chests off
            // leaves only the 3 ground Wood. A ground radius of 0 leaves only the chest's 10.
            Session.With("Chests", "Radius", 2f, () => Assert.Contains("needs Wood 3/2", world.Play("")[0]));
            Session.With("Chests", "Use Nearby Chests", false, () => Assert.Contains("needs Wood 3/2", world.Play("")[0]));
            Session.With("Ground Items", "Radius", 0f, () => Assert.Contains("needs Wood 10/2", world.Play("")[0]));
        }

        [Fact]
        public void WhenNeitherHoldsEnough_NothingIsBuiltOrTaken()
        {
            World world = Session.HammerWorld();

            Session.With("Chests", "Use Nearby Chests", false, () =>
            {
                string[] frames = world.Play("select=piece_chest_wood", "aim=0,0,-3", "Mouse0");

                // The wood chest costs 10 Wood and only 3 are reachable, so the build is refused
                // with the missing-requirement message.
                Assert.Contains("needs Wood 3/10", frames[2]);
                Assert.Contains("message: $msg_missingrequirement", frames[2]);
                // The piece count stays 4, the single ground drop still stacks 3 and the chest
                // still holds 10. A refused build must leave every source untouched.
                Assert.Equal(4, Piece.s_allPieces.Count);
                Assert.Equal(3, ZNetScene.instance.m_instances.Select(v => v.GetComponent<ItemDrop>()).Single(d => d != null).m_itemData.m_stack);
                Assert.Equal(10, Chest().GetInventory().CountItems("$item_wood"));
            });
        }

        [Fact]
        public void PrivateChestOfAnotherCreator_AndChestInUse_AreNotCounted()
        {
            World world = Session.HammerWorld();
            Container chest = Chest();

            // A private chest whose creator is not the player is skipped (3/2). Once the player is
            // its creator it counts again (13/2). A public chest is still skipped while m_inUse is
            // set.
            chest.m_privacy = Container.PrivacySetting.Private;
            Assert.Contains("needs Wood 3/2", world.Play("")[0]);
            chest.GetComponent<Piece>().SetCreator(World.PlayerID);
            Assert.Contains("needs Wood 13/2", world.Play("")[0]);
            chest.m_privacy = Container.PrivacySetting.Public;
            chest.m_inUse = true;
            Assert.Contains("needs Wood 3/2", world.Play("")[0]);
        }

        [Fact]
        public void Inventory_GivesWhatItHas_AndTheChestTheRest()
        {
            World world = Session.HammerWorld();
            world.Player.GetInventory().AddItem(World.NewItem("Wood", 1));

            Session.With("Ground Items", "Radius", 0f, () =>
            {
                string[] frames = world.Play("aim=0,0,-3", "Mouse0");

                // The inventory's single Wood is used and the chest pays only the remaining 1,
                // going from 10 to 9.
                Assert.Contains("holding Wood x9", frames[1]);
                Assert.Contains("inventory nothing", frames[1]);
            });
        }
    }
}
