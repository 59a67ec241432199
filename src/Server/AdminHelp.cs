using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Skald.Server
{
    /// <summary>
    /// Why adminlist.txt did not make someone an admin, as far as the transcript can tell.
    ///
    /// Pure and static, so it can be tested without a game running. It recognises the common
    /// ways an entry fails to match: a bare 17-digit ID, an old STEAM_0:x:y or [U:1:n] form,
    /// the right number buried in a longer line, and nothing in the file at all.
    /// </summary>
    internal static class AdminHelp
    {
        /// <summary>
        /// Matches the 17-digit form anywhere in the text, so a prefixed or padded connection ID
        /// still yields its digits. The first match wins.
        /// </summary>
        private static readonly Regex SteamId64 = new Regex(@"7656119\d{10}");

        private static readonly Regex OldSteamId = new Regex(
            @"^\s*(STEAM_\d:\d:\d+|\[U:1:\d+\])\s*$",
            RegexOptions.IgnoreCase);

        /// <summary>The 17 digits of a Steam login, whatever prefix they arrived with.</summary>
        public static string SteamDigits(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            var match = SteamId64.Match(id);
            return match.Success ? match.Value : null;
        }

        /// <summary>
        /// Overload without a canonical ID. It cannot represent <see cref="AdminListProblem.NeedsPrefix"/>
        /// (that needs the prefixed form to be knowable), so it reports NearMatch instead -
        /// which tells the player the list contains the number, just not in a form the server uses.
        /// </summary>
        public static AdminListProblem Diagnose(string connectionId, IList<string> entries)
        {
            return Diagnose(connectionId, null, entries);
        }

        /// <summary>
        /// Checks run from most to least specific and the first hit decides. An exact line beats a
        /// bare-digit line, which beats a line that merely contains the digits.
        /// </summary>
        public static AdminListProblem Diagnose(string connectionId, string canonicalId, IList<string> entries)
        {
            var lines = new List<string>();
            if (entries != null)
            {
                foreach (var raw in entries)
                    if (!string.IsNullOrEmpty(raw) && raw.Trim().Length > 0) lines.Add(raw);
            }

            // Blank and whitespace-only lines are dropped first, so a file of only blank lines
            // counts as Empty, not Missing.
            if (lines.Count == 0) return AdminListProblem.Empty;

            // The decisive test: the exact string the server compares, once the file is read.
            if (!string.IsNullOrEmpty(canonicalId))
            {
                // Lines are trimmed before comparing, so surrounding spaces alone never stop an
                // exact match.
                foreach (var raw in lines)
                    if (raw.Trim() == canonicalId) return AdminListProblem.Listed;
            }

            var digits = SteamDigits(connectionId);

            // The file has the number but as the bare ID, not the prefixed form the server compares.
            if (digits != null && !string.IsNullOrEmpty(canonicalId))
            {
                // Reached only when a canonical ID exists. Without one, a bare-digit line falls
                // through to NearMatch, since Contains also finds it.
                foreach (var raw in lines)
                    if (raw.Trim() == digits) return AdminListProblem.NeedsPrefix;
            }

            // The number is there but buried beside other text. On typed text the exact
            // comparison fails even when you can see it with your own eyes.
            if (digits != null)
            {
                // Untrimmed lines are searched here, but Contains ignores surrounding text, so
                // padding makes no difference.
                foreach (var raw in lines)
                    if (raw.Contains(digits)) return AdminListProblem.NearMatch;
            }

            // Only a line holding nothing but the old form counts. An old ID with other text on
            // its line reports Missing.
            foreach (var raw in lines)
                if (OldSteamId.IsMatch(raw)) return AdminListProblem.OldFormat;

            return AdminListProblem.Missing;
        }

        /// <summary>
        /// What to actually type, per cause. The first line says what the server saw, because that
        /// is the one thing a player cannot work out from the symptom - "admin did not work" looks
        /// identical whether the list was empty or had the right number in it.
        /// </summary>
        public static List<string> Explain(string connectionId, AdminListProblem problem)
        {
            return Explain(connectionId, null, problem);
        }

        public static List<string> Explain(string connectionId, string canonicalId, AdminListProblem problem)
        {
            var digits = SteamDigits(connectionId);
            // Preference order: canonical ID, then the extracted digits, then the raw connection
            // ID when no 17-digit number can be found.
            var id = string.IsNullOrEmpty(canonicalId) ? digits ?? connectionId : canonicalId;

            var lines = new List<string>
            {
                "The server sees your connection as: " + connectionId,
            };

            switch (problem)
            {
                case AdminListProblem.Empty:
                    lines.Add("The adminlist.txt the server reads has no IDs in it. It uses the one in its save folder, next to worlds_local, not one in the install folder.");
                    break;

                case AdminListProblem.Listed:
                    lines.Add("adminlist.txt already lists exactly that, so this should have worked. Restart the server so the list is read again, and check you are not connecting with a different account.");
                    break;

                case AdminListProblem.NeedsPrefix:
                    lines.Add("Your ID is in adminlist.txt as the bare number, but this version of Valheim wants the prefixed form. Replace that line with exactly: " + id);
                    break;

                case AdminListProblem.NearMatch:
                    lines.Add("adminlist.txt does list you, but with other characters on the same line (spaces, quotes, a comment). Put " + id + " alone on its own line.");
                    break;

                case AdminListProblem.OldFormat:
                    // The colon and digits are added only when the connection ID held a 17-digit
                    // number, so the sentence still ends cleanly without one.
                    lines.Add("adminlist.txt has an old-style Steam ID (STEAM_0:... or [U:1:...]). Valheim needs the 17-digit one" + (digits != null ? ": " + digits : "") + ".");
                    break;

                default:
                    lines.Add("Add " + id + " on its own line to adminlist.txt in the server's save folder, next to worlds_local.");
                    break;
            }

            // Added after every cause but Listed: there is nothing to change, and its own line
            // advises a restart.
            if (problem != AdminListProblem.Listed)
                lines.Add("The server picks up changes to adminlist.txt straight away, no restart needed.");
            return lines;
        }
    }
}
