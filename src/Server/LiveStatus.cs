using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Skald.Util;

namespace Skald.Server
{
    /// <summary>
    /// The status message: one Discord message saying who is on and how the server is doing,
    /// edited in place every LiveStatusIntervalSeconds and marked offline when the server stops.
    /// </summary>
    internal static class LiveStatus
    {
        private const string Name = "status";
        private static float _timer;
        private static long _started;

        public static void Start()
        {
            // The first edit goes out as soon as the records are loaded, not an interval later.
            _timer = 0f;
            _started = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        public static void Tick(float dt)
        {
            // Whatever the setting: every standing message's id reaches the records through here.
            Pinned.Collect();
            if (!SkaldConfig.LiveStatus.Value) return;
            string url = Url();
            if (url == null) return;
            _timer -= dt;
            if (_timer > 0f) return;
            _timer = SkaldConfig.LiveStatusIntervalSeconds.Value;
            Pinned.Update(Name, url, Message(true));
        }

        public static void Stop()
        {
            if (!SkaldConfig.LiveStatus.Value) return;
            string url = Url();
            if (url != null) Pinned.Finish(Name, url, Message(false));
        }

        private static string Url()
        {
            string url = string.IsNullOrEmpty(SkaldConfig.StatusWebhookUrl.Value) ? SkaldConfig.DiscordWebhookUrl.Value : SkaldConfig.StatusWebhookUrl.Value;
            return !string.IsNullOrEmpty(url) && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? url : null;
        }

        // Built like the boards: an embed, its fields, and no pings whatever a player's name says.
        private static string Message(bool online)
        {
            string server = SkaldConfig.StatusServerName.Value;
            if (string.IsNullOrEmpty(server) && ZNet.instance != null) server = ZNet.instance.GetWorldName();
            string title = (server ?? "The server") + (online ? " - online" : " - offline");
            if (!online)
            {
                var down = Boards.Embed(title, "The server is down. Last seen <t:" + DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ":R>.", 0xD1495B);
                down.Set("footer", Boards.Footer("Skald's status message"));
                return Boards.Wrap(down);
            }

            var names = ZNet.instance != null
                ? ZNet.instance.GetConnectedPeers().Select(p => SafeText.Clean(p.m_playerName, 40)).Where(n => n.Length > 0).ToList()
                : new List<string>();
            var embed = Boards.Embed(title, names.Count == 0 ? "Nobody is on. The mead is getting warm."
                : Phrases.Plural(names.Count, "player") + " on: " + string.Join(", ", names), 0x5B8C5A);
            var fields = JsonValue.NewArray();
            fields.Add(Boards.Field("Up since", "<t:" + _started + ":R>", true));
            if (Watchdog.LastProcessMb > 0) fields.Add(Boards.Field("Memory", Watchdog.LastProcessMb.ToString("N0", CultureInfo.InvariantCulture) + " MB", true));
            if (Watchdog.LastZdos > 0) fields.Add(Boards.Field("World objects", WorldCensus.N(Watchdog.LastZdos), true));
            string made = WorldCensus.Summary(3);
            if (made != null) fields.Add(Boards.Field("The world is mostly", made, false));
            embed.Set("fields", fields);
            embed.Set("footer", Boards.Footer("updated every " + SkaldConfig.LiveStatusIntervalSeconds.Value + " s"));
            return Boards.Wrap(embed);
        }
    }
}
