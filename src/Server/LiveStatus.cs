using System;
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

        private static string Message(bool online)
        {
            string server = SkaldConfig.StatusServerName.Value;
            if (string.IsNullOrEmpty(server) && ZNet.instance != null) server = ZNet.instance.GetWorldName();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            var embed = JsonValue.NewObject();
            embed.Set("title", JsonValue.Of((server ?? "The server") + (online ? " - online" : " - offline")));
            var fields = JsonValue.NewArray();
            if (online)
            {
                var names = ZNet.instance != null
                    ? ZNet.instance.GetConnectedPeers().Select(p => SafeText.Clean(p.m_playerName, 40)).Where(n => n.Length > 0).ToList()
                    : new System.Collections.Generic.List<string>();
                embed.Set("description", JsonValue.Of(names.Count == 0 ? "Nobody is on. The mead is getting warm."
                    : Phrases.Plural(names.Count, "player") + " on: " + string.Join(", ", names)));
                embed.Set("color", JsonValue.Of(0x5B8C5A));
                fields.Add(Field("Up since", "<t:" + _started + ":R>"));
                if (Watchdog.LastProcessMb > 0) fields.Add(Field("Memory", Watchdog.LastProcessMb.ToString("N0", CultureInfo.InvariantCulture) + " MB"));
                if (Watchdog.LastZdos > 0) fields.Add(Field("World objects", WorldCensus.N(Watchdog.LastZdos)));
            }
            else
            {
                embed.Set("description", JsonValue.Of("The server is down. Last seen <t:" + now + ":R>."));
                embed.Set("color", JsonValue.Of(0xD1495B));
            }
            embed.Set("fields", fields);
            var footer = JsonValue.NewObject();
            footer.Set("text", JsonValue.Of("Skald " + SkaldPlugin.PluginVersion + " · updated every " + SkaldConfig.LiveStatusIntervalSeconds.Value + " s"));
            embed.Set("footer", footer);

            var embeds = JsonValue.NewArray();
            embeds.Add(embed);
            // No pings, whatever a player's name says.
            var mentions = JsonValue.NewObject();
            mentions.Set("parse", JsonValue.NewArray());
            var root = JsonValue.NewObject();
            root.Set("embeds", embeds);
            root.Set("allowed_mentions", mentions);
            return Json.Write(root);
        }

        private static JsonValue Field(string name, string value)
        {
            var field = JsonValue.NewObject();
            field.Set("name", JsonValue.Of(name));
            field.Set("value", JsonValue.Of(value));
            field.Set("inline", JsonValue.Of(true));
            return field;
        }
    }
}
