/*
 * Checks the build grid toggled by Ctrl plus right click. Once on, the grid snaps the ghost to
 * multiples of the configured size and draws lines on a plane chosen from the surface aimed at.
 * Ctrl plus wheel changes the size and writes it back to the config file.
 */
using System.IO;
using Xunit;

namespace NoHammerBuildMenu.Tests
{
    public class GridTests
    {
        [Fact]
        public void CtrlRightClick_TurnsTheGridOn_SnapsTheGhost_AndCtrlWheelSizesIt()
        {
            World world = Session.HammerWorld();

            // Frames 0 to 4 are toggle, aim, idle, resize and idle. The config file is read
            // between the two Play calls so the saved size can be checked before it is scrolled
            // back.
            string[] frames = world.Play("LeftControl Mouse1", "aim=3.7,0,1.2", "", "LeftControl scroll=1", "LeftControl");
            string config = File.ReadAllText(Session.ConfigPath);
            string[] after = world.Play("LeftControl scroll=-1", "LeftControl Mouse1", "");

            Assert.Contains("grid on, hidden; camera 4; menu shut;", frames[0]);
            // With a size of 0.5, x 3.7 snaps to 3.5 and z 1.2 snaps to 1.
            Assert.Contains("ghost (3.5, 0, 1) Valid", frames[1]);
            // The grid spans 2 units on each side of the ghost, from 1.5 to 5.5 and from -1 to 3.
            // That gives 9 lines each way at 0.5 spacing, 18 in all, drawn 0.02 above the ground.
            Assert.Contains("grid on, Terrain 0.5, 18 lines from (1.5, 0.02, -1) to (5.5, 0.02, 3)", frames[2]);
            // Ctrl plus wheel must neither turn the piece nor zoom the camera.
            Assert.Contains("rotation 0;", frames[3]);
            Assert.Contains("camera 4;", frames[3]);
            // With a size of 0.75, 3.7 / 0.75 ≈ 4.93 rounds to 5 and gives 3.75, and 1.2 / 0.75 =
            // 1.6 rounds to 2 and gives 1.5.
            Assert.Contains("ghost (3.75, 0, 1.5) Valid; grid on, Terrain 0.75", frames[4]);
            Assert.Contains("Size = 0.75", config);
            Assert.Contains("Terrain 0.5", after[0]);
            // With the grid switched off, the ghost goes back to the raw aim point.
            Assert.Contains("ghost (3.7, 0, 1.2) Valid; grid off;", after[2]);
        }

        [Fact]
        public void WithThePlayerGone_TheGridIsNoLongerDrawn()
        {
            World world = Session.HammerWorld();

            string drawn = world.Play("LeftControl Mouse1", "aim=3.7,0,1.2", "")[2];
            // Clearing Player.m_localPlayer leaves the grid switched on but no longer drawn.
            Player.m_localPlayer = null;
            string gone = world.Frame("");

            Assert.Contains("grid on, Terrain", drawn);
            Assert.Contains("grid on, hidden", gone);
        }

        [Theory]
        [InlineData("aim=0,0.6,4.1 normal=0,0,1", "ghost (0, 0.5, 4.1)", "WallZ 0.5, 18 lines from (-2, -1.5, 4.12) to (2, 2.5, 4.12)")]
        [InlineData("aim=0.1,0.6,3.8 normal=-1,0,0", "ghost (0.1, 0.5, 4)", "WallX 0.5, 18 lines from (0.08, -1.5, 2) to (0.08, 2.5, 6)")]
        [InlineData("aim=0.2,0.7,4.2 normal=0,1,0", "ghost (0, 0.7, 4)", "Top 0.5, 18 lines from (-2, 0.72, 2) to (2, 0.72, 6)")]
        [InlineData("aim=0.2,-0.3,4.2 normal=0,-1,0", "ghost (0, -0.3, 4)", "Bottom 0.5, 18 lines from (-2, -0.32, 2) to (2, -0.32, 6)")]
        [InlineData("aim=0.3,0.4,4.1 normal=0.6,0.45,0.66", "ghost (0.3, 0.5, 4.1)", "hidden")]
        public void OnAPiece_TheHitSurfaceGivesThePlane(string aim, string ghost, string grid)
        {
            World world = Session.HammerWorld();

            string[] frames = world.Play("LeftControl Mouse1", aim, "");

            Assert.Contains(ghost, frames[1]);
            Assert.Contains("grid on, " + grid, frames[2]);
        }
    }
}
