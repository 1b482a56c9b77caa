using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NoHammerBuildMenu;

/// <summary>
/// Extra build-mode key hints: build grid, repair mode, grid distance and zoom.
/// They are drawn as a second panel inside the vanilla build hint panel, aligned to
/// its "Rotate" entry. Nothing in the vanilla panel is removed or moved.
/// </summary>
internal static class KeyHintUI
{
    private enum HintVisibility
    {
        /// <summary>Always shown while the panel is shown.</summary>
        Always,
        /// <summary>Hidden in repair mode, transparent unless the grid is enabled.</summary>
        GridOnly,
        /// <summary>Hidden while repair mode is engaged.</summary>
        BuildOnly
    }

    private sealed class Hint
    {
        public string Label;
        public int Column;
        public string[] Keys;
        public HintVisibility Visibility;
        public GameObject Item;
        public CanvasGroup Group;
    }

    /// <summary>
    /// The hint rows and the column each one goes into. Key names are localised, so
    /// "$" tokens match the vanilla panel.
    /// ScrollIcon is not a real key - it stands for the vanilla scroll icon.
    /// </summary>
    private static readonly List<Hint> Hints = new(4)
    {
        new() { Label = "Build grid", Column = 0, Keys = new[] { "Left Ctrl", "$button_mouse1" }, Visibility = HintVisibility.BuildOnly },
        new() { Label = "Repair mode", Column = 0, Keys = new[] { "Left Shift", "$button_mouse1" }, Visibility = HintVisibility.Always },
        new() { Label = "Grid distance", Column = 1, Keys = new[] { "Left Ctrl", ScrollIcon }, Visibility = HintVisibility.GridOnly },
        new() { Label = "Zoom", Column = 1, Keys = new[] { "Left Alt", ScrollIcon }, Visibility = HintVisibility.Always }
    };

    private const string ContainerName = "NoHammerBuildMenu_KeyHints";
    private const string ScrollIcon = "@scroll";
    private const float LabelFontSize = 16f;
    private const float IconHeight = 32f;
    private const float IconScale = 1.8f;
    private const float ColumnSpacing = 40f;
    private const float RowSpacing = 16f;

    private static GameObject _container;
    private static RectTransform _rotateAnchor;
    private static RectTransform _rotateIcon;
    private static Image _rotateIconImage;
    private static bool _createFailed;
    private static bool _layoutDirty;

