using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Skald.Util;

namespace Skald.Server
{
    /// <summary>
    /// Server status and alerts, relayed to a Discord channel through a webhook. The webhook
    /// URL is read from the config on every post.
    ///
    /// Posts are queued and sent from a background thread, so a slow or unreachable Discord
    /// cannot stall the server; a message that cannot be delivered is merely logged.
    /// </summary>
    internal static class DiscordNotifier
    {
        /// <summary>
        /// One queued post, with an optional callback told whether it was delivered.
        /// </summary>
        private sealed class Item
        {
            public string Json;
            public Action<bool> Done;
        }

        // Bounded: a dead world must not grow the backlog without limit.
        private const int MaxQueued = 50;

        // Pause between posts, staying clear of Discord's 429s.
        private const int PaceMs = 2000;

        /// <summary>
        /// Pending and _draining are read and written only under Gate.
        /// </summary>
        private static readonly Queue<Item> Pending = new Queue<Item>();
        private static readonly object Gate = new object();
        /// <summary>
        /// True while a worker is draining the queue. Enqueue starts a worker only when this is
        /// false, so at most one posts at a time and the pacing holds.
        /// </summary>
        private static bool _draining;
        /// <summary>
        /// Holds repeat warnings back until a post succeeds. It is read and written without the
        /// lock, but there is only ever one worker posting.
        /// </summary>
        private static bool _warnedAboutFailure;

        /// <summary>Whether a usable webhook URL is configured.</summary>
        public static bool Configured
        {
            get
            {
                var url = SkaldConfig.DiscordWebhookUrl.Value;
                return !string.IsNullOrEmpty(url) && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Sends an alert. Queued and posted off the main thread; never throws.
        /// </summary>
        public static void Alert(AlertLevel level, string title, string message)
        {
            if (!Configured)
                return;
            // Configured is checked here when the post is queued, but Post reads the URL again
            // when it sends, so a URL changed in between is the one used.
            Enqueue(BuildPayload(level, title, message), null);
        }

        /// <summary>
        /// Sends an alert and says whether it got through. Backs the admin
        /// <c>.skald discord test</c>, which must not answer before it knows.
        /// </summary>
        public static void Alert(AlertLevel level, string title, string message, Action<bool> done)
        {
            if (!Configured)
            {
                // A test waiting on the callback still gets an answer when no webhook is set,
                // rather than waiting forever.
                if (done != null)
                    done(false);
                return;
            }
            Enqueue(BuildPayload(level, title, message), done);
        }

        /// <summary>
        /// Announces an achievement, when achievement announcements are enabled in the config.
        /// </summary>
        public static void Achievement(string playerName, Achievement achievement)
        {
            if (!Configured)
                return;
            if (!SkaldConfig.DiscordAnnounceAchievements.Value)
                return;

            string title = string.IsNullOrEmpty(playerName)
                ? achievement.Title
                : playerName + " earned \"" + achievement.Title + "\"";
            Enqueue(BuildPayload(AlertLevel.Info, title, achievement.Description), null);
        }

        /// <summary>Queues a post and makes sure a single worker drains the queue.</summary>
        private static void Enqueue(string json, Action<bool> done)
        {
            lock (Gate)
            {
                // At 50 queued posts, further posts are dropped. Their callbacks are called with
                // false while the lock is still held.
                if (Pending.Count >= MaxQueued)
                {
                    // Drop rather than block: a stalled channel must not slow the server.
                    if (done != null)
                        done(false);
                    return;
                }
                Pending.Enqueue(new Item { Json = json, Done = done });

                if (_draining)
                    return;
                // The flag is set inside the lock and the work item is queued outside it, so a
                // second Enqueue landing in that gap sees true and does not start another worker.
                _draining = true;
            }

            ThreadPool.QueueUserWorkItem(Drain);
        }

        private static void Drain(object state)
        {
            for (;;)
            {
                Item item;
                lock (Gate)
                {
                    // The flag is cleared under the same lock that checks for emptiness. A post
                    // queued a moment later therefore finds the flag false and starts a new
                    // worker, so it is never stranded.
                    if (Pending.Count == 0)
                    {
                        _draining = false;
                        return;
                    }
                    item = Pending.Dequeue();
                }

                // The post and the callback run outside the lock, so Enqueue does not wait on the
                // network.
                bool delivered = Post(item.Json);
                if (item.Done != null)
                {
                    // A failing callback must not wedge the queue.
                    try { item.Done(delivered); }
                    catch (Exception) { }
                }

                // The pause also follows the last item, which means a new worker can start while
                // the old one is still asleep.
                Thread.Sleep(PaceMs);
            }
        }

        private static bool Post(string json)
        {
            string url = SkaldConfig.DiscordWebhookUrl.Value;
            if (string.IsNullOrEmpty(url))
                return false;

            try
            {
                string body;
                // The 10 second timeout applies to each attempt. With retries, Send can take
                // noticeably longer than that.
                int status = Send("POST", url, json, 10000, out body);
                if (status >= 200 && status < 300)
                {
                    _warnedAboutFailure = false;
                    return true;
                }

                Warn("Discord webhook post failed (HTTP " + status + " " + Shorten(body) + ").");
                return false;
            }
            catch (Exception ex)
            {
                // Warn redacts the webhook URL, should the exception text contain it.
                Warn("Discord webhook post failed: " + ex.Message + ".");
                return false;
            }
        }

        private static void Warn(string message)
        {
            if (_warnedAboutFailure)
                return;
            _warnedAboutFailure = true;
            SkaldPlugin.Log.LogWarning(Redact(message) + " Check the URL in the config; further failures stay quiet until one succeeds.");
        }

        private static string Shorten(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            text = text.Replace("\n", " ");
            return text.Length <= 200 ? text : text.Substring(0, 200);
        }

        /// <summary>
        /// Sends to Discord's REST API, retrying after a rate limit and once after a
        /// server error.
        /// </summary>
        public static int Send(string method, string url, string json, int timeoutMs, out string body)
        {
            body = "";
            int status = 0;
            // At most three attempts. A 429 may use all three, sleeping up to 15 seconds each
            // time; a 5xx is retried only after the first attempt.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                status = Http(method, url, json, timeoutMs, out body);

                if (status == 429)
                {
                    Thread.Sleep(RetryAfterMs(body));
                    continue;
                }
                if (status >= 500 && attempt == 0)
                {
                    Thread.Sleep(PaceMs);
                    continue;
                }
                return status;
            }
            // Reached only when the last attempt was a 429 or a 5xx, and returns that status.
            return status;
        }

        public static int RetryAfterMs(string body)
        {
            // The default is 2 seconds if the body is missing, does not parse, or has no
            // retry_after. Whatever comes back is held between 0.5 and 15 seconds, so a
            // retry_after of 0.2 becomes 500 ms.
            double seconds = 2;
            try { seconds = Json.Parse(body).GetNumber("retry_after", 2); }
            catch (Exception) { }
            return (int)(Math.Max(0.5, Math.Min(15, seconds)) * 1000);
        }

        public static int Http(string method, string url, string json, int timeoutMs, out string body)
        {
            body = "";

            // Adds TLS 1.2 to what the process already allows without removing anything. Platforms
            // that refuse the change are left as they are.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch (NotSupportedException) { }

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.ContentType = "application/json";
            // Discord's API refuses clients without a User-Agent.
            request.UserAgent = "Skald/" + SkaldPlugin.PluginVersion;
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;

            byte[] packet = Encoding.UTF8.GetBytes(json);
            request.ContentLength = packet.Length;
            using (var stream = request.GetRequestStream())
                stream.Write(packet, 0, packet.Length);

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                // Discord's rejections still carry a body worth reporting.
                response = ex.Response as HttpWebResponse;
                // A failure with no HTTP response, such as DNS or a timeout, is rethrown; only an
                // error that carries a status is returned as a status.
                if (response == null)
                    throw;
            }

            using (response)
            {
                try
                {
                    using (var reader = new StreamReader(response.GetResponseStream()))
                        body = reader.ReadToEnd();
                }
                catch (Exception) { }
                // A body that fails to read is left empty, and the status is still returned.
                return (int)response.StatusCode;
            }
        }

