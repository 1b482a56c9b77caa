/*
 * Checks the mouse shortcuts around the hammer. Shift plus right click toggles the repair tool and
 * returns to the last piece chosen. Alt plus wheel zooms the camera while the wheel alone turns
 * the piece. While a move is running, right click only aborts the move.
 */
using Xunit;

namespace NoHammerBuildMenu.Tests
{
    public class RepairZoomTests
    {
        [Fact]
        public void ShiftRightClick_SwitchesToTheRepairTool_AndBack()
        {
            World world = Session.HammerWorld();

            string[] frames = world.Play("LeftShift Mouse1", "LeftShift", "LeftShift Mouse1");

            // Entering repair also shuts the build menu and clears the ghost.
            Assert.Contains("piece Repair; rotation 0; repair on; ghost none;", frames[0]);
            Assert.Contains("menu shut;", frames[0]);
            Assert.Contains("piece wood_wall; rotation 0; repair off;", frames[2]);
            Assert.Contains("menu shut;", frames[2]);
        }

        [Fact]
        public void ShiftRightClick_LeavesRepair_ForThePieceLastPickedFromTheMenu()
        {
            World world = Session.HammerWorld();

            string[] frames = world.Play("LeftShift Mouse1", "select=piece_chest_wood", "select=Repair", "LeftShift Mouse1");

            // Leaving repair returns to the piece picked from the menu before Repair was chosen
            // there, not to the wall held on entry.
            Assert.Contains("piece piece_chest_wood; rotation 0; repair off;", frames[3]);
        }

        [Fact]
        public void AltWheel_ZoomsTheCamera_AndTheWheelAloneTurnsThePiece()
        {
            World world = Session.HammerWorld();

            string[] frames = world.Play("LeftAlt scroll=0.5", "scroll=0.5");

            // Alt plus wheel changes only the camera. The bare wheel then turns the piece one step
            // and leaves the camera at 2.
            Assert.Contains("rotation 0;", frames[0]);
            Assert.Contains("camera 2;", frames[0]);
            Assert.Contains("rotation 1;", frames[1]);
            Assert.Contains("camera 2;", frames[1]);
        }

        [Fact]
        public void RightClickToggles_WaitWhileAMoveOwnsTheRightClick()
        {
            World world = Session.HammerWorld();

            // The move started on frame 0 owns the right click, so Shift plus right click on frame
            // 2 aborts it instead of entering repair. Ctrl plus right click on frame 4 finds no
            // move and turns the grid on.
            string[] frames = world.Play("aim=0,0,4 LeftControl Mouse2", "LeftShift", "LeftShift Mouse1", "LeftControl", "LeftControl Mouse1");

            Assert.Contains("message: Move aborted", frames[2]);
            Assert.Contains("repair off; ghost (0, 0, 4) MoreSpace; grid off;", frames[2]);
            Assert.Contains("grid on", frames[4]);
        }
    }
}
