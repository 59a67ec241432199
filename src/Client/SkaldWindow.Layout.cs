/*
 * Builds the Skald window and fills it with the selected page. Build puts a panel on the
 * inventory's canvas with a border, a title, a Close button, five tab buttons, a rule and a
 * masked, scrolling body. It stores the font, scroll view and content in shared static fields that
 * Show later reads. Show takes the entries from PanelClient, clamps the selected tab, and relabels
 * and recolours the tabs. It rebuilds the body only when the page text differs from the last one
 * drawn, handing it to AdminTab or ProgressBars. Until Build has run there are no tabs and no
 * content, so Show draws nothing.
 */
using System;
using System.Collections.Generic;
using Skald.Server;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Skald.Client
{
    internal static partial class SkaldWindow
    {
        /// <summary>
        /// The index is clamped to the entries rather than to the tabs. For example, with 3 entries
        /// an index of 7 becomes tab 2.
        /// </summary>
        private static void Show(int index)
        {
            List<KeyValuePair<string, string>> entries = new List<KeyValuePair<string, string>>(PanelClient.Entries());
            // With no entries, the tabs, the selected tab and the drawn page are all left as they
            // were.
            if (entries.Count == 0) return;

            _tab = Mathf.Clamp(index, 0, entries.Count - 1);

            for (int i = 0; i < Tabs.Count; i++)
            {
                // Tabs beyond the number of entries are hidden.
                bool used = i < entries.Count;
                Tabs[i].gameObject.SetActive(used);
                if (!used) continue;

                // Drop everything up to the first colon so the tabs read as names.
                string label = entries[i].Key;
                int colon = label.IndexOf(':');
                // For example, a key such as "x:Deeds" becomes "Deeds". A key whose only colon is
                // its last character keeps the whole key, because nothing would follow the colon.
                if (colon >= 0 && colon + 1 < label.Length) label = label.Substring(colon + 1).Trim();

                TabLabels[i].text = label;
                TabLabels[i].color = i == _tab ? Gold : Dim;
            }

            // The tabs are relabelled even when there is no body to fill.
            if (_content == null) return;
            string page = entries[_tab].Value;

            // Nothing to rebuild when the page has not changed.
            if (page == _page) return;
            _page = page;

            if (AdminTab.Owns(entries[_tab].Key))
            {
                // The progress rows are cleared before an admin page is drawn into the same
                // content.
                ProgressBars.Clear(_content);
                AdminTab.Render(_content, _font, page);
            }
            else ProgressBars.Render(_content, _font, page);

            // Forcing the layout lets the size fitter settle the content height before the scroll
            // position is reset. A value of 1 is the top.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            if (_scroll != null) _scroll.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// If the inventory has no parent canvas, this returns with _root still null, and Open
        /// checks for that.
        /// </summary>
        private static void Build(InventoryGui gui)
        {
            Canvas canvas = gui.GetComponentInParent<Canvas>();
            if (canvas == null) return;

            // The font may be null here; Label then tries again to borrow one.
            TMP_FontAsset font = BorrowFont();
            _font = font;

            _root = Panel("SkaldWindow", canvas.transform, Width, Height, Back);
            Border(_root.transform, Width, Height);

            // Title and Close.
            TextMeshProUGUI title = Label(_root.transform, font, "SKALD", 30, Gold, TextAlignmentOptions.Left);
            Place(title.rectTransform, 24, -18, Width - 48, 40);

            Button close = TextButton(_root.transform, font, "Close", 18);
            Place(close.GetComponent<RectTransform>(), Width - 110, -18, 86, 32);
            close.onClick.AddListener(Close);

            // The five pages.
            Tabs.Clear();
            TabLabels.Clear();
            // The tabs are 166 wide at a stride of 172, so their x positions are 24, 196, 368, 540
            // and 712. The last one ends at 878, which is Width minus 22.
            for (int i = 0; i < 5; i++)
            {
                // Each listener captures its own copy of the index. Capturing the loop variable
                // directly would make every tab see its final value, 5.
                int index = i;
                Button tab = TextButton(_root.transform, font, "", 19);
                Place(tab.GetComponent<RectTransform>(), 24 + i * 172, -66, 166, 34);
                tab.onClick.AddListener(() => Show(index));
                Tabs.Add(tab);
                TabLabels.Add(tab.GetComponentInChildren<TextMeshProUGUI>());
            }

            // A rule under the tabs.
            Place(Panel("Rule", _root.transform, Width - 48, 2,
                new Color(Gold.r, Gold.g, Gold.b, 0.5f)).GetComponent<RectTransform>(), 24, -104, Width - 48, 2);

            // The body. The mask is what stops the rows escaping the panel.
            GameObject viewport = Panel("Viewport", _root.transform, Width - 66, Height - 130, new Color(0, 0, 0, 0));
            // The body is 834 wide, which leaves room for the scroll bar at x = Width - 32 = 868.
            Place(viewport.GetComponent<RectTransform>(), 24, -112, Width - 66, Height - 130);
            // Panel turns raycasting off for a transparent colour. It is turned back on here so
            // that the pointer and the wheel over empty parts of the body still reach the
            // ScrollRect.
            viewport.GetComponent<Image>().raycastTarget = true;
            viewport.AddComponent<RectMask2D>();

            GameObject content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(viewport.transform, false);
            RectTransform contentRect = content.GetComponent<RectTransform>();
            // The content stretches across the width, with its anchor and pivot at the top. Rows
            // added to it therefore grow downward from the top of the viewport.
            contentRect.anchorMin = new Vector2(0, 1);
            contentRect.anchorMax = new Vector2(1, 1);
            contentRect.pivot = new Vector2(0, 1);
            contentRect.anchoredPosition = Vector2.zero;
            contentRect.sizeDelta = Vector2.zero;

            // The fitter sets the content's height to the layout's preferred height, which gives
            // the scroll view something to scroll.
            content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            VerticalLayoutGroup layout = content.AddComponent<VerticalLayoutGroup>();
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.spacing = 2;
            // The padding leaves 6 on the right beside the bar and 8 at the bottom.
            layout.padding = new RectOffset(0, 6, 0, 8);

            ScrollRect scroll = viewport.AddComponent<ScrollRect>();
            scroll.content = contentRect;
            scroll.viewport = viewport.GetComponent<RectTransform>();
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.scrollSensitivity = 30;
            // Clamped stops the content from being dragged past its ends.
            scroll.movementType = ScrollRect.MovementType.Clamped;

            // A narrow bar beside the body. Autohide keeps it off the panel until
            // there is something to scroll to.
            scroll.verticalScrollbar = Scrollbar(_root.transform, Width - 32, -112, 8, Height - 130);
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            _scroll = scroll;
            _content = contentRect;

            // Centre it on the screen.
            RectTransform rect = _root.GetComponent<RectTransform>();
            // The root is never positioned with Place. Here its anchors and pivot are centred
            // instead, with its size coming from Panel.
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;

            SkaldPlugin.Log.LogInfo("Built the Skald window.");
        }

        private static GameObject Panel(string name, Transform parent, int width, int height, Color colour)
        {
            // Panels are anchored at the centre by default until Place or the caller repositions
            // them.
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            Image image = go.GetComponent<Image>();
            image.color = colour;
            // A panel that is nearly or fully transparent does not catch clicks, so it never
            // blocks what lies beneath it.
            image.raycastTarget = colour.a > 0.01f;
            go.GetComponent<RectTransform>().sizeDelta = new Vector2(width, height);
            return go;
        }

        /// <summary>
        /// A scroll bar with a track, a sliding area and a handle, built by hand.
        /// </summary>
        private static Scrollbar Scrollbar(Transform parent, float x, float y, float width, float height)
        {
            // The size is cast to int only for Panel; Place then sets the exact float size.
            GameObject track = Panel("Scrollbar", parent, (int)width, (int)height, new Color(1, 1, 1, 0.06f));
            Place(track.GetComponent<RectTransform>(), x, y, width, height);

            GameObject area = new GameObject("Sliding Area", typeof(RectTransform));
            area.transform.SetParent(track.transform, false);
            RectTransform areaRect = area.GetComponent<RectTransform>();
            // The sliding area fills the whole track.
            areaRect.anchorMin = Vector2.zero;
            areaRect.anchorMax = Vector2.one;
            areaRect.offsetMin = Vector2.zero;
            areaRect.offsetMax = Vector2.zero;

            GameObject handle = Panel("Handle", area.transform, 0, 0, new Color(Gold.r, Gold.g, Gold.b, 0.7f));
            RectTransform handleRect = handle.GetComponent<RectTransform>();
            // The offsets are zeroed so the handle's size comes entirely from the anchors the
            // Scrollbar assigns from its value and size.
            handleRect.offsetMin = Vector2.zero;
            handleRect.offsetMax = Vector2.zero;

            Scrollbar bar = track.AddComponent<Scrollbar>();
            bar.handleRect = handleRect;
            bar.targetGraphic = handle.GetComponent<Image>();
            bar.direction = UnityEngine.UI.Scrollbar.Direction.BottomToTop;

            ColorBlock colors = bar.colors;
            // Colour tints multiply the handle's own colour, so a value above 1 brightens it on
            // hover.
            colors.highlightedColor = new Color(1.2f, 1.2f, 1.2f, 1);
            colors.pressedColor = new Color(0.85f, 0.85f, 0.85f, 1);
            bar.colors = colors;
            return bar;
        }

        private static void Border(Transform parent, int width, int height)
        {
            Color colour = new Color(Gold.r, Gold.g, Gold.b, 0.65f);
            // Each vector is x, y, width and height for Place, measured from the top-left. For
            // example, the bottom edge sits at y = -(620 - 2) = -618 with a height of 2.
            Vector4[] edges =
            {
                new Vector4(0, 0, width, 2), new Vector4(0, -(height - 2), width, 2),
                new Vector4(0, 0, 2, height), new Vector4(width - 2, 0, 2, height),
            };
            foreach (Vector4 e in edges)
            {
                RectTransform side = Panel("Edge", parent, (int)e.z, (int)e.w, colour).GetComponent<RectTransform>();
                Place(side, e.x, e.y, e.z, e.w);
            }
        }

        internal static TextMeshProUGUI Label(Transform parent, TMP_FontAsset font, string text, int size, Color colour, TextAlignmentOptions alignment)
        {
            // Build it switched off and switch it on with the words already there.
            GameObject go = new GameObject("Text", typeof(RectTransform));
            go.SetActive(false);
            go.transform.SetParent(parent, false);

            TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
            // A null font triggers one more borrowing attempt. If that also finds nothing, the
            // label keeps TextMeshPro's default font.
            if (font == null) font = BorrowFont();
            if (font != null) label.font = font;
            label.text = text;
            label.fontSize = size;
            label.color = colour;
            label.alignment = alignment;
            label.richText = true;
            // The text does not catch the pointer, so clicks on a button's caption reach the
            // button itself.
            label.raycastTarget = false;

            go.SetActive(true);
            return label;
        }

        private static Button TextButton(Transform parent, TMP_FontAsset font, string text, int size)
        {
            GameObject go = Panel("Button", parent, 100, 30, new Color(1, 1, 1, 0.05f));
            Button button = go.AddComponent<Button>();
            button.targetGraphic = go.GetComponent<Image>();
            ColorBlock colors = button.colors;
            colors.highlightedColor = new Color(1, 1, 1, 0.16f);
            colors.pressedColor = new Color(1, 1, 1, 0.24f);
            button.colors = colors;

            TextMeshProUGUI label = Label(go.transform, font, text, size, Parchment, TextAlignmentOptions.Center);
            RectTransform labelRect = label.rectTransform;
            // The caption stretches over the whole button, so its centre alignment centres it on
            // the button.
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;
            return button;
        }

        private static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            // Placement is always from the parent's top-left corner. Positive x moves right, and y
            // must be zero or negative to move down.
            rect.anchorMin = new Vector2(0, 1);
            rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(0, 1);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(x, y);
        }

        /// <summary>
        /// Borrows the font of the first TextMeshPro label that has one, so Skald's
        /// labels look like the game's rather than like Unity's default.
        /// </summary>
        private static TMP_FontAsset BorrowFont()
        {
            try
            {
                // The search also covers inactive objects, and the first label with a font is the
                // one used. Any exception is swallowed, and the method falls through to return
                // null.
                TextMeshProUGUI[] all = Resources.FindObjectsOfTypeAll<TextMeshProUGUI>();
                foreach (TextMeshProUGUI t in all)
                    if (t != null && t.font != null) return t.font;
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
