/*
 * Builds a dropdown from plain uGUI objects. Create adds the closed field to a layout row, and
 * clicking it calls Open, which lays a full-window dismiss sheet holding the option list over the
 * window's root. At most one list exists at a time, held in the static _open, and Close destroys
 * it, whether through a row click, a click on the sheet, or another click on any field. The list
 * reads the current choice through get when it opens and reports a pick through set; the field
 * then updates its own label. The arrow sprite is drawn into a texture once and cached.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Skald.Client
{
    /// <summary>
    /// A plain dropdown, drawn in the same colours as the rest of the window.
    ///
    /// The list opens below the field, or above it when there is no room below; it lives on the
    /// window's root, over a near-clear backing that catches the click that dismisses it.
    /// </summary>
    internal static class Dropdown
    {
        /// <summary>
        /// Each option row is 30 units tall. The list is capped at 300 units, ten rows, and scrolls
        /// beyond that.
        /// </summary>
        private const float RowHeight = 30f;
        private const float MaxListHeight = 300f;
        private const float BarWidth = 8f;

        private static readonly Color Parchment = new Color(0.88f, 0.84f, 0.76f);
        private static readonly Color Gold = new Color(0.89f, 0.7f, 0.25f);
        /// <summary>
        /// The field is a faint white wash over whatever lies behind it; the list has a near-opaque
        /// dark backing.
        /// </summary>
        private static readonly Color Field = new Color(1f, 1f, 1f, 0.07f);
        private static readonly Color ListBack = new Color(0.1f, 0.09f, 0.09f, 0.98f);

        /// <summary>
        /// The single open sheet, or null. IsOpen and every field's click handler consult it.
        /// </summary>
        private static GameObject _open;
        private static Sprite _arrow;

        public static bool IsOpen => _open != null;

        public static void Close()
        {
            if (_open == null) return;
            UnityEngine.Object.Destroy(_open);
            _open = null;
        }

        /// <summary>The closed control: a small field showing the current choice, with an arrow.</summary>
        public static void Create(RectTransform row, TMP_FontAsset font, string[] options,
            Func<int> get, Action<int> set, float width)
        {
            var go = new GameObject("Dropdown", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(row, false);
            go.GetComponent<Image>().color = Field;

            // Layout hints for the parent row: at least 28 units of height, and the requested
            // width.
            var size = go.AddComponent<LayoutElement>();
            size.minHeight = 28f;
            size.preferredWidth = width;

            var button = go.AddComponent<Button>();
            button.targetGraphic = go.GetComponent<Image>();
            var colours = button.colors;
            colours.highlightedColor = new Color(1f, 1f, 1f, 0.16f);
            colours.pressedColor = new Color(1f, 1f, 1f, 0.24f);
            button.colors = colours;

            // The current index is clamped, so a stored choice past either end shows the nearest
            // option.
            var label = SkaldWindow.Label(go.transform, font, options[Clamp(get(), options)], 16, Parchment, TextAlignmentOptions.Left);
            var labelRect = label.rectTransform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = new Vector2(10f, 2f);
            // The 26-unit right inset keeps the label clear of the arrow, which is 12 units wide
            // and sits 9 units in from the edge.
            labelRect.offsetMax = new Vector2(-26f, -2f);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;

            // The arrow is drawn as a rasterised triangle.
            var chevronGo = new GameObject("Arrow", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            chevronGo.transform.SetParent(go.transform, false);
            var chevron = chevronGo.GetComponent<Image>();
            chevron.sprite = Arrow();
            chevron.color = Gold;
            // The arrow ignores raycasts, so a click on it reaches the field's button beneath.
            chevron.raycastTarget = false;
            var chevronRect = chevronGo.GetComponent<RectTransform>();
            chevronRect.anchorMin = chevronRect.anchorMax = new Vector2(1f, 0.5f);
            chevronRect.pivot = new Vector2(1f, 0.5f);
            chevronRect.sizeDelta = new Vector2(12f, 8f);
            chevronRect.anchoredPosition = new Vector2(-9f, 0f);

            var self = go.GetComponent<RectTransform>();
            button.onClick.AddListener(() =>
            {
                // A click while any list is open closes that list instead, so a second click on
                // the same field shuts it. The pick callback sets the label directly, because the
                // field is not rebuilt after a choice.
                if (_open != null) { Close(); return; }
                Open(self, font, options, get(), i => { set(i); label.text = options[i]; });
            });
        }

        private static void Open(RectTransform field, TMP_FontAsset font, string[] options, int current, Action<int> choose)
        {
            var root = SkaldWindow.Root();
            // Without the window's root there is nowhere to put the list, and nothing opens.
            if (root == null) return;

            _open = new GameObject("DropdownSheet", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            _open.transform.SetParent(root, false);
            // Near-clear, so the sheet still catches the dismissing click.
            _open.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.001f);
            // The sheet stretches over the whole root, so any click outside the list lands on it
            // and closes the list.
            var sheet = _open.GetComponent<RectTransform>();
            sheet.anchorMin = Vector2.zero;
            sheet.anchorMax = Vector2.one;
            sheet.offsetMin = Vector2.zero;
            sheet.offsetMax = Vector2.zero;
            var dismiss = _open.AddComponent<Button>();
            dismiss.transition = Selectable.Transition.None;
            dismiss.onClick.AddListener(Close);

            var listGo = new GameObject("List", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            listGo.transform.SetParent(_open.transform, false);
            listGo.GetComponent<Image>().color = ListBack;
            var list = listGo.GetComponent<RectTransform>();
            // With both anchors at one point, sizeDelta is the rect's size. Its place comes from
            // the world position set below.
            list.anchorMin = list.anchorMax = new Vector2(0.5f, 0.5f);
            list.pivot = new Vector2(0f, 1f);

            // Place the list just below the field, flush with its left edge.
            var corners = new Vector3[4];
            field.GetWorldCorners(corners);
            // World corners come as bottom-left, top-left, top-right, bottom-right. With the pivot
            // at the list's top-left, placing it at corner 0 hangs the list from the field's
            // bottom-left.
            list.position = corners[0];
            // Five options give 5 x 30 + 4 = 154 units. Twelve would need 364 and are cut to 300.
            float height = Mathf.Min(MaxListHeight, options.Length * RowHeight + 4f);
            list.sizeDelta = new Vector2(field.rect.width, height);

            // Flip upward when there is no room below, as at the bottom of the window.
            var rootCorners = new Vector3[4];
            root.GetWorldCorners(rootCorners);
            // The height is in the list's local units, so it is scaled by the root's world scale
            // before it is compared with the root's bottom edge in world space.
            if (corners[0].y - height * root.lossyScale.y < rootCorners[0].y)
            {
                list.pivot = new Vector2(0f, 0f);
                // Pivoted at its bottom-left and placed at the field's top-left corner, the list
                // grows upward from the field.
                list.position = corners[1];
            }

            var outline = listGo.AddComponent<Outline>();
            outline.effectColor = new Color(Gold.r, Gold.g, Gold.b, 0.6f);
            outline.effectDistance = new Vector2(1f, -1f);

            var viewportGo = new GameObject("Viewport", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            viewportGo.transform.SetParent(listGo.transform, false);
            viewportGo.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.001f);
            viewportGo.AddComponent<RectMask2D>();        // clips items as they scroll
            // True exactly when the height was capped below the full run of rows.
            bool scrolling = options.Length * RowHeight + 4f > height;
            var viewport = viewportGo.GetComponent<RectTransform>();
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = new Vector2(2f, 2f);
            // When scrolling, the right inset covers the bar's 8 units, its 4-unit gap from the
            // edge, and 2 more.
            viewport.offsetMax = new Vector2(scrolling ? -(BarWidth + 6f) : -2f, -2f);   // room for the bar

            var contentGo = new GameObject("Content", typeof(RectTransform));
            contentGo.transform.SetParent(viewportGo.transform, false);
            var content = contentGo.GetComponent<RectTransform>();
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0f, 1f);
            // Content is pinned to the viewport's top and is exactly the rows' total height; rows
            // stack downward from it.
            content.sizeDelta = new Vector2(0f, options.Length * RowHeight);
            content.anchoredPosition = Vector2.zero;

            for (int i = 0; i < options.Length; i++)
            {
                // A copy made on each pass: the for loop's i is one variable shared by all the
                // closures, which would otherwise all see options.Length.
                int index = i;
                var rowGo = new GameObject("Option", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                rowGo.transform.SetParent(contentGo.transform, false);
                bool picked = i == current;
                var background = rowGo.GetComponent<Image>();
                // The near-clear background on unchosen rows keeps them hit by raycasts. The
                // chosen row gets a faint gold tint and a gold label.
                background.color = picked ? new Color(Gold.r, Gold.g, Gold.b, 0.18f) : new Color(1f, 1f, 1f, 0.001f);
                var rowRect = rowGo.GetComponent<RectTransform>();
                rowRect.anchorMin = new Vector2(0f, 1f);
                rowRect.anchorMax = new Vector2(1f, 1f);
                rowRect.pivot = new Vector2(0f, 1f);
                rowRect.sizeDelta = new Vector2(0f, RowHeight);
                rowRect.anchoredPosition = new Vector2(0f, -i * RowHeight);

                var rowButton = rowGo.AddComponent<Button>();
                rowButton.targetGraphic = background;
                var rowColours = rowButton.colors;
                // The colour tint multiplies the background's own colour, so values above 1
                // brighten it on hover.
                rowColours.highlightedColor = new Color(1.6f, 1.6f, 1.6f, 1f);
                rowButton.colors = rowColours;
                // Picking a row reports its index first, then destroys the whole sheet.
                rowButton.onClick.AddListener(() => { choose(index); Close(); });

                var label = SkaldWindow.Label(rowGo.transform, font, options[i], 16, picked ? Gold : Parchment, TextAlignmentOptions.Left);
                var labelRect = label.rectTransform;
                labelRect.anchorMin = Vector2.zero;
                labelRect.anchorMax = Vector2.one;
                labelRect.offsetMin = new Vector2(10f, 0f);
                labelRect.offsetMax = new Vector2(-6f, 0f);
                label.textWrappingMode = TextWrappingModes.NoWrap;
            }

            var scroll = viewportGo.AddComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = viewport;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            // Clamped movement stops the content at its ends. A sensitivity of 90 equals the
            // height of three rows.
            scroll.scrollSensitivity = 90f;

            if (scrolling)
            {
                scroll.verticalScrollbar = Bar(listGo.transform);
                // The scrollbar exists only for a scrolling list, and stays visible for as long as
                // the list is open.
                scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            }

            // Come up to the current choice, so it is the one visible on opening.
            if (options.Length * RowHeight > height && current > 0)
                content.anchoredPosition = new Vector2(0f, Mathf.Min(current * RowHeight, options.Length * RowHeight - height + 4f));

            // Moved last among the root's children, so the sheet draws over the window. The
            // starting offset set above stops at the content height minus the viewport, which is 4
            // units shorter than the list. With 20 options and choice 15, 450 is cut to 600 - 300
            // + 4 = 304, the end of the list; choice 5 scrolls 150, which puts that row at the
            // top.
            _open.transform.SetAsLastSibling();   // the sheet draws over the rest of the window
        }

        /// <summary>Assembled by hand: a track, a sliding area and a handle.</summary>
        private static Scrollbar Bar(Transform list)
        {
            var barGo = new GameObject("Scrollbar", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            barGo.transform.SetParent(list, false);
            barGo.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.06f);
            var barRect = barGo.GetComponent<RectTransform>();
            barRect.anchorMin = new Vector2(1f, 0f);
            barRect.anchorMax = new Vector2(1f, 1f);
            barRect.pivot = new Vector2(1f, 0.5f);
            // The track hugs the list's right edge: 8 units wide, 4 units in from the edge, and 4
            // units short of each end.
            barRect.sizeDelta = new Vector2(BarWidth, -8f);
            barRect.anchoredPosition = new Vector2(-4f, 0f);

            var area = new GameObject("Sliding Area", typeof(RectTransform));
            area.transform.SetParent(barGo.transform, false);
            var areaRect = area.GetComponent<RectTransform>();
            areaRect.anchorMin = Vector2.zero;
            areaRect.anchorMax = Vector2.one;
            areaRect.offsetMin = Vector2.zero;
            areaRect.offsetMax = Vector2.zero;

            var handleGo = new GameObject("Handle", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            handleGo.transform.SetParent(area.transform, false);
            var handle = handleGo.GetComponent<Image>();
            handle.color = new Color(Gold.r, Gold.g, Gold.b, 0.75f);
            var handleRect = handleGo.GetComponent<RectTransform>();
            // The Scrollbar sizes and moves the handle through the handle's anchors, so zero
            // offsets make the handle fill exactly the span it is given within the sliding area.
            handleRect.offsetMin = Vector2.zero;
            handleRect.offsetMax = Vector2.zero;

            var bar = barGo.AddComponent<Scrollbar>();
            bar.handleRect = handleRect;
            bar.targetGraphic = handle;
            // BottomToTop puts value 1 at the top, matching the ScrollRect's vertical position,
            // where 1 is the top of the content.
            bar.direction = Scrollbar.Direction.BottomToTop;
            var colours = bar.colors;
            colours.highlightedColor = new Color(1.2f, 1.2f, 1.2f, 1f);
            colours.pressedColor = new Color(0.85f, 0.85f, 0.85f, 1f);
            bar.colors = colours;
            return bar;
        }

        /// <summary>
        /// Keeps an index inside the options' bounds: with 5 options, 7 gives 4 and -1 gives 0.
        /// </summary>
        private static int Clamp(int index, string[] options) { return Mathf.Clamp(index, 0, options.Length - 1); }

        private static Sprite Arrow()
        {
            // Drawn once; every field's arrow shares the cached sprite.
            if (_arrow != null) return _arrow;
            const int w = 24, h = 16;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            // Hidden, not saved, and kept from unused-asset unloading, so the cached sprite stays
            // valid.
            tex.hideFlags = HideFlags.HideAndDontSave;
            // A downward-pointing triangle, its edges softened by pixel coverage.
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Texture row 0 is the bottom, where the half-width is smallest, so the
                    // triangle narrows to its point at the bottom. In row 7 the half-width is 7.5
                    // / 16 x 12 = 5.625; pixel 17, whose centre lies 5.5 from the middle, gets
                    // coverage 5.625 - 5.5 + 0.5 = 0.625.
                    float halfWidth = (y + 0.5f) / h * (w / 2f);
                    float distance = Mathf.Abs(x + 0.5f - w / 2f);
                    float coverage = Mathf.Clamp01(halfWidth - distance + 0.5f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, coverage));
                }
            }
            tex.Apply();
            // The 24 by 16 texture is drawn into the 12 by 8 arrow rect, the same proportions at
            // half the size.
            _arrow = Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f));
            return _arrow;
        }
    }
}
