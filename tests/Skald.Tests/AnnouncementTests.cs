/*
 * Tests announcements, admin chat commands, the generated guide, player chat commands and the
 * command fallback when the server lacks Skald. Each test starts a TestGame, feeds it config files
 * or chat, moves simulated time forward with Wait, and then checks the harness's captured lines
 * with Saw and Count. The announcement set lives in static state inside
 * Skald.Server.Announcements. Restart, reload and RecordsTests.Announce replace that set, so later
 * Find calls see whatever was loaded last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Skald.Tests
{
    // Announcements, admin commands, GUIDE.txt, chat commands and the F10 window (J14-J18).
    public class AnnouncementTests
    {
        [Fact]
        public void J14_announcements_fire_at_their_moment_to_their_place()
        {
            using (var game = new TestGame(TestGame.Quick()).Ready())
            {
                // The shipped example file is parsed on its own with an empty warning list. Of its
                // entries, only "welcome" comes out enabled.
                var example = Skald.Server.Announcements.Parse(File.ReadAllText(Path.Combine(game.SkaldConfigDir, "announcements.json")), new List<string>());
                Assert.Equal(new[] { "welcome" }, example.Where(e => e.Enabled).Select(e => e.Id));

                // Twelve entries go in. Eight are valid: tick, crowd, dawn, dusk, day, rip, wood
                // and other. The other four each break one rule: an unknown "when", an unknown
                // "to", "private" on an event with no player, and an empty line list. Each of
                // those four gets its own log line and is dropped, which leaves the 8 in the
                // summary.
                RecordsTests.Announce(game, @"{ ""announcements"": [
                  { ""id"": ""tick"", ""when"": ""every 5s"", ""requirePlayers"": 0, ""lines"": [""Tick, {online} online.""] },
                  { ""id"": ""crowd"", ""when"": ""every 30s"", ""requirePlayers"": 2, ""lines"": [""A crowd.""] },
                  { ""id"": ""dawn"", ""when"": ""dawn"", ""to"": ""chat, banner"", ""requirePlayers"": 0, ""seconds"": 8, ""lines"": [""The sun is up.""] },
                  { ""id"": ""dusk"", ""when"": ""dusk"", ""to"": ""banner"", ""requirePlayers"": 0, ""lines"": [""Night falls.""] },
                  { ""id"": ""day"", ""when"": ""newday"", ""requirePlayers"": 0, ""lines"": [""Day {day}.""] },
                  { ""id"": ""rip"", ""when"": ""death"", ""to"": ""private"", ""delay"": ""2s"", ""lines"": [""{killer} got you, {player}.""] },
                  { ""id"": ""wood"", ""when"": ""achievement:trees_100"", ""lines"": [""{player} earned {detail}.""] },
                  { ""id"": ""other"", ""when"": ""achievement:hours_1"", ""lines"": [""Wrong one.""] },
                  { ""id"": ""bad-when"", ""when"": ""teatime"", ""lines"": [""x""] },
                  { ""id"": ""bad-to"", ""when"": ""dawn"", ""to"": ""pigeon"", ""lines"": [""x""] },
                  { ""id"": ""bad-private"", ""when"": ""dawn"", ""to"": ""private"", ""lines"": [""x""] },
                  { ""id"": ""no-lines"", ""when"": ""dawn"", ""lines"": [] } ] }");
                Assert.True(game.Saw("announcements.json: \"bad-when\": don't know when \"teatime\" is."));
                Assert.True(game.Saw("announcements.json: \"bad-to\": don't know where \"pigeon\" is."));
                Assert.True(game.Saw("announcements.json: \"bad-private\": \"private\" needs a player it happened to"));
                Assert.True(game.Saw("announcements.json: \"no-lines\" has no lines to say; skipped."));
                // All eight are on because none of the entries sets an enabled flag.
                Assert.True(game.Saw("Loaded 8 announcement(s), 8 switched on"));

                // "every" runs no faster than every 30 seconds, and "crowd" waits for two players.
                game.Wait(65);
                // "every 5s" is raised to the 30 second floor, so 65 seconds give two ticks rather
                // than thirteen. {online} is 1 because only the local player is connected.
                Assert.Equal(2, game.Count("[chat] Skald: Tick, 1 online."));
                // "crowd" needs 2 players and only 1 is online. A held-back run is logged rather
                // than silently skipped.
                Assert.True(game.Saw("Announcement \"crowd\" (every 30s) held back: needs 2 online, 1 are."));

                // The world's clock runs on to dusk, the next day, and dawn.
                var env = EnvMan.instance;
                // The clock is set to 1.8, then 2.1, then 2.3 day lengths, with half a second
                // between jumps so a frame can notice each change. Going by the assertions, these
                // land past dusk, into day 2, and past dawn, in that order.
                ZNet.instance.SetTimeSeconds(env.m_dayLengthSec * 1.8);
                game.Wait(0.5);
                ZNet.instance.SetTimeSeconds(env.m_dayLengthSec * 2.1);
                game.Wait(0.5);
                ZNet.instance.SetTimeSeconds(env.m_dayLengthSec * 2.3);
                game.Wait(0.5);
                // Dusk was routed to the banner only, and dawn to both chat and banner. {day}
                // fills in as 2 after the clock passes two whole day lengths.
                Assert.True(game.Saw("[banner] Night falls."));
                Assert.True(game.Saw("[chat] Skald: Day 2."));
                Assert.True(game.Saw("[banner] The sun is up."));
                Assert.True(game.Saw("[chat] Skald: The sun is up."));

                // "rip" has a 2s delay. At 1.1 seconds the line is still absent, and by 2.6
                // seconds it has appeared. The killer's name fills {killer}, and the private line
                // shows up as chat for the local player.
                game.Session.Die(HitData.HitType.EnemyHit, "Wolf");
                game.Wait(1.1);
                Assert.False(game.Saw("Wolf got you, Bjorn."));
                game.Wait(1.5);
                Assert.True(game.Saw("[chat] Skald: Wolf got you, Bjorn."));

                // A small chop count is followed, half a minute later, by a jump to 200. About 31
                // more seconds then pass before checking. Only trees_100 is earned, so "wood"
                // speaks with {detail} as the achievement's title, and the hours_1 entry stays
                // silent.
                game.Session.Stat(PlayerStatType.TreeChops, 1);
                game.Wait(30);
                game.Session.Stat(PlayerStatType.TreeChops, 200);
                game.Wait(31);
                Assert.True(game.Saw("[chat] Skald: Bjorn earned Woodcutter."));
                Assert.False(game.Saw("Wrong one."));
            }
        }

        [Fact]
        public void Times_read_back_as_written()
        {
            // Each value is formatted by AdminCommands.Time and read back by Seconds, and must
            // match to six decimals, including the fractional 0.4. The second argument, -1, is
            // what Seconds returns for text it can't read.
            foreach (double seconds in new[] { 0.4, 45, 90, 120, 3600, 5400, 7200 })
                Assert.Equal(seconds, Skald.Server.Announcements.Seconds(Skald.Server.AdminCommands.Time(seconds), -1), 6);
            // A compound unit such as "1h30m" is not accepted.
            Assert.Equal(-1, Skald.Server.Announcements.Seconds("1h30m", -1));
            // ClockTime rejects a minute field with one digit but accepts a single-digit hour.
            // "3:00" comes back as 180, which is 3 × 60 minutes after midnight.
            Assert.Equal(-1, Skald.Server.Announcements.ClockTime("03:0"));
            Assert.Equal(180, Skald.Server.Announcements.ClockTime("3:00"));
        }

        [Fact]
        public void An_at_time_fires_once_on_the_servers_clock()
        {
            using (var game = new TestGame(TestGame.Quick()).Ready())
            {
                // "at" uses the machine's local wall clock, not world time. The current minute and
                // the next are both listed, which covers a minute boundary crossed during setup.
                // Even so, exactly one line is expected within two seconds.
                var now = DateTime.Now;
                string times = now.ToString("HH:mm") + ", " + now.AddMinutes(1).ToString("HH:mm");
                RecordsTests.Announce(game, @"[ { ""id"": ""clock"", ""when"": ""at " + times + @""", ""requirePlayers"": 0, ""lines"": [""It is time.""] } ]");
                game.Wait(2);
                Assert.Equal(1, game.Count("[chat] Skald: It is time."));
            }
        }

        [Fact]
        public void J15_admins_manage_announcements_from_chat_and_others_are_refused()
        {
            using (var game = new TestGame(TestGame.Quick()).Ready())
            {
                // "line" can repeat to give several lines. "seconds" becomes the banner time and
                // "delay=2m" becomes 120 delay seconds, as the check after restart shows. Each
                // Wait(1.1) gives the chat command time to be handled.
                game.Session.Chat("!announce add id=ravens when=\"every 45m\" to=\"chat, banner\" line=\"The ravens are back.\" line=\"Ravens again.\" seconds=8 delay=2m");
                game.Wait(1.1);
                Assert.True(game.Saw("[chat] Skald: Added \"ravens\": every 45m, to chat, banner, 2 lines."));
                game.Session.Chat("!announce off ravens");
                game.Wait(1.1);
                Assert.True(game.Saw("\"ravens\" is now off."));
                // "test" still fires an entry that is switched off. Either of its two lines may be
                // chosen, so the check accepts both.
                game.Session.Chat("!announce test ravens");
                game.Wait(1.1);
                Assert.True(game.Saw("[banner] The ravens are back.") || game.Saw("[banner] Ravens again."));
                game.Session.Chat("!announce list");
                game.Wait(1.1);
                Assert.True(game.Saw("[chat] Skald: [off] ravens - every 45m, to chat, banner (2 lines)"));

                // After a restart the entry is read back from disk with its off state, 8 banner
                // seconds and 120 delay seconds intact.
                game.Restart(TestGame.Quick());
                game.Wait(5);
                var ravens = Skald.Server.Announcements.Find("ravens");
                Assert.False(ravens.Enabled);
                Assert.Equal(8, ravens.BannerSeconds);
                Assert.Equal(120, ravens.DelaySeconds);

                // The joined player is not an admin, so the removal is refused and the refusal
                // goes only to them. The local player's removal right after is allowed.
                game.Session.Join("Ragnar");
                game.Session.RemoteChat("Ragnar", "!announce remove ravens");
                game.Wait(1.1);
                Assert.True(game.Saw("[to Ragnar] private Skald: Only admins can change announcements."));
                game.Session.Chat("!announce remove ravens");
                game.Wait(1.1);
                game.Session.Chat("!announce reload");
                game.Wait(1.1);
                Assert.Null(Skald.Server.Announcements.Find("ravens"));
                // Reload rereads the file, which no longer holds "ravens". The reply reports the
                // number of entries it found.
                Assert.True(game.Saw("Reread announcements.json: 14 announcements."));
                game.Session.Chat("!announce help");
                game.Wait(1.1);
                Assert.True(game.Saw("[chat] Skald: !announce on [id] / off [id] - switch one on or off"));
            }
        }

        [Fact]
        public void J16_the_guide_lists_this_servers_causes_creatures_bosses_biomes_flags_and_stats()
        {
            using (var game = new TestGame(TestGame.Quick()).Ready())
            {
                // The global key is set before the reload, so the regenerated GUIDE.txt lists it
                // under flags set on this world.
                game.Session.GlobalKey("defeated_eikthyr");
                game.Session.Chat("!skald reload");
                game.Wait(1.1);
                string guide = File.ReadAllText(Path.Combine(game.SkaldConfigDir, "GUIDE.txt"));
                // The guide pads its columns with spaces, so these checks match the exact spacing,
                // not just the words.
                Assert.Contains("  Drowning              Drowning", guide);
                Assert.Contains("  EnemyHit              Creatures   (can use {killer})", guide);
                Assert.Contains("Every creature on this server (19):", guide);
                Assert.Contains("greydwarf", guide);
                Assert.Contains("  bonemass, dragon, eikthyr, fader, gdking, goblinking, seekerqueen", guide);
                Assert.Contains("  Meadows, Swamp, Mountain, BlackForest, Plains, AshLands, DeepNorth, Ocean, Mistlands", guide);
                Assert.Contains("Set on this world so far: defeated_eikthyr", guide);
                Assert.Contains("TreeChops", guide);
            }
        }

        [Fact]
        public void J17_chat_commands_answer_privately_and_recap_explains_refusals()
        {
            using (var game = new TestGame(TestGame.Quick()).Ready())
            {
                // The admin list gets a bare 17-digit ID: a fixed prefix plus the last ten digits
                // of the second joiner's harness ID, zero-padded. It has no platform prefix, which
                // the !recap refusal later points out.
                File.WriteAllLines(Path.Combine(game.SaveDir, "adminlist.txt"), new[] { "7656119" + (Session_Id("Astrid") % 10000000000L).ToString("D10") });
                game.Session.Join("Ragnar");
                game.Session.Join("Astrid");
                game.Wait(6);

                // The non-admin sends nine commands, with a pause after each. Every answer must
                // come to them privately, no command text may echo into public chat, and the other
                // player must receive nothing.
                foreach (var command in new[] { "!skald", "!skald Astrid", "!skald Nobody", "!deaths Ragnar", "!top", "!world", "!recap", "!skald reload", "!skald help" })
                {
                    game.Session.RemoteChat("Ragnar", command);
                    game.Wait(1.1);
                }
                Assert.True(game.Saw("[to Ragnar] private Skald: Ragnar - 1/32 achievements"));
                Assert.True(game.Saw("[to Ragnar] private Skald: Astrid - 1/32 achievements"));
                Assert.True(game.Saw("[to Ragnar] private Skald: No one called 'Nobody' has been seen here."));
                Assert.True(game.Saw("[to Ragnar] private Skald: Ragnar has not died on this server. Yet."));
                Assert.True(game.Saw("[to Ragnar] private Skald: Most achievements: "));
                // !world asked before any census has finished answers with a "try again" message
                // instead of numbers.
                Assert.True(game.Saw("[to Ragnar] private Skald: Counting the world now. Ask again in a moment."));
                Assert.True(game.Saw("[to Ragnar] private Skald: Only server admins can use !recap."));
                // !recap is refused, and the reply shows the connection ID with its platform
                // prefix. A separate line tells how to add that ID.
                Assert.True(game.Saw("[to Ragnar] private Skald: The server sees your connection as: Steam_7656119"));
                Assert.True(game.Saw("Add Steam_7656119"));
                Assert.True(game.Saw("[to Ragnar] private Skald: Only admins can reload Skald's files."));
                // Help is asserted to appear exactly once, so it is not repeated by any other
                // command in the list.
                Assert.Equal(1, game.Count("[to Ragnar] private Skald: !skald [name] - achievements, playtime, streak and what's next"));
                Assert.False(game.Saw("[chat] Ragnar: !"));
                Assert.False(game.Saw("[to Astrid] private"));

                // Astrid's ID is in the list, but bare: the server wants it with its platform.
                game.Session.RemoteChat("Astrid", "!recap");
                game.Wait(1.1);
                Assert.True(game.Saw("[to Astrid] private Skald: Your ID is in adminlist.txt as the bare number"));

                // The local player is an admin and no webhook is configured, so the recap is
                // posted to public chat. The command itself is still kept out of chat.
                game.Session.Chat("!recap");
                game.Wait(1.1);
                Assert.True(game.Saw("[chat] Skald: No Discord webhook is set, so here is the recap so far:"));
                Assert.False(game.Saw("[chat] Bjorn: !recap"));
            }
        }

        /// <summary>
        /// Gives the harness's numeric ID for a player name. It is used to build the admin-list
        /// entry above.
        /// </summary>
        private static long Session_Id(string name) => SkaldHost.Session.PlayerId(name);

        [Fact]
        public void A_command_on_a_server_without_Skald_says_so_and_stays_out_of_chat()
        {
            // In Client mode no server-side Skald answers, so the client replies to "!skald"
            // itself and keeps it out of chat. Ordinary text still passes through. No Wait is
            // needed because the reply is written at once.
            using (var game = new TestGame(mode: SkaldHost.Mode.Client))
            {
                game.Wait(4);
                game.Session.Chat("!skald");
                game.Session.Chat("hello all");
                Assert.True(game.Saw("[chat] Skald: Skald isn't running on this server, or hasn't connected yet."));
                Assert.False(game.Saw("[chat] Bjorn: !skald"));
                Assert.True(game.Saw("[chat] Bjorn: hello all"));
            }
        }
    }
}
