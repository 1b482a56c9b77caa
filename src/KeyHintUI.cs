/*
 * Adds a block of extra build-mode key hints beside the vanilla key hint panel whenever the hint
 * panel is shown in place mode, with keyboard input and with IsHammerEquipped true. A Harmony
 * postfix on KeyHints.UpdateHints calls Update after each vanilla hint update. Update hides the
 * block when those conditions fail. Otherwise it builds the block once from copies of vanilla hint
 * objects through Create, shows or fades each hint by repair mode and grid state, rebuilds the
 * layout only when something changed, and pins the block above the rotate hint. While a piece is
 * being moved it also swaps the vanilla build menu label for an abort text. Reset drops every
 * cached reference when the Hud is replaced, so the next update builds everything again.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NoHammerBuildMenu
{
    /// <summary>
    /// Extra build mode key hints, shown in a spot not used by the original key hints.
    /// Extra hints are generated from copies of the original key hint items,
    /// and shown when build mode is active.
    /// </summary>
    internal static class KeyHintUI
    {
        private const string ContainerName = "NoHammerBuildMenu_KeyHints";
        /// <summary>Marker key string for a scroll wheel icon.</summary>
        private const string ScrollIcon = "@scroll";
        private const float LabelFontSize = 16f;
        private const float IconHeight = 32f;
        /// <summary>
        /// The wheel icon is enlarged through localScale, and its layout width is multiplied by the
        /// same factor so neighbours make room for it. Its layout height stays at IconHeight, so
        /// the scaled icon draws taller than the row reserves: with aspect 0.6 the layout cell is
        /// 34.56 by 32.
        /// </summary>
        private const float IconScale = 1.8f;

        private const float ColumnSpacing = 40f;
        private const float RowSpacing = 16f;

        /// <summary>
        /// Always hints stay visible. GridOnly hints are inactive in repair mode and turn fully
        /// transparent while the grid is off. BuildOnly hints are only inactive in repair mode.
        /// </summary>
        private enum HintVisibility
        {
            Always,
            GridOnly,
            BuildOnly,
        }

        private sealed class Hint
        {
            public string Label;
            /// <summary>
            /// Create makes one column for each index from 0 up to the highest Column, so the
            /// current list gives two columns.
            /// </summary>
            public int Column;
            /// <summary>
            /// Each entry is localized into a key box, except ScrollIcon, which becomes a copy of
            /// the vanilla wheel icon; entries are joined by "+" texts.
            /// </summary>
            public string[] Keys;
            public HintVisibility Visibility;

            /// <summary>Generated key hint instance. Null until created.</summary>
            public GameObject Item;
            /// <summary>Canvas group of the item, used for fading. Null until created.</summary>
            public CanvasGroup Group;
        }

        /// <summary>
        /// List order sets the row order inside each column. The Item and Group fields hold objects
        /// owned by the current Hud and are shared by Create, Update, EqualiseColumnWidths and
        /// Reset.
        /// </summary>
        private static readonly System.Collections.Generic.List<Hint> Hints = new System.Collections.Generic.List<Hint>(5)
        {
            new Hint { Label = "$nhbm_hint_move", Column = 0, Keys = new[] { "Left Ctrl", "$button_mouse2" }, Visibility = HintVisibility.Always },
            new Hint { Label = "$nhbm_hint_grid", Column = 0, Keys = new[] { "Left Ctrl", "$button_mouse1" }, Visibility = HintVisibility.BuildOnly },
            new Hint { Label = "$nhbm_hint_repair", Column = 0, Keys = new[] { "Left Shift", "$button_mouse1" }, Visibility = HintVisibility.Always },
            new Hint { Label = "$nhbm_hint_grid_distance", Column = 1, Keys = new[] { "Left Ctrl", ScrollIcon }, Visibility = HintVisibility.GridOnly },
            new Hint { Label = "$nhbm_hint_zoom", Column = 1, Keys = new[] { "Left Alt", ScrollIcon }, Visibility = HintVisibility.Always },
        };

        /// <summary>
        /// Non-null only after Create succeeded, which is how Update knows the hints already exist.
        /// </summary>
        private static GameObject _container;

        /// <summary>Original rotate hint, used as the anchor for positioning the container.</summary>
        private static RectTransform _rotateAnchor;
        /// <summary>Mouse wheel icon inside the original rotate hint, matched for position and size.</summary>
        private static RectTransform _rotateIcon;
        private static Image _rotateIconImage;

        /// <summary>Attempt failed, don't retry until reset.</summary>
        private static bool _createFailed;
        /// <summary>
        /// Set when a hint's active state changes or the container is shown again, so the layout is
        /// rebuilt once rather than every frame.
        /// </summary>
        private static bool _layoutDirty;

        public static void Update(KeyHints keyHints, Player player)
        {
            // Fixed build mode text to avoid incorrect Enter or Backspace hints
            UpdateAbortHint(keyHints);

            // Every condition must hold; a null player, gamepad input or the hint panel being
            // hidden all hide the extra hints.
            bool hammerSelected = keyHints.m_buildHints != null
                && keyHints.m_buildHints.activeInHierarchy
                && player != null
                && player.InPlaceMode()
                && !ZInput.IsGamepadActive()
                && NoHammerBuildMenuPlugin.IsHammerEquipped(player);

            if (!hammerSelected)
            {
                if (_container != null && _container.activeSelf)
                {
                    _container.SetActive(false);
                }
                return;
            }

            if (_container == null)
            {
                // A failed build latches _createFailed, so the vanilla hierarchy is not searched
                // again every frame until Reset.
                if (_createFailed || !Create(keyHints)) return;
            }

            bool repairMode = player.InRepairMode();
            bool gridEnabled = NoHammerBuildMenuPlugin.GridEnabled;

            foreach (Hint hint in Hints)
            {
                bool hintActive = true;
                bool hintTransparent = false;
                // Always hints match no case and keep the defaults: active and opaque.
                switch (hint.Visibility)
                {
                    case HintVisibility.GridOnly:
                        hintActive = !repairMode;
                        // Fading with alpha instead of deactivating keeps the hint's layout space,
                        // so turning the grid on or off does not shift the other hints.
                        hintTransparent = !gridEnabled;
                        break;
                    case HintVisibility.BuildOnly:
                        hintActive = !repairMode;
                        break;
                }

                // SetActive is only called on a real change, which also limits layout rebuilds to
                // frames where rows appear or vanish.
                if (hint.Item.activeSelf != hintActive)
                {
                    hint.Item.SetActive(hintActive);
                    _layoutDirty = true;
                }

                hint.Group.alpha = hintTransparent ? 0f : 1f;
            }

            if (!_container.activeSelf)
            {
                _container.SetActive(true);
                _layoutDirty = true;
            }

            if (_layoutDirty)
            {
                // The container's ContentSizeFitter must apply the new size now; with its
                // bottom-right pivot the block grows left and up from the point AlignToRotateHint
                // sets.
                LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)_container.transform);
                _layoutDirty = false;
            }

            // Runs every frame while shown, so the block follows the rotate hint if the vanilla
            // layout moves it.
            AlignToRotateHint();
        }

        private static TextMeshProUGUI _buildMenuLabel;
        /// <summary>
        /// Holds the vanilla label text while the abort text is shown; null means there is nothing
        /// to restore.
        /// </summary>
        private static string _buildMenuText;

        // Vanilla always shows the build menu hint, even when Enter/Backspace can't be used
        private static void UpdateAbortHint(KeyHints keyHints)
        {
            // Looked up lazily and again after Reset, since the label belongs to the current Hud.
            if (_buildMenuLabel == null && keyHints.m_buildHints != null)
            {
                Transform buildMenu = keyHints.m_buildHints.transform.Find("Keyboard/BuildMenu/Text");
                _buildMenuLabel = buildMenu != null ? buildMenu.GetComponent<TextMeshProUGUI>() : null;
                _buildMenuText = null;
            }
            if (_buildMenuLabel == null) return;

            if (PieceMover.Moving)
            {
                // Saved only on the first moving frame, so later frames never store the abort text
                // as the original.
                if (_buildMenuText == null)
                {
                    _buildMenuText = _buildMenuLabel.text;
                }
                _buildMenuLabel.text = Localization.instance.Localize("$nhbm_hint_abort");
            }
            else if (_buildMenuText != null)
            {
                _buildMenuLabel.text = _buildMenuText;
                _buildMenuText = null;
            }
        }

        /// <summary>
        /// Stays above the rotate key hint and aligns its wheel icon with the original one.
        /// </summary>
        private static void AlignToRotateHint()
        {
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners[2]
            // is the rotate hint's top-right corner; the block's bottom edge is placed on it.
            Vector3[] corners = new Vector3[4];
            _rotateAnchor.GetWorldCorners(corners);

            Rect iconRect = _rotateIcon.rect;
            // The visible sprite is as wide as the rect's height times the aspect, capped at the
            // rect width. For a 40 by 30 rect and aspect 0.6 that is 18, and centerX becomes the
            // icon centre plus 9 times the world scale, which is the sprite's right edge.
            float iconWidth = Mathf.Min(iconRect.width, iconRect.height * SpriteAspect(_rotateIconImage));
            float centerX = _rotateIcon.TransformPoint(iconRect.center).x
                + iconWidth / 2f * _rotateIcon.lossyScale.x;

            _container.transform.position = new Vector3(centerX, corners[2].y, corners[2].z);
        }

        private static bool Create(KeyHints keyHints)
        {
            // Each lookup relies on vanilla child names; if any needed object is missing, the
            // whole build is abandoned rather than creating a partial block.
            Transform keyboard = keyHints.m_buildHints.transform.Find("Keyboard");
            Transform template = keyboard != null ? keyboard.Find("Copy") : null;
            Transform rotate = keyboard != null ? keyboard.Find("rotate") : null;
            Transform textTemplate = template != null ? template.Find("Text") : null;
            Transform plusTemplate = template != null ? template.Find("Text (1)") : null;
            Transform backgroundTemplate = template != null ? template.Find("key_bkg") : null;
            Transform iconTemplate = rotate != null ? rotate.Find("mousew_icon") : null;
            var vanillaLayout = keyboard != null ? keyboard.GetComponent<HorizontalLayoutGroup>() : null;

            if (textTemplate == null || plusTemplate == null || backgroundTemplate == null
                || iconTemplate == null || vanillaLayout == null)
            {
                _createFailed = true;
                Debug.LogWarning("NoHammerBuildMenu: vanilla build key hints layout not as expected, not adding key hints.");
                return false;
            }

            RectTransform root = new GameObject(ContainerName, typeof(RectTransform)).GetComponent<RectTransform>();
            // Passing false keeps local values, so the new container takes the hint panel's scale
            // instead of being compensated to world space.
            root.SetParent(keyHints.m_buildHints.transform, false);
            // Container is positioned by its bottom right corner
            root.pivot = new Vector2(1f, 0f);

            HorizontalLayoutGroup layout = root.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = ColumnSpacing;
            layout.childAlignment = TextAnchor.LowerRight;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            // Sizes the container to the preferred size of its columns, which the pivot then
            // anchors at the bottom-right.
            ContentSizeFitter fitter = root.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            int columnCount = 0;
            // With columns 0 and 1 in use, columnCount is 2.
            foreach (Hint hint in Hints) columnCount = Mathf.Max(columnCount, hint.Column + 1);
            Transform[] columns = new Transform[columnCount];
            for (int i = 0; i < columnCount; i++)
            {
                var column = new GameObject("NoHammerBuildMenu_KeyHints_Column" + i, typeof(RectTransform));
                column.transform.SetParent(root, false);
                var columnLayout = column.AddComponent<VerticalLayoutGroup>();
                columnLayout.spacing = RowSpacing;
                // The last column is right-aligned so its rows end at the container's right edge,
                // where the wheel icons are lined up with the vanilla one; other columns are
                // left-aligned.
                columnLayout.childAlignment = i == columnCount - 1
                    ? TextAnchor.LowerRight
                    : TextAnchor.LowerLeft;
                columnLayout.childControlWidth = true;
                columnLayout.childControlHeight = true;
                columnLayout.childForceExpandWidth = false;
                columnLayout.childForceExpandHeight = false;
                columns[i] = column.transform;
            }

            // Copies of the original hint item, with its children replaced by label and keys.
            foreach (Hint hint in Hints)
            {
                GameObject item = Object.Instantiate(template.gameObject, columns[hint.Column], false);
                // The label without its leading "$" makes the name, for example
                // "NoHammerBuildMenu_Hint_nhbm_hint_move".
                item.name = "NoHammerBuildMenu_Hint_" + hint.Label.TrimStart('$');
                item.SetActive(true);

                // Children are destroyed from the end because indices shift as they go, and
                // DestroyImmediate removes them before the new children are added and laid out.
                for (int i = item.transform.childCount - 1; i >= 0; i--)
                {
                    Object.DestroyImmediate(item.transform.GetChild(i).gameObject);
                }

                // A row is the label followed by its keys, for example the move row: label, "Left
                // Ctrl" box, "+", right mouse button box.
                AddText(textTemplate, item.transform, Localization.instance.Localize(hint.Label));
                for (int i = 0; i < hint.Keys.Length; i++)
                {
                    if (i > 0) AddText(plusTemplate, item.transform, "+");

                    if (hint.Keys[i] == ScrollIcon)
                    {
                        // Copy of the original wheel icon, scaled up
                        GameObject icon = Object.Instantiate(iconTemplate.gameObject, item.transform, false);
                        icon.SetActive(true);
                        Image iconImage = icon.GetComponent<Image>();
                        iconImage.preserveAspect = true;
                        float iconAspect = SpriteAspect(iconImage);
                        LayoutElement layoutElement = icon.GetComponent<LayoutElement>()
                            ?? icon.AddComponent<LayoutElement>();
                        // Min and preferred are set to the same value and flexible to zero, so the
                        // layout groups give the icon exactly this cell.
                        layoutElement.minWidth = layoutElement.preferredWidth = IconHeight * iconAspect * IconScale;
                        layoutElement.minHeight = layoutElement.preferredHeight = IconHeight;
                        layoutElement.flexibleWidth = layoutElement.flexibleHeight = 0f;
                        icon.transform.localScale = new Vector3(IconScale, IconScale, 1f);
                    }
                    else
                    {
                        var background = Object.Instantiate(backgroundTemplate.gameObject, item.transform, false);
                        background.SetActive(true);
                        background.GetComponentInChildren<TextMeshProUGUI>().text = Localization.instance.Localize(hint.Keys[i]);
                    }
                }

                hint.Item = item;
                // Update changes this group's alpha to fade GridOnly hints without touching their
                // active state.
                hint.Group = item.GetComponent<CanvasGroup>() ?? item.AddComponent<CanvasGroup>();
            }

            // Rect widths must be calculated before EqualiseColumnWidths reads them.
            LayoutRebuilder.ForceRebuildLayoutImmediate(root);
            for (int col = 0; col < columnCount; col++)
            {
                EqualiseColumnWidths(col);
            }

            // The rotate hint and its icon stay cached for AlignToRotateHint, which reads them
            // every frame.
            _rotateAnchor = rotate as RectTransform;
            _rotateIcon = iconTemplate as RectTransform;
            _rotateIconImage = iconTemplate.GetComponent<Image>();

            _container = root.gameObject;
            // Forces a layout rebuild on the first Update that shows the new block.
            _layoutDirty = true;
            return true;
        }

        /// <summary>
        /// Gives the children at the same position in every row of a column
        /// the width of the widest of them.
        /// </summary>
        private static void EqualiseColumnWidths(int column)
        {
            // Rows are gathered in Hints order. Only positions that every row in the column has
            // are matched. In column 0 each row has label, key, "+", key, so all four positions
            // line up across its rows.
            var rows = new System.Collections.Generic.List<Transform>();
            foreach (Hint hint in Hints)
            {
                if (hint.Column == column) rows.Add(hint.Item.transform);
            }

            int childCount = int.MaxValue;
            foreach (Transform row in rows) childCount = Mathf.Min(childCount, row.childCount);

            for (int i = 0; i < childCount; i++)
            {
                float width = 0f;
                foreach (Transform row in rows)
                {
                    width = Mathf.Max(width, ((RectTransform)row.GetChild(i)).rect.width);
                }
                foreach (Transform row in rows)
                {
                    GameObject child = row.GetChild(i).gameObject;
                    LayoutElement layoutElement = child.GetComponent<LayoutElement>()
                        ?? child.AddComponent<LayoutElement>();
                    // Only minWidth is raised; a child whose preferred width is larger still gets
                    // that width from the layout.
                    layoutElement.minWidth = width;
                }
            }
        }

        /// <summary>Sprite width/height, or a typical mouse wheel sprite's when unknown.</summary>
        private static float SpriteAspect(Image image)
        {
            // Width over height of the sprite's rect, falling back to 0.6 when the Image has no
            // sprite.
            return image.sprite != null
                ? image.sprite.rect.width / image.sprite.rect.height
                : 0.6f;
        }

        /// <summary>
        /// Adds a new copy of a key hint text template, removing any existing layout element.
        /// </summary>
        private static void AddText(Transform template, Transform parent, string text)
        {
            GameObject clone = Object.Instantiate(template.gameObject, parent, false);
            clone.SetActive(true);
            var layoutElement = clone.GetComponent<LayoutElement>();
            // Removing the template's LayoutElement lets the text's own preferred size set its
            // width, which EqualiseColumnWidths then measures.
            if (layoutElement != null) Object.DestroyImmediate(layoutElement);

            TextMeshProUGUI label = clone.GetComponent<TextMeshProUGUI>();
            // Large labels ($nhbm_hint_grid_distance) must not wrap their containing cells
            label.enableAutoSizing = false;
            label.fontSize = LabelFontSize;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.text = text;
        }

        /// <summary>Called when Hud instance changes. Hint objects are destroyed with the old Hud.</summary>
        public static void Reset()
        {
            // Nulling these makes the next Update run Create again, search for the build menu
            // label again, and allows creation after an earlier failure.
            _container = null;
            _rotateAnchor = null;
            _rotateIcon = null;
            _rotateIconImage = null;
            _createFailed = false;
            _buildMenuLabel = null;
            _buildMenuText = null;
            foreach (Hint hint in Hints)
            {
                // These objects were destroyed with the old Hud; clearing them keeps stale
                // references out of the next build.
                hint.Item = null;
                hint.Group = null;
            }
        }

        /// <summary>
        /// Creates and updates hints right after the original hints were updated.
        /// </summary>
        [HarmonyPatch(typeof(KeyHints), "UpdateHints")]
        private static class KeyHints_UpdateHints_Patch
        {
            /// <summary>
            /// Runs after the vanilla method, so the vanilla hint objects are already updated when
            /// the extra hints are shown or hidden.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(KeyHints __instance)
            {
                // Unity fake null check: the container is destroyed together with the old Hud
                if ((object)_container != null && _container == null)
                {
                    Reset();
                }
                // Player.m_localPlayer can be null, for example before a player exists; Update
                // hides the block in that case.
                Update(__instance, Player.m_localPlayer);
            }
        }
    }
}
