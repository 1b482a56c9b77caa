/*
 * Checks moving a placed piece. Ctrl plus middle click picks the piece up: it stays in place
 * glowing while a ghost follows the aim, and the player's rotation is set to match the piece. An
 * attack sets the piece down at the ghost and removes the original. Moves are refused on ships and
 * in wards, and they abort on right click, on R, on another selection or when the held piece is
 * destroyed.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace NoHammerBuildMenu.Tests
{
    public class MoveTests
    {
        /// <summary>
        /// Matches by the instantiated clone name, so only wall instances are counted.
        /// </summary>
        private static int Walls() => Piece.s_allPieces.Count(p => p.name == "wood_wall(Clone)");

        // Held Alt snapshots the rotation before the move gives it back, and must not undo it.
        [Theory]
        [InlineData("")]
        [InlineData("LeftAlt ")]
        public void CtrlRemove_PicksTheWallUp_AndAttackSetsItDownWhereTheGhostStands(string held)
        {
            World world = Session.HammerWorld();
            // Turning the wall at z 4 by 90 degrees lets the test see the turn carried through the
            // move.
            Piece.s_allPieces.First(p => p.transform.position.z == 4f).transform.rotation = Quaternion.Euler(0f, 90f, 0f);

            string[] frames = world.Play("aim=0,0,4 LeftControl Mouse2", "", held + "aim=2,0,6", held + "Mouse0");

            Assert.Contains("message: Moving Wood wall", frames[0]);
            // The wall's 90 degree turn appears as rotation 4 once it is picked up, and it is back
            // to 0 after the drop.
            Assert.Contains("rotation 4;", frames[0]);
            Assert.Contains("wood_wall at (0, 0, 4) turned 90 glowing", frames[1]);
            Assert.Contains("message: Moved Wood wall", frames[3]);
            Assert.Contains("wood_wall at (2, 0, 6) turned 90\n", frames[3]);
            // No piece is left at the old spot, so the move relocates the wall rather than copying
            // it.
            Assert.DoesNotContain("(0, 0, 4)", frames[3]);
            Assert.Contains("rotation 0;", frames[3]);
            // Setting the wall down costs stamina and hammer durability like a normal build.
            Assert.Contains("stamina 95; durability 99;", frames[3]);
            // The hammer world holds two walls, and a completed move leaves their number
            // unchanged.
            Assert.Equal(2, Walls());
        }

        [Fact]
        public void MovedChest_KeepsItsContents()
        {
            World world = Session.HammerWorld();

            string[] frames = world.Play("aim=3,0,0 LeftControl Mouse2", "aim=5,0,5", "Mouse0");

            // The chest arrives at (5, 0, 5) still holding its 10 Wood.
            Assert.Contains("piece_chest_wood at (5, 0, 5) turned 0 holding Wood x10", frames[2]);
            Assert.DoesNotContain("(3, 0, 0)", frames[2]);
        }

        [Fact]
        public void CtrlRemove_OnAShipOrInAWard_IsRefused_AndRemovesNothing()
        {
            World world = Session.HammerWorld();

            // The piece at (8, 0, 8) is a ship, which cannot be moved. The piece at (-20, 0, 0)
            // stands in a ward, which gives the private zone message.
            string[] frames = world.Play("aim=8,0,8 LeftControl Mouse2", "", "aim=-20,0,0 LeftControl Mouse2");

            Assert.Contains("message: This can't be moved", frames[0]);
            Assert.Contains("message: $msg_privatezone", frames[2]);
            // Both refusals leave all 4 pieces in place and never start a move.
            Assert.Equal(4, Piece.s_allPieces.Count);
            Assert.DoesNotContain("Moving", string.Concat(frames));
        }

        [Theory]
        [InlineData("Mouse1", "Move aborted")]
        [InlineData("R", "Move aborted: hammer put away")]
        [InlineData("select=piece_chest_wood", "Move aborted: another piece selected")]
        public void Move_IsAborted_AndTheWallStays(string input, string message)
        {
            World world = Session.HammerWorld();

            string[] frames = world.Play("aim=0,0,4 LeftControl Mouse2", "aim=2,0,6", input);

            Assert.Contains("message: " + message, frames[2]);
            Assert.Contains("menu shut", frames[2]);
            // An aborted move leaves the wall at its original spot and turn.
            Assert.Contains("wood_wall at (0, 0, 4) turned 0\n", frames[2]);
            Assert.Equal(2, Walls());
        }

        [Fact]
        public void HeldWall_DestroyedMeanwhile_AbortsTheMove_AndGivesTheRotationBack()
        {
            World world = Session.HammerWorld();
            Piece wall = Piece.s_allPieces.First(p => p.transform.position.z == 4f);
            wall.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            world.Play("aim=0,0,4 LeftControl Mouse2");

            // The wall is destroyed behind the move's back. The next frame notices it is gone,
            // aborts and restores the rotation.
            ZNetScene.instance.Destroy(wall.gameObject);
            string frame = world.Frame("");

            Assert.Contains("message: Move aborted: the piece is gone", frame);
            Assert.Contains("rotation 0;", frame);
        }

        [Fact]
        public void HeldWall_CannotBeRemoved_AndMayGoDownBesideItself()
        {
            World world = Session.HammerWorld();

            string[] frames = world.Play("aim=0,0,4 LeftControl Mouse2", "", "Mouse2", "aim=0,0,4.1", "Mouse0");

            // Middle click alone on the held wall is refused, so the piece being moved cannot be
            // removed.
            Assert.Contains("message: Can't remove the piece you are moving", frames[2]);
            // The ghost may overlap the wall it came from, so a spot 0.1 away is still Valid.
            Assert.Contains("ghost (0, 0, 4.1) Valid", frames[3]);
            Assert.Contains("wood_wall at (0, 0, 4.1) turned 0", frames[4]);
            Assert.Equal(2, Walls());
        }
    }
}
