/*
 * Checks startup. A new world writes the config file with its three sections and default values,
 * loads the English text used for the move messages, and patches exactly the listed game methods
 * through Harmony.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace NoHammerBuildMenu.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_WritesConfigDefaults_LoadsEnglish_AndPatchesTheGame()
        {
            Session.NewWorld();

            string[] config = File.ReadAllLines(Session.ConfigPath);
            // Sections are compared in file order.
            Assert.Equal(new[] { "[Chests]", "[Grid]", "[Ground Items]" }, config.Where(l => l.StartsWith("[")));
            Assert.Contains("Use Nearby Chests = True", config);
            Assert.Contains("Size = 0.5", config);
            // Both Chests and Ground Items default to a radius of 30, so the line appears twice.
            Assert.Equal(2, config.Count(l => l == "Radius = 30"));
            Assert.Equal("Moving Chest", Localization.instance.Localize("$nhbm_move_started", "Chest"));
            // Names are sorted as Type.Method so the comparison does not depend on patch order.
            string[] patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n).ToArray();
            Assert.Equal(new[]
            {
                "Container.Awake", "Hud.SetupPieceInfo", "Humanoid.SetupVisEquipment", "Inventory.ContainsItem",
                "Inventory.CountItems", "Inventory.GetAllPieceTables", "Inventory.RemoveItem", "ItemDrop.Awake",
                "KeyHints.UpdateHints", "Player.CanRotatePiece", "Player.ConsumeResources", "Player.HaveRequirements",
                "Player.PieceRayTest", "Player.UpdateBuildGuiInput", "Player.UpdatePlacement", "Player.UpdatePlacementGhost",
                "ZInput.GetMouseScrollWheel"
            }, patched);
        }
    }
}
