/*
 * Tests the world census, the watchdog's sampled alerts, the health log on disk and the linear
 * growth forecast. The game tests place known object counts through the Session and then check
 * chat, log and F10 window text against totals worked out from those counts. The census and
 * watchdog keep their state in static members of Skald.Server, such as WorldCensus.Running and
 * WorldCensus.Latest, which the tests read directly. Earlier history is seeded by writing the
 * health file before the game starts.
 */
using System;
using System.IO;
using System.Linq;
using SkaldHost;
using UnityEngine;
using Xunit;

namespace Skald.Tests
{
    // The world census, the watchdog and the health log (J22, J23).
    public class CensusTests
    {
        /// <summary>
        /// Places 1,913 objects, and the spawned troll makes 1,914. With the two players the census
        /// total is 1,916. The goblin walls (30) and the destructible rocks (5) together make the
        /// 35 destructibles.
        /// </summary>
        private static void Populate(Session session)
        {
            session.Place("wood_wall", 1600, 100, 100, "Ragnar");
            session.Place("piece_chest_wood", 20, 100, 100, "Ragnar");
            session.Place("goblin_woodwall", 30, 2000, 2000);
            session.Place("Beech1", 200, -800, 300);
            session.Place("Pickable_Mushroom", 40, -800, 300);
            session.Place("rock4_copper", 10, 500, -500);
            session.Place("Rock_destructible", 5, 500, -500);
            session.Place("Player_tombstone", 1, 20, 20);
            session.Place("Wood", 7, 20, 20);
            session.Spawn("Troll", new Vector3(60, 0, 60));
        }