        /// <summary>Replaces either webhook URL if it ever appears in a message bound for a log.</summary>
        public static string Redact(string message)
        {
            if (string.IsNullOrEmpty(message))
                return message;

            foreach (string secret in new[] { SkaldConfig.DiscordWebhookUrl.Value, SkaldConfig.StatusWebhookUrl.Value })
            {
                // URLs of 12 characters or fewer are not replaced.
                if (!string.IsNullOrEmpty(secret) && secret.Length > 12)
                    message = message.Replace(secret, "<your webhook>");
            }
            return message;
        }

        private static string BuildPayload(AlertLevel level, string title, string message)
        {
            int color;
            switch (level)
            {
                case AlertLevel.Critical: color = 0xD1495B; break; // blood red
                case AlertLevel.Warning:  color = 0xE0A458; break; // hearthstone amber
                case AlertLevel.Recovery: color = 0x5B8C5A; break; // moss green
                default:                  color = 0x5A7D9A; break; // cold sea blue
            }

            var sb = new StringBuilder();
            sb.Append("{\"embeds\":[{");
            sb.Append("\"title\":\"").Append(Escape(title)).Append("\",");
            sb.Append("\"description\":\"").Append(Escape(message)).Append("\",");
            sb.Append("\"color\":").Append(color);
            // allowed_mentions.parse empty means no pings, whatever the text contains.
            sb.Append("}],\"allowed_mentions\":{\"parse\":[]}}");
            return sb.ToString();
        }

        internal static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            var sb = new StringBuilder(s.Length + 16);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n");  break;
                    case '\r': sb.Append("\\r");  break;
                    case '\t': sb.Append("\\t");  break;
                    default:
                        if (c < 0x20)
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else
                            sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
