/*
 * Runs the plugin's Discord features end to end against a local HTTPS webhook server that each
 * test instance builds, then checks what that server recorded. The constructor starts the server
 * on a fresh port and adds middleware that makes some webhook paths fail or lag. It collects every
 * recorded request into a locked list and sets a process-wide certificate check so the plugin's
 * HTTPS calls are accepted by it. Tests build webhook URLs from the base address, drive game
 * frames with Until while real time passes, and read the recorded requests through Took and
 * Titles. Dispose clears the certificate check and stops the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Text.Json.Nodes;
using DiscordWebhook;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace Skald.Tests
{
    // Discord: alerts, the weekly recap and the standing messages, against the webhook stand-in (J19, J20, J21).
    public class DiscordTests : IDisposable
    {
        /// <summary>
        /// Static and bumped with Interlocked in each constructor, so every test instance gets its
        /// own port even when tests run in parallel; the first one gets 47601.
        /// </summary>
        private static int _port = 47600;
        private readonly WebhookServer _discord = new WebhookServer();
        private readonly WebApplication _app;
        private readonly string _base;
        /// <summary>
        /// Filled from the server's Took event, which may fire off the test thread, so every access
        /// locks it; tests read it through the Took property.
        /// </summary>
        private readonly List<string> _took = new List<string>();
        /// <summary>
        /// Counts requests to "flaky" paths. It is an instance field, so each test starts at zero.
        /// </summary>
        private int _failures;

        public DiscordTests()
        {
            int port = Interlocked.Increment(ref _port);
            // Tests append "id/token" to this base; the first segment is what later shows up as
            // the webhook id, as the status test checks with "9/status".
            _base = "https://127.0.0.1:" + port + "/api/webhooks/";
            _app = _discord.Build(port);
            // Webhooks under "down" answer 503 every time, and under "flaky" the first time only;
            // under "slow" each answer takes four seconds.
            _app.Use(async (context, next) =>
            {
                string path = context.Request.Path.Value ?? "";
                if (path.Contains("/slow")) await System.Threading.Tasks.Task.Delay(4000);
                // && binds tighter than ||, so the counter moves only for flaky paths. A "down"
                // path fails on every request; a "flaky" path fails only on the request whose
                // increment returns 1.
                if (path.Contains("/down") || path.Contains("/flaky") && Interlocked.Increment(ref _failures) == 1)
                {
                    context.Response.StatusCode = 503;
                    await context.Response.WriteAsync("{\"message\": \"Service unavailable\"}");
                    return;
                }
                // Only requests that get this far reach the webhook server's own handling; the 503
                // answers above return before it.
                await next(context);
            });
            _discord.Took += line => { lock (_took) _took.Add(line); };
            // Blocks until the server is listening, so the plugin's first post cannot race the
            // start.
            _app.StartAsync().Wait();
            // Skald's process trusts this stand-in's certificate, and only that.
            string mine = _discord.Certificate.GetCertHashString();
            // Process-wide, so it touches every HTTPS call in the test process. It accepts a
            // certificate that validates normally, or one whose hash equals the local server's;
            // Dispose sets it back to null.
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) =>
                errors == System.Net.Security.SslPolicyErrors.None || cert != null && cert.GetCertHashString() == mine;
        }

        public void Dispose()
        {
            ServicePointManager.ServerCertificateValidationCallback = null;
            _app.StopAsync().Wait();
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while new requests keep
        /// arriving.
        /// </summary>
        private List<string> Took { get { lock (_took) return _took.ToList(); } }

        /// <summary>Frames run while real time passes, until the stand-in has what is asked for.</summary>
        private static bool Until(TestGame game, Func<bool> done, double seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                // Gives up after the limit, so a request that never comes fails the assertion
                // instead of hanging the test.
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                // Frame runs the plugin's per-frame work; the short sleep gives its HTTP calls
                // real time to complete between frames.
                game.Session.Frame();
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// Reads a recorded line as text up to the first brace, followed by a JSON body. It returns
        /// the embeds' titles joined with "|", for example "Death" for a single embed, or an empty
        /// string when there is no embeds array.
        /// </summary>
        private static string Titles(string took) => string.Join("|", (JsonNode.Parse(took.Substring(took.IndexOf('{')))["embeds"] as JsonArray ?? new JsonArray()).Select(e => (string)e["title"]));

        [Fact]
        public void J19_achievements_deaths_grudges_raids_and_announcements_are_posted()
        {
            // Every alert kind is on, and live status is off so no standing message joins the
            // count. A grudge threshold of 2 makes the second death to the same creature count.
            var settings = TestGame.Quick("Discord.WebhookUrl", _base + "1/alerts", "Discord.AnnounceAchievements", "true",
                "Deaths.AlsoPostToDiscord", "true", "Discord.AnnounceRaids", "true", "Discord.LiveStatus", "false", "Deaths.NemesisThreshold", "2");
            using (var game = new TestGame(settings).Ready())
            {
                // A custom announcement on boss kills, sent to both chat and Discord; its embed is
                // expected under the title "Skald".
                RecordsTests.Announce(game, @"[ { ""id"": ""news"", ""when"": ""boss"", ""to"": ""chat, discord"", ""lines"": [""{boss} is down!""] } ]");
                game.Session.GlobalKey("defeated_eikthyr");
                game.Session.Spawn("Troll", new UnityEngine.Vector3(25, 0, 20));
                game.Session.Die(HitData.HitType.EnemyHit, "Troll");
                game.Wait(10.5);
                game.Session.Die(HitData.HitType.EnemyHit, "Troll");
                game.Session.Raid("army_eikthyr", new UnityEngine.Vector3(20, 0, 20));
                // A boss nobody else's test has killed this minute: each is told once a minute.
                game.Session.Kill("Bonemass");
                // Seven posts: the achievement, two deaths, one grudge, one raid, one boss kill
                // and the announcement (1+2+1+1+1+1). The full request list is the failure
                // message.
                Assert.True(Until(game, () => Took.Count >= 7, 30), string.Join("\n", Took));
                var titles = Took.Select(Titles).ToList();
                Assert.Contains("The Stag Is Down", titles);
                Assert.Equal(2, titles.Count(t => t == "Death"));
                Assert.Contains("Grudge", titles);
                Assert.Contains("Raid", titles);
                Assert.Contains("Boss down", titles);
                Assert.Contains("Skald", titles);
                // Every payload must carry an empty allowed_mentions parse list, which Discord
                // reads as mentioning nobody.
                Assert.All(Took, t => Assert.Contains("\"allowed_mentions\":{\"parse\":[]}", t));
            }
        }

        [Fact]
        public void A_rate_limit_is_waited_out_a_5xx_retried_once_and_a_failure_logged_once_without_the_url()
        {
            // This client posts straight to the local server and accepts its certificate, so it
            // can use up a webhook's allowance the way an outside sender would.
            using (var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true }))
            {
                // One achievement alert is the only post, and live status is off to keep other
                // posts out of the count.
                var settings = TestGame.Quick("Discord.WebhookUrl", _base + "2/limited", "Discord.AnnounceAchievements", "true", "Discord.LiveStatus", "false");
                using (var game = new TestGame(settings).Ready())
                {
                    // Someone else used up the webhook's allowance a moment ago.
                    for (int i = 0; i < WebhookServer.BurstLimit; i++)
                        client.PostAsync(_base + "2/limited", new StringContent("{\"content\":\"x\"}", Encoding.UTF8, "application/json")).Result.Dispose();
                    game.Session.GlobalKey("defeated_eikthyr");
                    // The alert must still arrive once the allowance refills, and no failure may
                    // be logged: a rate limit is waited out rather than failed.
                    Assert.True(Until(game, () => Took.Any(t => t.Contains("The Stag Is Down"))));
                    Assert.False(game.Saw("Discord webhook post failed"));
                }

                // The same settings are reused with only the URL changed. Took still holds the
                // post from the block above.
                settings["Discord.WebhookUrl"] = _base + "3/flaky";
                using (var game = new TestGame(settings).Ready())
                {
                    game.Session.GlobalKey("defeated_eikthyr");
                    // 2 = the earlier post to the limited webhook plus the one that got through
                    // here after the first 503.
                    Assert.True(Until(game, () => Took.Count(t => t.Contains("The Stag Is Down")) == 2, 30));
                    Assert.False(game.Saw("Discord webhook post failed"));
                }

                settings["Discord.WebhookUrl"] = _base + "4/down";
                using (var game = new TestGame(settings).Ready())
                {
                    game.Session.GlobalKey("defeated_eikthyr");
                    // Two posts to a webhook that answers 503 every time.
                    game.Session.GlobalKey("defeated_gdking");
                    Assert.True(Until(game, () => game.Saw("Discord webhook post failed (HTTP 503"), 30), string.Join("\n", game.Lines) + string.Join("\n", Took));
                    // Real time for retries and the second post's outcome to come in before the
                    // failure lines are counted.
                    Thread.Sleep(8000);
                    game.Session.Frame();
                    // Both posts failed, yet only one failure line is logged.
                    Assert.Equal(1, game.Count("Discord webhook post failed"));
                    // No log line may contain the webhook path, which holds the token part of the
                    // URL.
                    Assert.DoesNotContain(game.Lines, l => l.StartsWith("[log]") && l.Contains("4/down"));
                }

                // A plain http address rather than https.
                settings["Discord.WebhookUrl"] = "http://127.0.0.1:1/api/webhooks/5/plain";
                using (var game = new TestGame(settings).Ready())
                {
                    // With an http URL the notifier does not count as configured.
                    Assert.False(Skald.Server.DiscordNotifier.Configured);
                }
            }
        }

        /// <summary>
        /// Makes a recap due on the next start. It stops the session, moves lastRecap in the
        /// world's store file back 8 days (8 * 86400 = 691200 seconds), then restarts with the
        /// given settings so the edited value is what gets loaded.
        /// </summary>
        private static void AgeRecap(TestGame game, Dictionary<string, string> settings)
        {
            game.Session.Dispose();
            string file = Skald.Server.SkaldStore.PathFor("Midgard");
            long old = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 8 * 86400;
            // The pattern needs the file's exact "lastRecap": spacing and replaces only the digits
            // that follow it.
            File.WriteAllText(file, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(file), "\"lastRecap\": \\d+", "\"lastRecap\": " + old));
            game.Restart(settings);
        }

        /// <summary>
        /// The recap day is today and the hour is 0, so at any time of day the latest slot is
        /// today's midnight. That slot falls after a lastRecap set 8 days back.
        /// </summary>
        private static Dictionary<string, string> Recap(string url) => TestGame.Quick("Discord.WebhookUrl", url, "Discord.LiveStatus", "false",
            "Discord.RecapDay", DateTime.Now.DayOfWeek.ToString(), "Discord.RecapHour", "0");

        [Fact]
        public void J20_the_weekly_recap_posts_when_due_and_only_counts_as_posted_once_Discord_has_it()
        {
            var settings = Recap(_base + "6/recap");
            using (var game = new TestGame(settings).Ready())
            {
                game.Session.Join("Ragnar");
                game.Session.Die(HitData.HitType.Fall);
                game.Wait(10);
                AgeRecap(game, settings);
                // A little over a minute of game time after the restart, then the test polls for
                // the recap.
                game.Wait(62);
                Assert.True(Until(game, () => game.Saw("Posted the weekly recap.")));
                var recap = Took.Single(t => Titles(t) == "Weekly recap");
                // The JSON text holds "\n" escapes, so they are turned back into newlines before
                // the deaths line is matched.
                Assert.Contains("**Deaths:** 1. Most: Bjorn (1). Deadliest: Falling (1).", recap.Replace("\\n", "\n"));
                Assert.Contains("**Server health**", recap);
                // A successful post moves LastRecap to about now, within 600 seconds.
                Assert.True(Skald.Server.SkaldStore.World.LastRecap > DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 600);

                // The preview command posts under its own title and also answers in chat.
                game.Session.Chat("!recap");
                Assert.True(Until(game, () => Took.Any(t => Titles(t) == "Weekly recap (preview)")));
                Assert.True(game.Saw("[chat] Skald: Posted this week's recap so far to Discord. Here it is:"));
            }

            settings = Recap(_base + "7/down");
            using (var game = new TestGame(settings).Ready())
            {
                AgeRecap(game, settings);
                game.Wait(62);
                Assert.True(Until(game, () => game.Saw("The weekly recap didn't reach Discord. Trying again in 15 minutes.")));
                // A failed post leaves LastRecap eight days back, more than a day old, so the
                // recap stays due.
                Assert.True(Skald.Server.SkaldStore.World.LastRecap < DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 86400);
            }

            // No webhook URL at all.
            settings = Recap("");
            using (var game = new TestGame(settings).Ready())
            {
                AgeRecap(game, settings);
                game.Wait(62);
                // Even with nothing to post to, the slot is marked done and LastRecap moves up to
                // now.
                Assert.True(Skald.Server.SkaldStore.World.LastRecap > DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 600);
            }
        }

        [Fact]
        public void Due_means_the_latest_slot_is_after_the_last_recap()
        {
            // A Sunday at 19:00, one hour after that day's 18:00 slot.
            var sunday = new DateTime(2026, 12, 13, 19, 0, 0, DateTimeKind.Local);
            long slot = new DateTimeOffset(new DateTime(2026, 12, 13, 18, 0, 0, DateTimeKind.Local)).ToUnixTimeSeconds();
            // Due only when the last recap is strictly before the latest slot: one second before
            // it is due, exactly at it is not.
            Assert.True(Skald.Server.Recap.IsDue(slot - 1, sunday, DayOfWeek.Sunday, 18));
            Assert.False(Skald.Server.Recap.IsDue(slot, sunday, DayOfWeek.Sunday, 18));
            // Before the hour on the day, the slot is last week's.
            Assert.False(Skald.Server.Recap.IsDue(slot - 3 * 86400, sunday.AddHours(-2), DayOfWeek.Sunday, 18));
            // A slot the server was down for is posted at the next start.
            Assert.True(Skald.Server.Recap.IsDue(slot - 1, sunday.AddDays(2), DayOfWeek.Sunday, 18));
        }

        [Fact]
        public void J21_standing_messages_are_edited_in_place_reposted_when_deleted_and_kept_across_restarts()
        {
            // Status edits every 30 seconds and the leaderboard every minute. The death log goes
            // to a webhook that takes four seconds to answer, while the other messages share
            // webhook 8.
            var settings = TestGame.Quick("Discord.WebhookUrl", _base + "8/standing", "Discord.LiveStatusIntervalSeconds", "30",
                "Discord.DeathLog", "true", "Discord.Leaderboard", "true", "Discord.LeaderboardIntervalMinutes", "1", "Discord.WorldReport", "true",
                "Discord.DeathLogWebhookUrl", _base + "10/slow");
            using (var game = new TestGame(settings).Ready())
            {
                // The first status message arrives as a POST. The second space-separated token of
                // that line is the message id that later PATCH lines begin with.
                Assert.True(Until(game, () => Took.Any(t => t.StartsWith("POST") && Titles(t) == "Midgard - online")));
                string status = Took.First(t => Titles(t) == "Midgard - online").Split(' ')[1];
                // Past the 30-second interval, so the next status update must be an edit of the
                // same message.
                game.Wait(31);
                Assert.True(Until(game, () => Took.Any(t => t.StartsWith("PATCH " + status))));

                // A death while the board's first post is still on its way is in a later edit.
                game.Session.Die(HitData.HitType.Fall);
                game.Wait(11);
                game.Session.Die(HitData.HitType.Fall);
                game.Wait(5);
                Assert.True(Until(game, () => Took.Any(t => t.StartsWith("PATCH") && t.Contains("2 recorded in total"))));
                Assert.True(Until(game, () => Took.Any(t => t.StartsWith("POST") && Titles(t) == "Deaths")));
                Assert.True(Until(game, () => Took.Any(t => t.StartsWith("POST") && Titles(t) == "Standings")));
                // Half a minute more of game time before waiting for the world report's post.
                game.Wait(30);
                Assert.True(Until(game, () => Took.Any(t => t.StartsWith("POST") && Titles(t) == "The world")));

                // Deleted in Discord: the next edit finds it gone and posts it again.
                Assert.True(_discord.Delete("8/standing/" + status));
                game.Wait(31);
                // Two POSTs in all: the first one and the repost after the deletion.
                Assert.True(Until(game, () => Took.Count(t => t.StartsWith("POST") && Titles(t) == "Midgard - online") == 2));
                string again = Took.Last(t => t.StartsWith("POST") && Titles(t) == "Midgard - online").Split(' ')[1];
                // The store's pinned "status" id moves to the reposted message, so later edits and
                // restarts target it.
                Assert.True(Until(game, () => Skald.Server.SkaldStore.World.Pinned.TryGetValue("status", out var kept) && kept == again));

                // The last edit at a stop is one try, so the webhook's allowance is let refill first.
                Thread.Sleep((int)(WebhookServer.BurstSeconds * 1000) + 100);
                // Stopping edits the kept message to offline and starting edits it back to online.
                // No third POST appears, which shows the id survived the restart.
                game.Restart();
                Assert.True(Until(game, () => Took.Any(t => t.StartsWith("PATCH " + again) && t.Contains("Midgard - offline"))));
                Assert.True(Until(game, () => Took.Count(t => t.StartsWith("PATCH " + again) && Titles(t) == "Midgard - online") >= 1));
                Assert.Equal(2, Took.Count(t => t.StartsWith("POST") && Titles(t) == "Midgard - online"));

                // A different webhook gets a message of its own.
                game.Restart(new Dictionary<string, string>(settings) { ["Discord.StatusWebhookUrl"] = _base + "9/status" });
                // Only the status moves to webhook 9, which has no kept message there, so it gets
                // a fresh POST carrying webhook id 9.
                Assert.True(Until(game, () => Took.Any(t => t.StartsWith("POST") && t.Contains("\"webhook_id\":\"9\""))));
            }
        }
    }
}