        [Fact]
        public void J22_the_census_counts_what_the_world_is_made_of_and_where_it_is_busiest()
        {
            // A week ago the world held 1,000 building pieces.
            string dir = Path.Combine(Path.GetTempPath(), "skald-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "save", "worlds_local"));
            // A census sample dated eight days back is written in the health-file format "census
            // <unix seconds> <count> <category>". The 1,600 walls counted now, minus that 1,000,
            // give the "+600 this week".
            long weekAgo = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 8 * 86400;
            File.WriteAllLines(Path.Combine(dir, "save", "worlds_local", "Midgard.skald-health.txt"),
                new[] { "census " + weekAgo + " 1000 building pieces", "census " + weekAgo + " 1000 _total" });
            using (var game = new TestGame(TestGame.Quick(), dir: dir).Ready())
            {
                game.Session.Join("Ragnar");
                Populate(game.Session);
                // About a minute of simulated time lets the first census come due and finish.
                game.Wait(62);
                Assert.True(game.Saw("World census: "));

                game.Session.Chat("!world");
                game.Wait(0.5);
                Assert.True(game.Saw("[chat] Skald: World objects: 1,916"));
                Assert.True(game.Saw("[chat] Skald:   building pieces 1,600 (+600 this week)"));
                Assert.True(game.Saw("[chat] Skald:   trees 200"));
                Assert.True(game.Saw("[chat] Skald:   pickables 40"));
                Assert.True(game.Saw("[chat] Skald:   destructibles 35"));
                Assert.True(game.Saw("[chat] Skald:   containers 20"));
                Assert.True(game.Saw("[chat] Skald:   rocks and ore 10"));
                Assert.True(game.Saw("[chat] Skald:   dropped items 7"));
                Assert.True(game.Saw("[chat] Skald:   players 2"));
                Assert.True(game.Saw("[chat] Skald:   creatures 1"));
                Assert.True(game.Saw("[chat] Skald:   gravestones 1"));
                // The four most common prefabs appear in descending order. The busiest spot is
                // credited to the player who owns the pieces placed there.
                Assert.True(game.Saw("[chat] Skald: Most common: wood_wall 1,600 · Beech1 200 · Pickable_Mushroom 40 · goblin_woodwall 30"));
                Assert.True(game.Saw("mostly building pieces (1,600), built mostly by Ragnar"));

                game.Session.Press(KeyCode.F10);
                game.Session.Click("The World");
                Assert.Contains("World objects: 1,916", game.Session.Window());
            }
        }

        [Fact]
        public void A_census_is_dropped_when_everyone_leaves_and_runs_again_when_someone_is_back()
        {
            // A dedicated server has no local player, so nobody is online at first and a census
            // that comes due is deferred.
            using (var game = new TestGame(TestGame.Quick(), mode: Mode.Dedicated))
            {
                game.Session.Place("wood_wall", 9000, 0, 0);
                game.Wait(65);
                Assert.True(game.Saw("World census is due, and waits until someone is online."));
                game.Session.Join("Ragnar");
                // Frames are stepped until the census reports it is running, capped at 2000 frames
                // so the test can't spin forever. The only player then leaves mid-run.
                int guard = 0;
                while (!Skald.Server.WorldCensus.Running && guard++ < 2000) game.Session.Frame();
                game.Session.Leave("Ragnar");
                game.Session.Frame();
                Assert.True(game.Saw("World census stopped: nobody is online. It runs again once someone is."));
                // A stopped census throws away its partial result instead of keeping it as the
                // latest.
                Assert.Null(Skald.Server.WorldCensus.Latest);

                game.Session.Join("Ragnar");
                game.Wait(61);
                // 9,000 walls plus the one joined player make 9,001.
                Assert.Equal(9001, Skald.Server.WorldCensus.Latest.Total);
            }
        }

        [Fact]
        public void J23_the_watchdog_alerts_after_sustained_bad_samples_not_again_in_the_cooldown_and_recovers()
        {
            // Samples are taken every second, and three bad samples in a row are needed before an
            // alert. The harness's 40 ms frames exceed the 30 ms warning level. The 10 walls plus
            // the local player make 11 objects, past the alert line of 5. A save limit of 0 makes
            // any save slow.
            var settings = TestGame.Quick("Watchdog.SampleIntervalSeconds", "1", "Watchdog.SustainedSamples", "3", "Watchdog.FrameWarnMs", "30",
                "Watchdog.ObjectAlertCount", "5", "Watchdog.SaveWarnSeconds", "0");
            using (var game = new TestGame(settings))
            {
                game.Session.Place("wood_wall", 10, 0, 0);
                game.Wait(2.5);
                // After 2.5 seconds there aren't yet three samples, so there is no alert. Ten more
                // seconds produce exactly one of each warning, because the cooldown blocks
                // repeats.
                Assert.False(game.Saw("Watchdog warning: Server frames are slow."));
                game.Wait(10);
                Assert.Equal(1, game.Count("Watchdog warning: Server frames are slow. Frames averaged 40 ms over the last 1 s"));
                Assert.Equal(1, game.Count("Watchdog warning: The world is past its object line. The world holds 11 objects"));

                // A critical level of 35 ms is below the 40 ms frames, so three more samples raise
                // one critical alert.
                Skald.SkaldConfig.FrameCriticalMs.Value = 35;
                game.Wait(3.1);
                Assert.Equal(1, game.Count("Watchdog critical: Server frames are slow."));

                // Both levels now sit above 40 ms, so the next sample reports a recovery.
                Skald.SkaldConfig.FrameWarnMs.Value = 100;
                Skald.SkaldConfig.FrameCriticalMs.Value = 200;
                game.Wait(1.1);
                Assert.True(game.Saw("Watchdog: Recovered: server frames are slow. Frames are back to 40 ms."));

                game.Session.Save();
                Assert.True(game.Saw("Watchdog warning: A world save was slow."));

                game.Session.Press(KeyCode.F10);
                game.Session.Click("The World");
                var world = game.Session.Window();
                Assert.Contains(world, l => l.StartsWith("  World objects: 11"));
                // Forecasts need about two days of samples. A fresh world shows the "not enough
                // history" text for both growth and the alert line.
                Assert.Contains("  Growing by: not enough history yet (needs about 2 days of samples)", world);
                Assert.Contains("  Your alert line (5) reached in: not enough history yet (needs about 2 days of samples)", world);

                // The log is read after a restart, which shows the sample and save records were
                // written to disk.
                game.Restart(settings);
                game.Wait(2);
                string log = File.ReadAllText(Skald.Server.HealthLog.PathFor("Midgard"));
                Assert.Contains("sample ", log);
                Assert.Contains("save ", log);
            }
        }

        [Fact]
        public void A_steady_rise_is_forecast_to_reach_the_alert_line()
        {
            // There are 24 points, 6 hours (21,600 s) apart, each 250 higher than the last, so the
            // slope is 1,000 a day. The last point, at 5.75 days, is 6,750. The 10,000 line is
            // reached at day 9, which is 3.25 days later, described as "about 3 days".
            var points = Enumerable.Range(0, 24).Select(i => new System.Collections.Generic.KeyValuePair<long, double>(i * 21600L, 1000 + i * 250.0)).ToList();
            var f = Skald.Server.Forecast.Linear(points, 10000);
            Assert.True(f.Enough);
            Assert.Equal(1000, f.SlopePerDay, 3);
            Assert.Equal("about 3 days", Skald.Server.Forecast.Describe(f));
            Assert.Equal("about 1,000 new objects a day", Skald.Server.Forecast.Growth(f));
        }
    }
}
