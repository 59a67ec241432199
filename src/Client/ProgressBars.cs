/*
 * Turns a page of server text into UI rows under a content transform, drawing any text bar as an
 * animated gold fill. Render first clears the content and the shared bar list. Then, line by line,
 * it adds either a plain label or a horizontal row made of an indent or leading words, a bar track
 * and any trailing words. Every bar it draws goes into a static list that Animate walks each
 * frame, moving Shown towards Target and writing it to the fill's anchorMax.x. Clear and Reset
 * empty that list, so bars from an earlier page stop being animated.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Skald.Client
{
    /// <summary>
    /// Draws a page the server sent, a row per line. A text bar in a line, such as [###-------], is
    /// drawn as a real bar that grows to its length, and the rest of the line stands beside it.
    /// </summary>
    internal static class ProgressBars
    {
        // The server's bars and gauges: ten cells of a mark, then dashes.
        private static readonly Regex TextBar = new Regex(@"\[(?<full>[#=]*)(?<empty>-*)\]");
        /// <summary>
        /// Every bar has this width whatever its cell count; only the fraction of it that is filled
        /// comes from the text.
        /// </summary>
        private const float BarWidth = 160f;
        // A full bar fills in about half a second.
        private const float Speed = 2f;

        /// <summary>
        /// Fill is the gold child rect; Shown is the fraction drawn so far and Target the fraction
        /// from the text, both between 0 and 1.
        /// </summary>
        private sealed class Bar
        {
            public RectTransform Fill;
            public float Shown;
            public float Target;
        }

        /// <summary>
        /// Shared by Render and Animate; holds only the bars of the page drawn last.
        /// </summary>
        private static readonly List<Bar> Bars = new List<Bar>();
        private static readonly Color Parchment = new Color(0.88f, 0.84f, 0.76f);
        private static readonly Color Gold = new Color(0.89f, 0.70f, 0.25f);

        public static void Render(RectTransform content, TMP_FontAsset font, string page)
        {
            Clear(content);
            foreach (string raw in (page ?? "").Replace("\r", "").Split('\n'))
            {
                Match bar = TextBar.Match(raw);
                // "[###-------]" gives 3 full and 7 empty, so cells is 10 and the ratio is 0.3;
                // "[]" matches with 0 cells and stays plain text.
                int cells = bar.Success ? bar.Groups["full"].Length + bar.Groups["empty"].Length : 0;
                if (cells == 0)
                {
                    // A blank line gets a single space and a 10-pixel height, so it still leaves a
                    // short gap in the page.
                    var text = SkaldWindow.Label(content, font, raw.Length > 0 ? raw : " ", 17, Parchment, TextAlignmentOptions.TopLeft);
                    text.gameObject.AddComponent<LayoutElement>().minHeight = raw.Length > 0 ? 22f : 10f;
                    continue;
                }

                var row = new GameObject("Row", typeof(RectTransform), typeof(LayoutElement), typeof(HorizontalLayoutGroup));
                row.transform.SetParent(content, false);
                row.GetComponent<LayoutElement>().minHeight = 24f;
                var group = row.GetComponent<HorizontalLayoutGroup>();
                group.spacing = 8f;
                group.childControlWidth = true;
                group.childControlHeight = true;
                group.childForceExpandWidth = false;
                group.childAlignment = TextAnchor.MiddleLeft;

                // Indent kept from the text, so a bar lines up under its heading as the text did.
                string before = raw.Substring(0, bar.Index);
                // A prefix of only spaces becomes a spacer 8 pixels per character, so four spaces
                // give 32; any other prefix is shown as words before the bar.
                if (before.Trim().Length == 0 && before.Length > 0)
                {
                    var indent = new GameObject("Indent", typeof(RectTransform), typeof(LayoutElement));
                    indent.transform.SetParent(row.transform, false);
                    indent.GetComponent<LayoutElement>().preferredWidth = before.Length * 8f;
                }
                else if (before.Length > 0) Words(row.transform, font, before.Trim());

                Bars.Add(Draw(row.transform, (float)bar.Groups["full"].Length / cells));
                // Only the first match in a line becomes a bar; any later bracket text stays
                // inside these trailing words.
                string after = raw.Substring(bar.Index + bar.Length).Trim();
                if (after.Length > 0) Words(row.transform, font, after);
            }
        }

        public static void Clear(RectTransform content)
        {
            // The bar list is emptied even when there is no content to clear.
            Bars.Clear();
            if (content == null) return;
            var children = new List<Transform>();
            for (int i = 0; i < content.childCount; i++) children.Add(content.GetChild(i));
            foreach (var child in children) Object.Destroy(child.gameObject);
        }

        /// <summary>Each bar grows towards its length a little every frame.</summary>
        public static void Animate(float dt)
        {
            foreach (var bar in Bars)
            {
                // A fill destroyed with its row reads as null and is skipped; growth only goes up,
                // so a bar at its target stays put.
                if (bar.Fill == null || bar.Shown >= bar.Target) continue;
                // At dt 0.016 a bar gains 0.032 each frame and stops exactly at Target.
                bar.Shown = Mathf.Min(bar.Target, bar.Shown + dt * Speed);
                bar.Fill.anchorMax = new Vector2(bar.Shown, 1f);
            }
        }

        public static void Reset()
        {
            Bars.Clear();
        }

        /// <summary>
        /// A faint white track, 160 by 12, with a gold child that the anchors stretch across part
        /// of it.
        /// </summary>
        private static Bar Draw(Transform row, float ratio)
        {
            var track = new GameObject("Bar", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(LayoutElement));
            track.transform.SetParent(row, false);
            track.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.08f);
            var size = track.GetComponent<LayoutElement>();
            size.preferredWidth = BarWidth;
            size.minWidth = BarWidth;
            size.preferredHeight = 12f;

            var fill = new GameObject("Fill", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            fill.transform.SetParent(track.transform, false);
            fill.GetComponent<Image>().color = Gold;
            var rect = fill.GetComponent<RectTransform>();
            // Starts empty and grows: anchorMax.x is how much of the track it covers.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = new Vector2(0f, 1f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            // The target is clamped to 0..1 whatever ratio is passed.
            return new Bar { Fill = rect, Shown = 0f, Target = Mathf.Clamp01(ratio) };
        }

        /// <summary>
        /// One unwrapped label that takes the row's leftover width.
        /// </summary>
        private static void Words(Transform row, TMP_FontAsset font, string text)
        {
            var label = SkaldWindow.Label(row, font, text, 17, Parchment, TextAlignmentOptions.Left);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
        }
    }
}
