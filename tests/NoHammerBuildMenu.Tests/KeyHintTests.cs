/*
 * Checks the key hint panel row by row: which rows show in place mode, repair mode and while
 * moving, the alpha of the grid distance row, and that the panel hides once the hammer is put
 * away.
 */
using System.Linq;
using Xunit;

namespace NoHammerBuildMenu.Tests
{
    public class KeyHintTests
    {
        [Fact]
        public void HintPanel_ShowsFiveRowsInPlaceMode_HidesGridRowsInRepair_AndTheAbortHintWhileMoving()
        {
            World world = Session.NewWorld();

            // Frames 0 to 7 are: equip, select wall, Shift plus right click into repair, Shift,
            // Shift plus right click back out, start a move on the wall at z 4, right click to
            // abort it, and R to put the hammer away.
            string[] frames = world.Play("Mouse1", "select=wood_wall", "LeftShift Mouse1", "LeftShift", "LeftShift Mouse1",
                "aim=0,0,4 LeftControl Mouse2", "Mouse1", "R");

            // The grid distance row is present but at alpha 0 while the grid is off.
            Assert.Equal(new[]
            {
                "hints: shown; build menu hint Build menu",
                "  column 0: Move Left Ctrl + Middle mouse; shown; alpha 1",
                "  column 0: Build grid Left Ctrl + Right mouse; shown; alpha 1",
                "  column 0: Repair mode Left Shift + Right mouse; shown; alpha 1",
                "  column 1: Grid distance Left Ctrl + (wheel); shown; alpha 0",
                "  column 1: Zoom Left Alt + (wheel); shown; alpha 1",
            }, Hints(frames[0]));
            // In repair mode, both grid rows are hidden.
            Assert.Contains("  column 0: Build grid Left Ctrl + Right mouse; hidden; alpha 1", frames[2]);
            Assert.Contains("  column 1: Grid distance Left Ctrl + (wheel); hidden; alpha 0", frames[2]);
            Assert.Contains("  column 0: Build grid Left Ctrl + Right mouse; shown; alpha 1", frames[4]);
            // While a move is running, the build menu hint reads Abort move, matching right click
            // aborting the move.
            Assert.Contains("hints: shown; build menu hint Abort move", frames[5]);
            Assert.Contains("hints: shown; build menu hint Build menu", frames[6]);
            Assert.Equal(new[] { "hints: hidden; build menu hint Build menu" }, Hints(frames[7]));
        }

        [Fact]
        public void GridDistanceHint_IsSeenOnlyWhileTheGridIsOn()
        {
            World world = Session.HammerWorld();

            string[] frames = world.Play("LeftControl Mouse1");

            Assert.Contains("  column 1: Grid distance Left Ctrl + (wheel); shown; alpha 1", frames[0]);
        }

        /// <summary>
        /// Takes every line from the first one starting with "hints:" to the end of the frame and
        /// drops empty lines. This relies on the hint block being the last part of a frame.
        /// </summary>
        private static string[] Hints(string frame) => frame.Split('\n').SkipWhile(l => !l.StartsWith("hints:")).Where(l => l.Length > 0).ToArray();
    }
}
