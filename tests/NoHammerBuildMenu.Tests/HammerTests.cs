/*
 * Checks the phantom hammer. A right click with empty hands equips a hammer that opens the build
 * menu, builds like a normal hammer and is put away with R, all without ever entering the
 * inventory.
 */
using Xunit;

namespace NoHammerBuildMenu.Tests
{
    public class HammerTests
    {
        [Fact]
        public void RightClick_WithEmptyHands_EquipsThePhantomHammer_ThatBuildsAndIsPutAway()
        {
            World world = Session.NewWorld();

            string[] frames = world.Play("Mouse1", "select=wood_wall", "aim=0,0,-3", "Mouse0", "R");

            Assert.Contains("hand Hammer; place on;", frames[0]);
            // Menu entries are listed in order, and an entry whose prefab is absent is shown
            // marked as missing.
            Assert.Contains("menu open: wood_wall piece_chest_wood Karve(missing) Repair;", frames[0]);
            Assert.Contains("wood_wall at (0, 0, -3) turned 0", frames[3]);
            Assert.Contains("hand none; place off; piece none;", frames[4]);
            // After the hammer is put away, nothing of it remains in the inventory.
            Assert.Empty(world.Player.GetInventory().m_inventory);
        }

        [Fact]
        public void RightClick_WithAFullHand_EquipsNothing()
        {
            World world = Session.NewWorld();
            world.Player.GetInventory().AddItem(World.NewItem("Wood", 1));
            world.Player.EquipItem(world.Player.GetInventory().m_inventory[0]);

            // With an item already equipped, right click equips nothing and placement stays off.
            Assert.Contains("hand Wood; place off;", world.Play("Mouse1")[0]);
        }
    }
}
