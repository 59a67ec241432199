using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Skald.Client
{
    /// <summary>
    /// The Admin tab: every announcement the server has set up. The rows come from the page the
    /// server sends and every change is a command it checks, so nothing here is a second copy of
    /// what the server holds. The game's text box writes straight into the fields above, so
    /// changing one is a click and typing, never a command to remember.
    /// </summary>
    internal static class AdminTab
    {
        /// <summary>
        /// Matched by suffix and case-insensitively, so any topic whose name ends in "Admin" is
        /// routed here; null is never owned.
        /// </summary>
        public static bool Owns(string topic)
        {
            return topic != null && topic.EndsWith("Admin", StringComparison.OrdinalIgnoreCase);
        }

        public static void Render(RectTransform content, TMP_FontAsset font, string page)
        {
            Header(content, font, "New announcement");

            Entry(content, font, "Name", _id, "lore", "Name for this announcement", delegate(string v) { _id = v; });

            for (int i = 0; i < Lines.Count; i++)
            {
                // Copied per pass so each delegate keeps its own row; capturing i would leave
                // every callback seeing Lines.Count once the loop ends.
                int index = i;
                RectTransform row = Entry(content, font, i == 0 ? "Says" : "Says V" + (i + 1), Lines[i],
                                          i == 0 ? "The gods are watching, and they are bored." : "Another way to say it",
                                          i == 0 ? "What it says" : "Variant " + (i + 1),
                                          delegate(string v) { Lines[index] = v; });
                // The first line is the announcement itself and can't be removed, which keeps
                // Lines from ever going empty and keeps Lines[0] valid.
                if (i > 0)
                {
                    // Removing shifts the later variants down by one, so the page is redrawn to
                    // rebuild every row with fresh indices.
                    Button(row, font, "Remove", Red, delegate { Lines.RemoveAt(index); SkaldWindow.Redraw(); });
                }
            }
            // At most MaxVariants lines; once there are five the add button is no longer drawn at
            // all.
            if (Lines.Count < MaxVariants)
            {
                RectTransform more = AddRow(content);
                Indent(more);
                Button(more, font, "+ Add a variant", Gold, delegate { Lines.Add(""); SkaldWindow.Redraw(); });
                SkaldWindow.Label(more, font, "one is picked at random each time", 15, Dim, TextAlignmentOptions.Left);
            }

            Picker(content, font, "When", Labels(Triggers), delegate { return _trigger; }, delegate(int i) { _trigger = i; SkaldWindow.Redraw(); });
            Picker(content, font, "Where", Labels(Destinations), delegate { return _destination; }, delegate(int i) { _destination = i; SkaldWindow.Redraw(); });

            if (AtTimes())
            {
                Entry(content, font, "Times", _times, "e.g. 02:50, 08:50, 14:50, 20:50",
                      "Times, 24-hour, separated by commas", delegate(string v) { _times = v; });
                // The last "Server clock:" line on the page wins; if there is none, the hint
                // leaves the current time out.
                string now = null;
                foreach (string row in (page ?? "").Replace("\r", "").Split('\n'))
                {
                    Match clock = Clock.Match(row);
                    if (clock.Success)
                    {
                        now = clock.Groups["now"].Value.Trim();
                    }
                }
                Text(content, font, "  Every day at each time, by the server's clock" + (now != null ? ", which reads " + now + " right now" : "") + ".", Dim, 15);
            }
            if (HasBanner())
            {
                Picker(content, font, "Duration", Labels(Durations), delegate { return _duration; }, delegate(int i) { _duration = i; });
            }
            if (CanDelay())
            {
                Picker(content, font, "Delay", Labels(Delays), delegate { return _delay; }, delegate(int i) { _delay = i; SkaldWindow.Redraw(); });
                // Index 0 is "Server default" and sends no delay at all, which is why only that
                // choice gets the explanation.
                if (_delay == 0)
                {
                    Text(content, font, "  Server default: joins and first visits wait a little (10 s and 90 s unless " +
                         "the server's [Announcements] settings say otherwise), so the player isn't still loading or " +
                         "riding the Valkyrie. Everything else is said at once.", Dim, 15);
                }
            }
            // The box is offered only where WhyNotPrivate finds no reason against it, so To()
            // never sends "private" for a trigger or destination that can't honour it.
            if (PrivateAllowed())
            {
                Checkbox(content, font, "Private: only the player it happened to sees it",
                         delegate { return _private; }, delegate(bool v) { _private = v; });
            }
            else
            {
                // Ticking a box that then does nothing is worse than not being offered one.
                Text(content, font, "  " + WhyNotPrivate(), Dim, 15);
            }

            RectTransform go = AddRow(content);
            Button(go, font, "Add", Gold, delegate
            {
                // Blank and whitespace-only variants are dropped and the rest trimmed, so a spare
                // empty row adds nothing to what is sent.
                List<string> said = new List<string>();
                foreach (string line in Lines)
                {
                    if (line.Trim().Length > 0)
                    {
                        said.Add(line.Trim());
                    }
                }
                // Nothing goes out without a name and at least one non-blank line; the toast says
                // what is missing and the form keeps what was typed.
                if (_id.Trim().Length == 0 || said.Count == 0)
                {
                    Toast("Give it a name and something to say.");
                    return;
                }
                if (AtTimes() && _times.Trim().Length == 0)
                {
                    Toast("Give it at least one time, like 03:00.");
                    return;
                }
                // Double quotes are stripped from the name and the times and swapped for single
                // quotes in each line, since all of them sit inside quoted values in the command.
                if (!Send("!announce add id=\"" + _id.Trim().Replace("\"", "") + "\""
                     + " when=\"" + (AtTimes() ? "at " + _times.Trim().Replace("\"", "") : Triggers[_trigger][1]) + "\""
                     + " to=\"" + To() + "\""
                     + (HasBanner() && _duration > 0 ? " seconds=" + Durations[_duration][1] : "")
                     + (CanDelay() && _delay > 0 ? " delay=" + Delays[_delay][1] : "")
                     + Said(said)))
                {
                    return;
                }
                // Cleared only once the command has gone out; the picked trigger, destination and
                // options stay as they were for the next entry.
                Lines.Clear();
                Lines.Add("");
                _id = "";
                _times = "";
            });
            Button(go, font, "Reload file", Dim, delegate { Send("!announce reload"); });

            Gap(content);
            Header(content, font, "Set up now");
            bool any = false;
            // Every page line that matches Row becomes one row; headers, the clock line and
            // anything else are skipped.
            foreach (string row in (page ?? "").Replace("\r", "").Split('\n'))
            {
                Match match = Row.Match(row);
                if (!match.Success)
                {
                    continue;
                }
                any = true;
                Existing(content, font, match.Groups["id"].Value, match.Groups["when"].Value, match.Groups["to"].Value,
                         match.Groups["state"].Value == "on", int.Parse(match.Groups["lines"].Value));
            }
            if (!any)
            {
                Text(content, font, "  Nothing yet. Add one above, or edit announcements.json.", Dim, 17);
            }

            Gap(content);
            Text(content, font, "\"Enters\" a biome fires each time a player walks in (not when they spawn there, and at most once every 5 minutes each). \"First time ever\" fires once per player.\n" +
                 "Placeholders: {player} {biome} {boss} {killer} {day} {online}.  Every option: GUIDE.txt.\n" +
                 "Anything here can also be typed in chat with !announce, and edited directly in BepInEx/config/Skald/announcements.json.", Dim, 16);
        }

        // One row per set-up announcement, as the server lists it: state, id, trigger, destination
        // and how many lines it has.
        private static readonly Regex Row = new Regex(@"^\s*\[(?<state>on|off)\]\s+(?<id>.+?)\s+-\s+(?<when>.+?)\s+->\s+(?<to>.+?)\s+\((?<lines>\d+)", RegexOptions.Compiled);

        // What it needs going in, so an announcement is made once and works. The server checks
        // all of this again, and says so back if something was off; this is just the page not
        // offering a banner for something there is nothing to put in one.
        private static readonly string[][] Triggers = BuildTriggers();

        /// <summary>
        /// The order here is the dropdown order, and _trigger is an index into it, so inserting a
        /// row moves what a stored index points to.
        /// </summary>
        private static string[][] BuildTriggers()
        {
            List<string[]> triggers = new List<string[]>(new string[][]
            {
                new[] { "Every 30 minutes", "every 30m" },
                new[] { "Every hour", "every 1h" },
                new[] { "Daily at set times (server clock)", "at" },
                new[] { "Dawn", "dawn" }, new[] { "Dusk", "dusk" }, new[] { "A new day", "newday" },
                new[] { "A player joins", "join" }, new[] { "A player's first visit", "firstjoin" }
            });
            string[][] biomes = new[]
            {
                new[] { "Meadows", "Meadows" }, new[] { "Black Forest", "BlackForest" }, new[] { "Swamp", "Swamp" },
                new[] { "Mountain", "Mountain" }, new[] { "Plains", "Plains" }, new[] { "Mistlands", "Mistlands" },
                new[] { "Ashlands", "AshLands" }, new[] { "Deep North", "DeepNorth" }, new[] { "Ocean", "Ocean" }
            };
            foreach (string[] biome in biomes)
            {
                triggers.Add(new[] { "Enters " + biome[0], "biome:" + biome[1] });
            }
            foreach (string[] biome in biomes)
            {
                triggers.Add(new[] { "First time ever in " + biome[0], "firstbiome:" + biome[1] });
            }
            triggers.Add(new[] { "A player dies", "death" });
            triggers.Add(new[] { "A boss dies", "boss" });
            triggers.Add(new[] { "A raid begins", "raid" });
            triggers.Add(new[] { "An achievement is earned", "achievement" });
            return triggers.ToArray();
        }

        // Dropdown rows are named and offered in pairs: the words an administrator sees, and what
        // travels to the server.
        private static string[] Labels(string[][] pairs)
        {
            string[] labels = new string[pairs.Length];
            for (int i = 0; i < pairs.Length; i++)
            {
                labels[i] = pairs[i][0];
            }
            return labels;
        }

        // Clock-driven triggers are said when they come round; only events can wait.
        private static bool CanDelay()
        {
            // The trigger's first word before a space or colon decides: "every 30m" gives "every",
            // "biome:Swamp" gives "biome".
            string kind = Triggers[_trigger][1].Split(new[] { ' ', ':' })[0];
            if (kind == "every" || kind == "at" || kind == "dawn" || kind == "dusk" || kind == "newday")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The second half goes out verbatim as to="..."; HasBanner and HasDiscord test it by
        /// substring, so "chat, banner" counts as a banner.
        /// </summary>
        private static readonly string[][] Destinations = new[]
        {
            new[] { "Chat", "chat" }, new[] { "Banner", "banner" }, new[] { "Chat and Banner", "chat, banner" },
            new[] { "Discord", "discord" }, new[] { "Chat and Discord", "chat, discord" }
        };

        private static readonly Regex Clock = new Regex(@"^\s*Server clock:\s*(?<now>.+)$", RegexOptions.Compiled);

        private static readonly string[][] Durations = new[]
        {
            new[] { "Server default", "0" }, new[] { "4 seconds", "4" }, new[] { "6 seconds", "6" },
            new[] { "8 seconds", "8" }, new[] { "10 seconds", "10" }, new[] { "15 seconds", "15" },
            new[] { "20 seconds", "20" }, new[] { "30 seconds", "30" }
        };

        private static readonly Color Parchment = new Color(0.88f, 0.84f, 0.76f);
        private static readonly Color Gold = new Color(0.89f, 0.70f, 0.25f);
        private static readonly Color Dim = new Color(0.60f, 0.57f, 0.52f);
        private static readonly Color Green = new Color(0.47f, 0.72f, 0.42f);
        private static readonly Color Red = new Color(0.84f, 0.30f, 0.30f);

        /// <summary>
        /// The value goes out verbatim as delay=; the empty first entry is never sent, because the
        /// Add handler skips index 0.
        /// </summary>
        private static readonly string[][] Delays = new[]
        {
            new[] { "Server default", "" }, new[] { "At once", "0s" }, new[] { "10 seconds", "10s" },
            new[] { "30 seconds", "30s" }, new[] { "1 minute", "1m" }, new[] { "2 minutes", "2m" }, new[] { "5 minutes", "5m" }
        };

        /// <summary>
        /// Static, so a half-filled form survives redraws and the panel being closed and reopened
        /// for as long as the game runs.
        /// </summary>
        private static string _id = "";
        private static string _times = "";
        private static int _trigger;
        private static int _destination;
        private static int _duration;
        private static int _delay;
        private static bool _private;
        private static readonly List<string> Lines = new List<string> { "" };
        private const int MaxVariants = 5;

        private static bool HasBanner()  { return Destinations[_destination][1].Contains("banner"); }

        private static bool HasDiscord() { return Destinations[_destination][1].Contains("discord"); }

        private static bool AtTimes() { return Triggers[_trigger][1] == "at"; }

        private static string Said(List<string> lines)
        {
            StringBuilder said = new StringBuilder();
            foreach (string line in lines)
            {
                // Each variant becomes its own line="..." argument, e.g. two lines give ` line="a"
                // line="b"`.
                said.Append(" line=\"").Append(line.Replace("\"", "'")).Append('"');
            }
            return said.ToString();
        }

        private static void Indent(RectTransform row)
        {
            GameObject indent = new GameObject("Indent", typeof(RectTransform), typeof(LayoutElement));
            indent.transform.SetParent(row, false);
            indent.GetComponent<LayoutElement>().preferredWidth = 70f;
        }

        private static string To()
        {
            string to = Destinations[_destination][1];
            if (!PrivateAllowed() || !_private)
            {
                return to;
            }
            // "private" is put first in the destination list, e.g. "private, chat, banner".
            return "private, " + to;
        }

        /// <summary>
        /// Discord can't be private (it posts to a channel), and a timer, a boss or a raid isn't
        /// one player's either, so the box is only offered where it would be true.
        /// </summary>
        private static bool PrivateAllowed()
        {
            return WhyNotPrivate() == null;
        }

        private static string WhyNotPrivate()
        {
            if (HasDiscord())
            {
                return "Discord can't be private: it posts to a channel everyone in it can read.";
            }
            string trigger = Triggers[_trigger][1];
            // Same split as in CanDelay: everything before the first colon or space, or the whole
            // trigger if it has neither.
            int colon = trigger.IndexOfAny(new[] { ':', ' ' });
            string kind = colon < 0 ? trigger : trigger.Substring(0, colon);
            // Only triggers that happen to one player can be private; every other trigger returns
            // the reason, and the page shows it in place of the box.
            if (kind == "join" || kind == "firstjoin" || kind == "biome" || kind == "firstbiome" || kind == "death" || kind == "achievement")
            {
                return null;
            }
            return "Everyone online sees this: a timer, a boss or a raid doesn't happen to one player, so there is nobody to single out.";
        }

        private static void Checkbox(RectTransform content, TMP_FontAsset font, string caption,
                                     Func<bool> get, Action<bool> set)
        {
            RectTransform row = AddRow(content);
            Indent(row);

            GameObject box = new GameObject("Checkbox", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(HorizontalLayoutGroup));
            box.transform.SetParent(row, false);
            Image backing = box.GetComponent<Image>();
            // Fully transparent, yet it is the button's target graphic, so the whole row takes
            // clicks and not just the little square.
            backing.color = new Color(1f, 1f, 1f, 0f);
            LayoutElement sizing = box.AddComponent<LayoutElement>();
            sizing.flexibleWidth = 1f;
            sizing.minHeight = 28f;
            HorizontalLayoutGroup inside = box.GetComponent<HorizontalLayoutGroup>();
            inside.spacing = 10f;
            inside.childControlWidth = true;
            inside.childControlHeight = false;
            inside.childForceExpandWidth = false;
            inside.childAlignment = TextAnchor.MiddleLeft;

            // The box itself: a fixed square, with a gold tick drawn in when it is on.
            GameObject outline = new GameObject("Box", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            outline.transform.SetParent(box.transform, false);
            outline.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.12f);
            LayoutElement boxSize = outline.AddComponent<LayoutElement>();
            boxSize.preferredWidth = 20f;
            boxSize.minWidth = 20f;
            ((RectTransform)outline.transform).sizeDelta = new Vector2(20f, 20f);
            GameObject tick = new GameObject("Tick", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            tick.transform.SetParent(outline.transform, false);
            tick.GetComponent<Image>().color = Gold;
            Stretch((RectTransform)tick.transform, 4f, 4f);
            tick.SetActive(get());

            TextMeshProUGUI label = SkaldWindow.Label(box.transform, font, caption, 17, Parchment, TextAlignmentOptions.Left);
            label.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

            Button button = box.AddComponent<Button>();
            button.targetGraphic = backing;
            button.onClick.AddListener(delegate
            {
                set(!get());
                tick.SetActive(get());
            });
        }

        private static void Existing(RectTransform content, TMP_FontAsset font, string id, string when, string to, bool on, int lines)
        {
            RectTransform row = AddRow(content);
            // The id, trigger and destination go into rich text as the server sent them, so any
            // markup inside them renders too.
            TextMeshProUGUI text = SkaldWindow.Label(row, font,
                (on ? "<color=#78B86B>on</color>   " : "<color=#8A8A8A>off</color>  ")
                + "<b>" + id + "</b>  <color=#9A9A9A>" + when + " -> " + to
                + (lines > 1 ? "  (" + lines + " variants)" : "") + "</color>",
                17, Parchment, TextAlignmentOptions.Left);
            // One line ending in an ellipsis, so a long trigger can't wrap and push the buttons
            // off the row.
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

            Button(row, font, on ? "Turn off" : "Turn on", on ? Dim : Green, delegate
            {
                Send("!announce " + (on ? "off " : "on ") + id);
            });
            Button(row, font, "Test", Gold, delegate { Send("!announce test " + id); });
            Button(row, font, "Remove", Red, delegate { Send("!announce remove " + id); });
        }

        /// <summary>
        /// Every change runs through the same place as typing it, so the server is the one that
        /// checks it, and what this page shows afterwards is whatever it kept.
        /// </summary>
        private static bool Send(string command)
        {
            // ChatCommands.Send returns false when not connected or there is no RPC, so nothing
            // was sent and there is nothing to refresh.
            if (!ChatCommands.Send(command))
            {
                // Not connected: say so plainly, because nothing else moved.
                Toast("Skald isn't connected to this server.");
                return false;
            }
            // The short wait gives the server a moment to apply the command before the page asks
            // again.
            PanelClient.Refresh(0.4f);
            return true;
        }

        private static void Toast(string text)
        {
            ClientDisplay.Show(Skald.Net.ShowStyle.Private, "Skald", text, null);
        }

        private static void Header(RectTransform content, TMP_FontAsset font, string text)
        {
            Text(content, font, text, Gold, 19);
        }

        private static void Gap(RectTransform content)
        {
            GameObject gap = new GameObject("Gap", typeof(RectTransform), typeof(LayoutElement));
            gap.transform.SetParent(content, false);
            gap.GetComponent<LayoutElement>().preferredHeight = 10f;
        }

        // TMP reads markup only when richText is on.
        private static TextMeshProUGUI Text(RectTransform content, TMP_FontAsset font, string text, Color colour, int size)
        {
            TextMeshProUGUI label = SkaldWindow.Label(content, font, text, size, colour, TextAlignmentOptions.TopLeft);
            label.richText = true;
            return label;
        }

        /// <summary>
        /// A row laid out left to right: the caption takes the width the word needs and the rest
        /// is the button or field, rather than every caption being cut down by an equal split.
        /// </summary>
        private static RectTransform AddRow(RectTransform content)
        {
            GameObject row = new GameObject("Row", typeof(RectTransform), typeof(LayoutElement), typeof(HorizontalLayoutGroup));
            row.transform.SetParent(content, false);
            LayoutElement sizing = row.GetComponent<LayoutElement>();
            // 34 high or two labels either side of a 28-high picker get clipped top and bottom:
            // a word's ascenders and descenders are taller than its line.
            sizing.minHeight = 34f;
            sizing.preferredHeight = 34f;
            HorizontalLayoutGroup group = row.GetComponent<HorizontalLayoutGroup>();
            group.spacing = 6f;
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = false;
            group.childAlignment = TextAnchor.MiddleLeft;
            return row.GetComponent<RectTransform>();
        }

        /// <summary>
        /// A caption beside a single value the game's own text box edits: click to open it, type,
        /// and what was typed is what is on screen when it closes. Nothing here is a command to
        /// remember, and changing your mind about one word isn't re-entering all five variants.
        /// </summary>
        private static RectTransform Entry(RectTransform content, TMP_FontAsset font, string caption, string value,
                                           string placeholder, string topic, Action<string> keep)
        {
            RectTransform row = AddRow(content);
            TextMeshProUGUI label = SkaldWindow.Label(row, font, caption, 17, Dim, TextAlignmentOptions.Left);
            label.gameObject.AddComponent<LayoutElement>().preferredWidth = 70f;

            bool empty = string.IsNullOrEmpty(value);
            string shown = empty ? placeholder : value;
            Button button = MakeButton(row, font, Shorten(shown, 64),
                                       empty ? new Color(Dim.r, Dim.g, Dim.b, 0.75f) : Parchment, 0f,
                                       delegate { Ask(topic, value, keep); });
            LayoutElement sizing = button.GetComponent<LayoutElement>();
            sizing.flexibleWidth = 1f;
            sizing.preferredWidth = 420f;
            return row;
        }

        private static void Ask(string topic, string current, Action<string> keep)
        {
            try
            {
                TextInput input = TextInput.instance;
                if (input == null)
                {
                    Toast("The game's text box is not available here.");
                    return;
                }
                // The third argument caps what can be typed at 200 characters.
                input.RequestText(new Prompt(current, keep), topic, 200);
            }
            catch (Exception e)
            {
                SkaldPlugin.Log.LogWarning("Could not open the text box: " + e.Message);
            }
        }

        private static string Shorten(string text, int limit)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= limit)
            {
                return text ?? "";
            }
            // A limit of 64 keeps 61 characters plus "...", so the result is exactly 64 long.
            return text.Substring(0, limit - 3) + "...";
        }

        private static void Picker(RectTransform content, TMP_FontAsset font, string caption,
                                   string[] options, Func<int> get, Action<int> set)
        {
            RectTransform row = AddRow(content);
            TextMeshProUGUI label = SkaldWindow.Label(row, font, caption, 17, Dim, TextAlignmentOptions.Left);
            label.gameObject.AddComponent<LayoutElement>().preferredWidth = 70f;
            Dropdown.Create(row, font, options, get, set, 280f);
        }

        private static void Button(RectTransform row, TMP_FontAsset font, string text, Color colour, Action onClick)
        {
            MakeButton(row, font, text, colour, 0f, onClick);
        }

        /// <summary>
        /// A word on a faint field, so the page reads as one set of buttons.
        /// </summary>
        private static Button MakeButton(RectTransform row, TMP_FontAsset font, string text, Color colour,
                                         float width, Action onClick)
        {
            GameObject holder = new GameObject("Button", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            holder.transform.SetParent(row, false);
            Image backing = holder.GetComponent<Image>();
            backing.color = new Color(1f, 1f, 1f, 0.07f);
            // Sized to its word, so two buttons in a narrow row don't push a caption off it.
            LayoutElement sizing = holder.AddComponent<LayoutElement>();
            sizing.minHeight = 28f;
            // A width of 0 means size to the text at 10 per character plus 20, never below 80:
            // "Remove" gets 80 and "+ Add a variant" gets 170.
            sizing.preferredWidth = width > 0f ? width : Mathf.Max(80, text.Length * 10 + 20);

            Button button = holder.AddComponent<Button>();
            button.targetGraphic = backing;
            ColorBlock colours = button.colors;
            colours.highlightedColor = new Color(1f, 1f, 1f, 0.18f);
            colours.pressedColor = new Color(1f, 1f, 1f, 0.26f);
            button.colors = colours;
            button.onClick.AddListener(delegate { onClick(); });

            Stretch(SkaldWindow.Label(holder.transform, font, text, 16, colour, TextAlignmentOptions.Center).rectTransform, 6f, 2f);
            return button;
        }

        private static void Stretch(RectTransform rect, float x, float y)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(x, y);
            rect.offsetMax = new Vector2(-x, -y);
        }

        /// <summary>
        /// Hands the game's text box the current value and keeps whatever is typed into it.
        /// </summary>
        private sealed class Prompt : TextReceiver
        {
            private readonly string _current;
            private readonly Action<string> _keep;

            public Prompt(string current, Action<string> keep)
            {
                _current = current ?? "";
                _keep = keep;
            }

            public string GetText()
            {
                return _current;
            }

            public void SetText(string text)
            {
                _keep(text ?? "");
                // Redraws soon after typing, so the field shows the new value.
                PanelClient.Refresh(0.05f);
            }
        }
    }
}
