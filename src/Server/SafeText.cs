using System.Text;

namespace Skald.Server
{
    /// <summary>
    /// Text that arrives inside a packet (a world name, a base name, a boss name) stops being trusted
    /// the moment it's in ours: it can land on screen, on Discord, in the history file. Strip the
    /// control characters and tag delimiters, and cap the length.
    /// </summary>
    internal static class SafeText
    {
        public static string Clean(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }

            var sb = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                // Angle brackets are dropped so text can't open or close rich-text tags once it is
                // displayed.
                if (char.IsControl(c) || c == '<' || c == '>')
                {
                    continue;
                }
                sb.Append(c);
                // The cap counts kept characters and is checked before trimming, so trailing
                // spaces removed at the end can leave the result shorter than the cap.
                if (sb.Length >= maxLength)
                {
                    break;
                }
            }
            return sb.ToString().Trim();
        }
    }
}
