using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Skald.Client
{
    /// <summary>
    /// Renders a show packet from the server as a centred banner, a chat line, or both.
    ///
    /// The centred message reuses the game's own banner text, including its fade. The chat line
    /// is added locally to this client's chat window.
    /// </summary>
    internal static class ClientDisplay
    {
        /// <summary>
        /// Reaching this private field lets the chat window be kept open after a line is added; a
        /// rename of the field in the game breaks this lookup.
        /// </summary>
        private static readonly AccessTools.FieldRef<Chat, float> HideTimer = AccessTools.FieldRefAccess<Chat, float>("m_hideTimer");

        private const string PublicColour = "#E3B341";
        private const string PrivateColour = "#9CC3E6";

        // The banner's built-in hold, and the fade length used for a longer one.
        public const float DefaultSeconds = 4f;
        private const float FadeSeconds = 3f;
        private static Coroutine _fading;

        public static void OnShow(long sender, ZPackage pkg)
        {
            try
            {
                if (!Net.SenderGuard.FromServer(sender)) return;
                // Any other message version is ignored.
                // The version is read before anything else, so a packet of another layout is
                // dropped before its fields are misread.
                if (pkg.ReadInt() != Net.Protocol.Version) return;
                int style = pkg.ReadInt();
                string label = pkg.ReadString();
                string primary = pkg.ReadString();
                string secondary = pkg.ReadString();

                float seconds = DefaultSeconds;
                // Whether the chat line accompanies a centred banner. The server decides this
                // for the whole audience; this client only obeys it.
                bool inChat = true;
                // The hold time and chat flag are optional trailing fields; a packet that ends
                // after the secondary string keeps the defaults of a four-second hold with a chat
                // line.
                if (pkg.GetPos() < pkg.Size())
                {
                    seconds = pkg.ReadSingle();
                    inChat = pkg.ReadBool();
                }
                Show((Net.ShowStyle)style, label, primary, secondary, seconds, inChat);
            }
            catch (Exception e) { SkaldPlugin.Log.LogWarning("Could not show Skald message: " + e.Message); }
        }

        public static void Show(Net.ShowStyle style, string label, string primary, string secondary, float seconds = DefaultSeconds, bool inChat = true)
        {
            // All three strings are stripped of angle brackets before any rich-text tags of our
            // own are wrapped around them.
            primary   = Plain(primary);
            secondary = Plain(secondary);
            label     = Plain(label);
            if (label.Length == 0) label = "Skald";

            switch (style)
            {
                case Net.ShowStyle.Banner:
                    if (inChat)
                    {
                        // A banner aimed at everyone still goes to chat, so it reaches a player
                        // who was not looking at the screen the moment it appeared.
                        CentreText(primary, seconds);
                        ChatLine(label, secondary.Length > 0 ? primary + " - " + secondary : primary, PublicColour);
                    }
                    else
                    {
                        // No chat line: the caption the line would have carried rides under the
                        // headline instead.
                        CentreText(secondary.Length > 0 ? primary + "\n<size=60%>" + secondary + "</size>" : primary, seconds);
                    }
                    break;
                case Net.ShowStyle.Private:
                    ChatLine(label, primary, PrivateColour);
                    break;
                default:
                    ChatLine(label, primary, PublicColour);
                    break;
            }
        }

        // The default hold goes through the game's ShowMessage. A longer one is drawn here on the
        // game's own centre text and faded by a coroutine of ours, so it still looks like the game's.
        private static void CentreText(string text, float seconds)
        {
            var hud = MessageHud.instance;
            if (hud == null) return;

            // The small margin keeps a hold sent as exactly four seconds on the game's own path
            // despite float rounding.
            if (seconds <= DefaultSeconds + 0.01f)
            {
                hud.ShowMessage(MessageHud.MessageType.Center, text);
                return;
            }

            // The user-hidden check mirrors the game's own path, which this branch bypasses by
            // writing the text directly.
            if (Hud.IsUserHidden()) return;
            var centre = hud.m_messageCenterText;
            if (centre == null) return;

            centre.text = Localization.instance.Localize(text);
            // A zero-length cross-fade to full alpha cancels any fade already running on the text,
            // so the banner appears at once.
            centre.CrossFadeAlpha(1f, 0f, true);
            centre.canvasRenderer.SetAlpha(1f);

            // Restart our own fade, so an earlier banner's fade cannot cut this one short.
            if (_fading != null) hud.StopCoroutine(_fading);
            // The hold is capped at thirty seconds and the fade is taken out of it: a ten-second
            // banner holds seven seconds and fades over three.
            _fading = hud.StartCoroutine(FadeLater(centre, centre.text, Mathf.Min(seconds, 30f) - FadeSeconds));
        }

        private static System.Collections.IEnumerator FadeLater(TMPro.TMP_Text centre, string shown, float hold)
        {
            yield return new WaitForSeconds(hold);
            // Cleared before the fade, so a later banner does not try to stop a coroutine that has
            // already finished.
            _fading = null;
            // Fade only our own text, and only if nothing else has taken the slot since.
            if (centre != null && centre.text == shown) centre.CrossFadeAlpha(0f, FadeSeconds, true);
        }

        private static void ChatLine(string label, string text, string colour)
        {
            var chat = Chat.instance;
            if (chat == null) return;
            // The colour tag wraps only the label; the message text was already stripped of angle
            // brackets by the caller.
            chat.AddString("<color=" + colour + ">" + label + ":</color> " + text);
            // Keep the chat window shown, so the line is seen even when nobody opened chat.
            HideTimer(chat) = 0f;
        }

        // Rich text must not open tags the player never wrote.
        private static string Plain(string s) { return string.IsNullOrEmpty(s) ? "" : s.Replace('<', ' ').Replace('>', ' '); }
    }
}
