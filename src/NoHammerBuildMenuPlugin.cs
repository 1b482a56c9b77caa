using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

[assembly: IgnoresAccessChecksTo("assembly_valheim")]

namespace NoHammerBuildMenu
{
    /// <summary>
    /// The plug-in's start: binds the config, loads the translations, applies the Harmony patches
    /// and, every frame, equips the phantom hammer, toggles the grid and repair mode, sizes the grid
    /// and draws it.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class NoHammerBuildMenuPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "nohammerbuildmenu";
        public const string PluginName = "NoHammerBuildMenu";
        public const string PluginVersion = "1.0.0";

        private const string HammerPrefab = "Hammer";
        private const float GridSizeStep = 0.25f;
        /// <summary>Grid lines drawn on each side of the aim point.</summary>
        private const int GridHalfLines = 4;
        /// <summary>Lifts the grid off the surface it lies on, so the surface does not hide it.</summary>
        private const float GridLift = 0.02f;
        private const float GridLineWidth = 0.02f;

        /// <summary>A copy of the game's hammer, equipped when the player has no hammer in hand.</summary>
        internal static ItemDrop.ItemData _phantomHammer;
        internal static ConfigEntry<float> _gridSize;
        internal static bool GridEnabled;

        // The aim data of the last grid snap, written by Player_PieceRayTest_Patch.
        internal static int _aimFrame = -10;
        internal static Vector3 _aimPoint;
        internal static GridPlane _aimPlane;
        internal static float _aimSign;

        /// <summary>The last hammer piece selected outside repair mode.</summary>
        private static Piece _pieceBeforeRepair;
        private static LineRenderer _gridLines;

        private void Awake()
        {
            _gridSize = Config.Bind("Grid", "Size", 0.5f, new ConfigDescription(
                "Distance in metres between the lines of the build grid.",
                new AcceptableValueRange<float>(GridSizeStep, 4f)));
            ChestMaterials.BindConfig(Config);
            Translations.Load();
            new Harmony(PluginGuid).PatchAll();
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                PieceMover.Reset();
                if (_gridLines != null) _gridLines.enabled = false;
                return;
            }
            PieceMover.UpdateHighlight();
            if (!player.InRepairMode() && player.GetSelectedPiece() != null && IsHammerEquipped(player))
            {
                _pieceBeforeRepair = player.GetSelectedPiece();
            }
            if (_phantomHammer == null && ObjectDB.instance != null)
            {
                GameObject hammer = ObjectDB.instance.GetItemPrefab(HammerPrefab);
                if (hammer != null)
                {
                    _phantomHammer = hammer.GetComponent<ItemDrop>().m_itemData.Clone();
                    _phantomHammer.m_dropPrefab = hammer;
                }
            }

            if (ZInput.GetButtonDown("BuildMenu") && _phantomHammer != null
                && !player.InPlaceMode() && player.GetRightItem() == null)
            {
                player.EquipItem(_phantomHammer);
            }
            else if (Input.GetMouseButtonDown(1) && !PieceMover.RightClickConsumed
                     && player.InPlaceMode() && IsHammerEquipped(player))
            {
                if (CtrlHeld())
                {
                    if (!player.InRepairMode()) GridEnabled = !GridEnabled;
                }
                else if (ShiftHeld())
                {
                    ToggleRepairMode(player);
                }
            }

            float scroll = Input.mouseScrollDelta.y;
            if (scroll != 0f && CtrlHeld() && GridActive(player))
            {
                // The config range keeps the size inside its limits.
                _gridSize.Value += Mathf.Sign(scroll) * GridSizeStep;
            }
            UpdateGrid(player);
        }

        /// <summary>
        /// Switches to the hammer's repair tool, and from it back to the piece selected before.
        /// </summary>
        private static void ToggleRepairMode(Player player)
        {
            if (player.InRepairMode())
            {
                if (_pieceBeforeRepair != null) player.SetSelectedPiece(_pieceBeforeRepair);
                return;
            }
            foreach (GameObject prefab in player.GetRightItem().m_shared.m_buildPieces.m_pieces)
            {
                Piece piece = prefab.GetComponent<Piece>();
                if (piece != null && piece.m_repairPiece)
                {
                    player.SetSelectedPiece(piece);
                    return;
                }
            }
        }

        /// <summary>
        /// Draws the grid lines around the last snapped aim point on its plane, while the grid is
        /// active and that aim is this frame's or the last.
        /// </summary>
        private static void UpdateGrid(Player player)
        {
            bool show = GridActive(player) && Time.frameCount - _aimFrame <= 1 && _aimPlane != GridPlane.None;
            if (_gridLines == null)
            {
                if (!show) return;
                _gridLines = new GameObject("NoHammerBuildMenu_Grid").AddComponent<LineRenderer>();
                _gridLines.material = new Material(Shader.Find("Sprites/Default"));
                _gridLines.widthMultiplier = GridLineWidth;
            }
            _gridLines.enabled = show;
            if (!show) return;

            // u and v span the plane, n is its normal.
            Vector3 u = Vector3.right, v = Vector3.forward, n = Vector3.up;
            if (_aimPlane == GridPlane.WallX)
            {
                u = Vector3.forward; v = Vector3.up; n = Vector3.right;
            }
            else if (_aimPlane == GridPlane.WallZ)
            {
                v = Vector3.up; n = Vector3.forward;
            }
            float size = _gridSize.Value;
            float half = GridHalfLines * size;
            Vector3 center = _aimPoint + n * (_aimSign * GridLift);
            // One path through every line: each line runs the other way from the one before, the
            // steps between them lie on the grid's border, and the second set of lines starts at
            // the corner where the first ends.
            _gridLines.positionCount = 4 * (2 * GridHalfLines + 1);
            int index = 0;
            for (int axis = 0; axis < 2; axis++)
            {
                Vector3 across = axis == 0 ? u : -v, along = axis == 0 ? v : -u;
                for (int i = -GridHalfLines; i <= GridHalfLines; i++)
                {
                    float end = (i + GridHalfLines) % 2 == 0 ? half : -half;
                    _gridLines.SetPosition(index++, center + across * (i * size) - along * end);
                    _gridLines.SetPosition(index++, center + across * (i * size) + along * end);
                }
            }
        }

        internal static bool IsHammerEquipped(Player player)
        {
            ItemDrop.ItemData item = player.GetRightItem();
            return item != null && (item == _phantomHammer || item.m_dropPrefab?.name == HammerPrefab);
        }

        internal static bool CtrlHeld() => Input.GetKey(KeyCode.LeftControl);

        internal static bool ShiftHeld() => Input.GetKey(KeyCode.LeftShift);

        internal static bool AltZoomActive(Player player)
        {
            return player == Player.m_localPlayer && Input.GetKey(KeyCode.LeftAlt)
                && player.InPlaceMode() && IsHammerEquipped(player);
        }

        internal static bool GridActive(Player player)
        {
            return GridEnabled && player == Player.m_localPlayer && player.InPlaceMode()
                && IsHammerEquipped(player) && !player.InRepairMode();
        }
    }
}