    // Runs after KeyHints updated the vanilla panel.
    [HarmonyPatch(typeof(KeyHints), nameof(KeyHints.UpdateHints))]
    private static class KeyHints_UpdateHints_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(KeyHints __instance)
        {
            // The panel may have been destroyed by the game - reset the state so it is
            // recreated instead of being toggled through dead references.
            if (_container is not null && _container == null)
            {
                // Reset also clears _createFailed, so a recreated vanilla panel gets a fresh
                // Create attempt.
                Reset();
            }
            Update(__instance, Player.m_localPlayer);
        }
    }

    public static void Update(KeyHints keyHints, Player player)
    {
        // All conditions must hold. With a gamepad active the keyboard hints are hidden.
        bool build = keyHints.m_buildHints != null
            && keyHints.m_buildHints.activeInHierarchy
            && player != null
            && player.InPlaceMode()
            && !ZInput.IsGamepadActive()
            && NoHammerBuildMenuPlugin.IsHammerEquipped(player);

        if (!build)
        {
            if (_container != null && _container.activeSelf)
            {
                _container.SetActive(false);
            }
            return;
        }

        if (_container == null)
        {
            // After one failed Create, _createFailed stops the lookup from running again every
            // frame until Reset.
            if (_createFailed || !Create(keyHints))
            {
                return;
            }
        }

        bool repair = player.InRepairMode();
        bool grid = NoHammerBuildMenuPlugin.GridEnabled;

        foreach (Hint hint in Hints)
        {
            bool visible = true;
            bool dimmed = false;
            switch (hint.Visibility)
            {
                case HintVisibility.BuildOnly:
                    visible = !repair;
                    break;
                case HintVisibility.GridOnly:
                    visible = !repair;
                    dimmed = !grid;
                    break;
            }

            // SetActive is called only on a change, so the layout is rebuilt only when a row
            // appears or disappears.
            if (hint.Item.activeSelf != visible)
            {
                hint.Item.SetActive(visible);
                _layoutDirty = true;
            }
            // Alpha 0 leaves the row active, so it keeps its space and the other rows don't shift
            // when the grid is toggled.
            hint.Group.alpha = dimmed ? 0f : 1f;
        }

        if (!_container.activeSelf)
        {
            _container.SetActive(true);
            _layoutDirty = true;
        }
        if (_layoutDirty)
        {
            // Rebuilds now, so the panel has its new size in this frame before it is aligned.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_container.transform as RectTransform);
            _layoutDirty = false;
        }

        // Runs on every visible update, so the panel follows the Rotate entry whenever the vanilla
        // layout moves it.
        AlignToRotateHint();
    }

    /// <summary>
    /// Aligns the extension panel to the "Rotate" entry: its right edge to the right
    /// edge of the entry's scroll icon, its bottom to the top of the entry. The panel
    /// is pivoted bottom-right.
    /// </summary>
    private static void AlignToRotateHint()
    {
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right. Index 2 is the
        // top-right corner.
        Vector3[] anchorCorners = new Vector3[4];
        _rotateAnchor.GetWorldCorners(anchorCorners);

        // The icon's rect can be larger than the drawn sprite, so use the width the
        // sprite renders at: its width height ratio, limited by the rect.
        Rect rect = _rotateIcon.rect;
        // Values are in local units. For example, a rect of 40x32 with sprite aspect 0.6 gives
        // min(40, 19.2) = 19.2, which is then scaled by lossyScale.x.
        float iconWorldWidth = Mathf.Min(rect.width, rect.height * SpriteAspect(_rotateIconImage));

        // The icon's rect is pivot-relative, convert its centre to world space and
        // move it to the icon's right edge.
        float iconRight = _rotateIcon.TransformPoint(rect.center).x
                          + iconWorldWidth / 2 * _rotateIcon.lossyScale.x;

        // With the bottom-right pivot, this places the panel's bottom-right corner on the icon's
        // right edge at the entry's top.
        _container.transform.position = new Vector3(iconRight, anchorCorners[2].y, anchorCorners[2].z);
    }

    /// <summary>
    /// Builds the panel from copies of the vanilla build-key row: the "Copy" entry serves
    /// as a template keyhint (copied per hint, children replaced), and the vanilla scroll
    /// icon is copied from "rotate".
    /// Done lazily on the first frame the panel is needed.
    /// </summary>
    private static bool Create(KeyHints keyHints)
    {
        // template and scrollTemplate need no check of their own, because if either is missing the
        // children looked up from it are null too.
        Transform root = keyHints.m_buildHints.transform.Find("Keyboard");
        Transform template = root != null ? root.Find("Copy") : null;
        Transform scrollTemplate = root != null ? root.Find("rotate") : null;
        Transform textTemplate = template != null ? template.Find("Text") : null;
        Transform plusTemplate = template != null ? template.Find("Text (1)") : null;
        Transform keyTemplate = template != null ? template.Find("key_bkg") : null;
        Transform scrollIconTemplate = scrollTemplate != null ? scrollTemplate.Find("mousew_icon") : null;
        HorizontalLayoutGroup vanillaLayout = root != null ? root.GetComponent<HorizontalLayoutGroup>() : null;
        if (textTemplate == null || plusTemplate == null || keyTemplate == null || scrollIconTemplate == null || vanillaLayout == null)
        {
            _createFailed = true;
            Debug.LogWarning("NoHammerBuildMenu: vanilla build key hints layout not as expected, not adding key hints.");
            return false;
        }

        RectTransform container = new GameObject(ContainerName, typeof(RectTransform)).GetComponent<RectTransform>();
        // With worldPositionStays false, the container takes the parent's local space instead of
        // keeping a world position.
        container.SetParent(keyHints.m_buildHints.transform, false);
        // A bottom-right pivot makes the content size fitter grow the panel left and up, away from
        // the aligned corner.
        container.pivot = new Vector2(1, 0);

        HorizontalLayoutGroup layout = container.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.spacing = ColumnSpacing;
        layout.childAlignment = TextAnchor.LowerRight;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;

        ContentSizeFitter fitter = container.gameObject.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // The column count is the highest Column + 1. For example, columns 0 and 1 give 2.
        int columns = 0;
        foreach (Hint hint in Hints)
        {
            columns = Mathf.Max(columns, hint.Column + 1);
        }
        Transform[] columnTransforms = new Transform[columns];
        for (int i = 0; i < columns; i++)
        {
            GameObject column = new GameObject($"{ContainerName}_Column{i}", typeof(RectTransform));
            column.transform.SetParent(container, false);
            VerticalLayoutGroup columnLayout = column.AddComponent<VerticalLayoutGroup>();
            columnLayout.spacing = RowSpacing;
            // The rightmost column is right aligned, every other column left aligned.
            columnLayout.childAlignment = i == columns - 1 ? TextAnchor.LowerRight : TextAnchor.LowerLeft;
            columnLayout.childControlWidth = true;
            columnLayout.childControlHeight = true;
            columnLayout.childForceExpandWidth = false;
            columnLayout.childForceExpandHeight = false;
            columnTransforms[i] = column.transform;
        }

        foreach (Hint hint in Hints)
        {
            // Copy the full template row, then strip it back down to our keys.
            GameObject item = UnityEngine.Object.Instantiate(template.gameObject, columnTransforms[hint.Column], false);
            item.name = $"NoHammerBuildMenu_Hint_{hint.Label}";
            // The copy takes the template's active state, which may be off.
            item.SetActive(true);
            // Runs backwards because DestroyImmediate removes each child at once, shifting the
            // indices after it.
            for (int i = item.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(item.transform.GetChild(i).gameObject);
            }

            // Children are always label, key, "+", key. EqualiseColumnWidths relies on the same
            // index meaning the same role in every row.
            AddText(textTemplate, item.transform, hint.Label);

            for (int i = 0; i < hint.Keys.Length; i++)
            {
                if (i > 0)
                {
                    AddText(plusTemplate, item.transform, "+");
                }

                if (hint.Keys[i] == ScrollIcon)
                {
                    GameObject scroll = UnityEngine.Object.Instantiate(scrollIconTemplate.gameObject, item.transform, false);
                    scroll.SetActive(true);
                    // Keep the icon's shape, the layout would stretch it.
                    Image image = scroll.GetComponent<Image>();
                    image.preserveAspect = true;
                    // Scale the icon up. UI layout sizes ignore the transform scale, so
                    // the cell width is scaled along with the visuals.
                    float aspect = SpriteAspect(image);
                    LayoutElement layoutElement = scroll.GetComponent<LayoutElement>() ?? scroll.AddComponent<LayoutElement>();
                    // For example, aspect 0.6 gives a layout width of 32 * 0.6 * 1.8 = 34.56. The
                    // layout height stays 32 while the scale draws the icon at 57.6.
                    layoutElement.minWidth = layoutElement.preferredWidth = IconHeight * aspect * IconScale;
                    layoutElement.minHeight = layoutElement.preferredHeight = IconHeight;
                    layoutElement.flexibleWidth = layoutElement.flexibleHeight = 0f;
                    scroll.transform.localScale = new Vector3(IconScale, IconScale, 1f);
                }
                else
                {
                    GameObject key = UnityEngine.Object.Instantiate(keyTemplate.gameObject, item.transform, false);
                    key.SetActive(true);
                    key.GetComponentInChildren<TextMeshProUGUI>().text = Localization.instance.Localize(hint.Keys[i]);
                }
            }

            hint.Item = item;
            // The CanvasGroup alpha fades the row together with all its children.
            hint.Group = item.GetComponent<CanvasGroup>() ?? item.AddComponent<CanvasGroup>();
        }

        // Rebuild the layout once so the element widths below can be measured.
        LayoutRebuilder.ForceRebuildLayoutImmediate(container);

        // Give the elements at the same position within the rows of a column equal
        // widths, so the labels and keys of those rows line up.
        for (int i = 0; i < columns; i++)
        {
            EqualiseColumnWidths(i);
        }

        // The fields are set only after everything is built. A non-null _container is what marks
        // Create as done.
        _rotateAnchor = scrollTemplate as RectTransform;
        _rotateIcon = scrollIconTemplate as RectTransform;
        _rotateIconImage = scrollIconTemplate.GetComponent<Image>();
        _container = container.gameObject;
        // Forces the first Update after Create to rebuild the layout.
        _layoutDirty = true;
        return true;
    }

    private static void EqualiseColumnWidths(int column)
    {
        List<Transform> items = new();
        foreach (Hint hint in Hints)
        {
            if (hint.Column == column)
            {
                items.Add(hint.Item.transform);
            }
        }

        // Uses the fewest children of any row, so indices past the shortest row keep their natural
        // width.
        int visualRows = int.MaxValue;
        foreach (Transform item in items)
        {
            visualRows = Mathf.Min(visualRows, item.childCount);
        }

        for (int i = 0; i < visualRows; i++)
        {
            float width = 0f;
            foreach (Transform item in items)
            {
                // Reads widths produced by the forced rebuild in Create.
                width = Mathf.Max(width, ((RectTransform)item.GetChild(i)).rect.width);
            }
            foreach (Transform item in items)
            {
                GameObject element = item.GetChild(i).gameObject;
                LayoutElement layoutElement = element.GetComponent<LayoutElement>() ?? element.AddComponent<LayoutElement>();
                // minWidth only raises narrower elements. For example, widths 80 and 95 both
                // become at least 95.
                layoutElement.minWidth = width;
            }
        }
    }

    private static float SpriteAspect(Image image)
    {
        // 0.6 is the fallback when the image has no sprite.
        return image.sprite != null ? image.sprite.rect.width / image.sprite.rect.height : 0.6f;
    }

    private static void AddText(Transform template, Transform parent, string text)
    {
        GameObject element = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
        element.SetActive(true);
        // Drop the template's layout element so the copy keeps its natural size.
        LayoutElement layoutElement = element.GetComponent<LayoutElement>();
        if (layoutElement != null)
        {
            // DestroyImmediate rather than Destroy, because Destroy would take effect only at
            // frame end, after Create has already measured widths.
            UnityEngine.Object.DestroyImmediate(layoutElement);
        }
        TextMeshProUGUI tmp = element.GetComponent<TextMeshProUGUI>();
        // A fixed size with no wrapping keeps every label on one line at the same size, regardless
        // of the template's box.
        tmp.enableAutoSizing = false;
        tmp.fontSize = LabelFontSize;
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        tmp.text = text;
    }

    /// <summary>
    /// Only drops the references and never destroys objects. It is called when the panel is already
    /// gone.
    /// </summary>
    public static void Reset()
    {
        _container = null;
        _rotateAnchor = null;
        _rotateIcon = null;
        _rotateIconImage = null;
        _createFailed = false;
        foreach (Hint hint in Hints)
        {
            hint.Item = null;
            hint.Group = null;
        }
    }
}
