using System;
using System.Text.RegularExpressions;
using HarmonyLib;
using Skald.Net;

namespace Skald.Client
{
    // Keeps Skald's chat commands out of the game's own chat. The client sends the command to
    // the server and stops the original text going any further.
    [HarmonyPatch(typeof(Chat), "SendText")]
    internal static class ChatCommands
    {
        // The commands the server answers.
        private static readonly Regex Command = new Regex(@"^\s*!(skald|deaths|top|recap|world|announce|announcements)\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// Sends a line to the server the way typing it would have. Returns false when there is
        /// no server to send it to, so a panel or a chat line can say so instead of appearing to
        /// have been set and changing nothing.
        /// </summary>
        public static bool Send(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            if (!ClientReporter.Acked || ZRoutedRpc.instance == null)
            {
                return false;
            }
            // Trimmed and capped at 1500 characters, so an oversized line is cut short rather than
            // refused.
            string command = text.Trim();
            if (command.Length > Protocol.MaxCommand)
            {
                command = command.Substring(0, Protocol.MaxCommand);
            }
            ZPackage package = new ZPackage();
            package.Write(Protocol.Version);
            package.Write(command);
            ZRoutedRpc.instance.InvokeRoutedRPC(Protocol.RpcCommand, package);
            return true;
        }

        private static bool Prefix(string text)
        {
            try
            {
                // Ordinary chat and any line that isn't one of the listed commands go on to the
                // game untouched. The \b stops a longer word such as "!topics" matching.
                if (string.IsNullOrEmpty(text) || !Command.IsMatch(text))
                {
                    return true;
                }
                // With the setting off, commands fall through to public chat as plain text.
                if (!SkaldConfig.ChatCommands.Value)
                {
                    return true;
                }

                if (!ClientReporter.Acked || ZRoutedRpc.instance == null)
                {
                    ClientDisplay.Show(ShowStyle.Private, "Skald",
                                             "Skald isn't running on this server, or hasn't connected yet.", null);
                    // Returning false stops the game's own send, so a command is never shown in
                    // public chat even when it can't be delivered.
                    return false;
                }

                Send(text);
                return false;
            }
            catch (Exception e)
            {
                SkaldPlugin.Log.LogWarning("Skald command failed: " + e.Message);
                // On an error the original text goes on as normal chat, so the line is not
                // silently lost.
                return true;
            }
        }
    }
}
