/*
 * Tests death reports, nemesis grudges, kills that settle them, survival streaks, arrival
 * greetings, boss and raid reports, and the messages.json overrides. The game tests cause deaths,
 * kills, joins and raids through the Session and advance time. The static helpers Phrases,
 * Streaks, DeathMessages and MessagesFile are also called directly. MessagesFile.Apply and
 * Phrases.Reset change shared static state, so a test that applies a set must put back the
 * built-ins with Apply(null). Deaths are rate-limited, so tests space them more than ten seconds
 * apart when each must be reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Skald.Tests
{
    // Deaths, grudges, kills, streaks, arrivals, bosses, raids and messages.json (J6-J9, J11-J13).
    public class DeathTests
    {
        /// <summary>
        /// Runs the action and collects the lines it produced. Returns the text of the first public
        /// Skald chat line with its prefix removed, or null if Skald said nothing publicly.
        /// </summary>
        private static string SkaldLine(TestGame game, Action act) =>
            game.Said(act).FirstOrDefault(l => l.StartsWith("[chat] Skald: "))?.Substring("[chat] Skald: ".Length);

        [Fact]
        public void J6_a_death_is_told_to_everyone_counted_and_one_per_ten_seconds()
        {
            using (var game = new TestGame(TestGame.Quick()).Ready())
            {
                game.Session.Join("Ragnar");
                game.Session.Spawn("Troll", new Vector3(25, 0, 20));
                game.Wait(1.1);

                // The same text must reach the joined player too, which shows the report goes to
                // everyone and not only to the one who died.
                string fall = SkaldLine(game, () => { game.Session.Die(HitData.HitType.Fall); game.Wait(0.5); });
                Assert.Contains("Bjorn", fall);
                Assert.True(game.Saw("[to Ragnar] Skald: " + fall));
                // A second report inside ten seconds is dropped.
                Assert.Null(SkaldLine(game, () => { game.Session.Die(HitData.HitType.Drowning); game.Wait(0.5); }));

                // The drowning dropped inside the ten-second window doesn't count either: four
                // deaths are caused but the tally shows three.
                game.Wait(10);
                Assert.Contains("Bjorn", SkaldLine(game, () => { game.Session.Die(HitData.HitType.EnemyHit, "Troll"); game.Wait(0.5); }));
                game.Wait(10);
                Assert.Contains("Bjorn", SkaldLine(game, () => { game.Session.Die(HitData.HitType.PlayerHit, "Ragnar"); game.Wait(0.5); }));

                game.Session.Chat("!deaths");
                game.Wait(0.5);
                Assert.True(game.Saw("Skald: Bjorn has died 3 times."));
                // Hit types are shown under friendly cause names, with Fall as Falling, EnemyHit
                // as Creatures and PlayerHit as Other players.
                Assert.True(game.Saw("Causes: Falling 1 · Creatures 1 · Other players 1"));
                Assert.True(game.Saw("Killers: Troll 1 · Ragnar 1"));
            }
        }

        [Fact]
        public void A_troll_kill_draws_from_the_creature_lines_and_the_trolls_own()
        {
            // The pool is every generic creature-kill line plus the troll-specific lines, keyed by
            // the lowercase name "troll", with the placeholders filled in.
            var lines = Skald.Server.DeathMessages.DefaultsByCause()[HitData.HitType.EnemyHit]
                .Concat(Skald.Server.DeathMessages.DefaultsByKiller()["troll"]).Select(l => l.Replace("{player}", "Bjorn").Replace("{killer}", "Troll")).ToList();
            var pool = new HashSet<string>(lines);
            var seen = new HashSet<string>();
            // Resets the dealing state so the draws start from a full deck. Drawing exactly as
            // many times as there are lines, and getting every line back, proves no line repeated.
            Skald.Server.Phrases.Reset();
            for (int i = 0; i < lines.Count; i++) seen.Add(Skald.Server.DeathMessages.Pick(HitData.HitType.EnemyHit, "Bjorn", "Troll", "$enemy_troll"));
            // Every line is dealt once before any repeats.
            Assert.Equal(pool, seen);
        }

        [Fact]
        public void J7_the_same_killer_becomes_a_nemesis_grows_and_is_avenged()
        {
            using (var game = new TestGame(TestGame.Quick()).Ready())
            {
                game.Session.Spawn("Troll", new Vector3(25, 0, 20));
                // Five troll deaths are spaced 10.5 seconds apart so each clears the rate limit.
                // The grudge line appears at the third death and a growth line at the fifth, each
                // in one of two wordings.
                for (int i = 0; i < 5; i++)
                {
                    game.Session.Die(HitData.HitType.EnemyHit, "Troll");
                    game.Wait(10.5);
                }
                Assert.Equal(1, game.Count("[chat] Skald: Troll has killed Bjorn 3 times. It's personal now") + game.Count("[chat] Skald: The skald writes a new grudge: Bjorn against Troll, 3 deaths"));
                Assert.Equal(1, game.Count("[chat] Skald: Troll has now killed Bjorn 5 times since the grudge began.") + game.Count("[chat] Skald: 5 times, Bjorn. Troll is starting to enjoy this."));

                game.Session.Chat("!deaths");
                game.Wait(1.1);
                Assert.True(game.Saw("Nemesis: Troll (5 since the last reckoning)"));

                // Killing the nemesis creature settles the grudge, and !deaths then reports none
                // active.
                game.Session.Kill("Troll");
                game.Wait(0.5);
                Assert.True(game.Saw("[chat] Skald: Bjorn finally put down Troll. The grudge is settled.") || game.Saw("[chat] Skald: Vengeance: Bjorn has killed Troll at last."));
                game.Session.Chat("!deaths");
                game.Wait(1.1);
                Assert.True(game.Saw("No active grudges."));
            }
        }

        [Fact]
        public void A_player_killer_is_keyed_by_name_and_killing_yourself_credits_nobody()
        {
            // The threshold is lowered to 2, so two self-inflicted player kills make a nemesis.
            // The nemesis is stored as "player:" plus the killer's name.
            using (var game = new TestGame(TestGame.Quick("Deaths.NemesisThreshold", "2")).Ready())
            {
                game.Session.Join("Ragnar");
                game.Wait(6);
                game.Session.RemoteDie("Ragnar", HitData.HitType.PlayerHit, "Ragnar");
                game.Wait(10.5);
                game.Session.RemoteDie("Ragnar", HitData.HitType.PlayerHit, "Ragnar");
                game.Wait(1.1);
                var ragnar = Skald.Server.SkaldStore.FindByName("Ragnar");
                Assert.Equal(new[] { "player:Ragnar" }, ragnar.Nemeses);
                // A self-kill settles nothing, since nobody else was on the other end.
                Assert.False(game.Saw("The grudge is settled"));
            }
        }

        [Fact]
        public void J8_days_survived_reach_milestones_and_a_death_ends_the_streak()
        {
            using (var game = new TestGame(TestGame.Quick()).Ready())
            {
                game.Session.Join("Ragnar");
                game.Wait(6);
                // A long sleep counts one day at most.
                ZNet.instance.SetTimeSeconds(ZNet.instance.GetTimeSeconds() + 9000);
                game.Wait(5);
                for (int day = 0; day < 4; day++)
                {
                    ZNet.instance.SetTimeSeconds(ZNet.instance.GetTimeSeconds() + 1800);
                    game.Wait(5);
                }
                Assert.Equal(1, game.Lines.Count(l => l.StartsWith("[chat] Skald: ") && l.Contains("Ragnar") && l.Contains("5 days")));

                game.Session.RemoteDie("Ragnar", HitData.HitType.Drowning);
                game.Wait(1.1);
                // Dying ends the streak and names its length. !skald then shows 0 days with the
                // best kept at 5.
                Assert.True(game.Saw("That ends a 5-day streak."));
                game.Session.RemoteChat("Ragnar", "!skald");
                game.Wait(1.1);
                Assert.True(game.Saw("[to Ragnar] private Skald: Streak: 0 days (best 5)"));
            }
        }

        [Fact]
        public void Milestones_are_said_once_each_as_the_streak_passes_them()
        {
            var rec = new Skald.Server.PlayerRecord { Name = "Astrid" };
            var said = new List<int>();
            // Each call adds 100 world seconds at a 100-second day, so it is one day per call.
            // Every milestone up to 100 is said exactly once.
            for (int day = 1; day <= 120; day++)
                if (Skald.Server.Streaks.Advance(rec, 100, 100) != null) said.Add(day);
            Assert.Equal(new[] { 5, 10, 20, 30, 50, 75, 100 }, said);
            // End returns 120 days and resets the running streak. The best becomes 12,000 world
            // seconds, which is 120 × 100.
            Assert.Equal(120, Skald.Server.Streaks.End(rec, 100));
            Assert.Equal(0, rec.StreakWorldSeconds);
            Assert.Equal(12000, rec.BestStreakWorldSeconds);
        }

        [Fact]
        public void J9_arrivals_are_greeted_after_their_delay_and_told_what_they_missed()
        {
            // Returning players are greeted after 2 seconds and first-timers after 3.
            var quick = TestGame.Quick("Announcements.JoinDelaySeconds", "2", "Announcements.FirstJoinDelaySeconds", "3");
            using (var game = new TestGame(quick).Ready())
            {
                RecordsTests.Announce(game, @"[
                  { ""id"": ""hello"", ""when"": ""join"", ""to"": ""chat"", ""lines"": [""{player} is here.""] },
                  { ""id"": ""welcome"", ""when"": ""firstjoin"", ""to"": ""private"", ""lines"": [""Welcome, {player}.""] } ]");
                game.Session.Join("Ragnar");
                game.Session.Join("Sven");
                game.Wait(5.1);
                // The player who leaves gets a held-back log line instead of the first-join
                // greeting.
                game.Session.Leave("Sven");
                game.Wait(4);
                Assert.True(game.Saw("[to Ragnar] private Skald: Welcome, Ragnar."));
                Assert.True(game.Saw("Announcement \"welcome\" (firstjoin) held back for Sven: they left before it was due."));
                game.Session.Leave("Ragnar");
                game.Wait(6);
                game.Restart(quick);
                game.Wait(2);

                // Ragnar was last here four days ago, and since then a boss fell and Bjorn died.
                game.Session.Dispose();
                string file = Skald.Server.SkaldStore.PathFor("Midgard");
                long fourDaysAgo = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 4 * 86400;
                var text = System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(file), "\"lastSeen\": \\d+", "\"lastSeen\": " + fourDaysAgo);
                File.WriteAllText(file, text);
                game.Restart(quick);
                game.Wait(6);
                // The boss key and the local player's fall happen while the other player is away.
                // They become the "while you were away" summary sent privately on their return.
                game.Session.GlobalKey("defeated_eikthyr");
                game.Session.Die(HitData.HitType.Fall);
                game.Wait(1.1);

                game.Session.Join("Ragnar");
                game.Wait(5.1);
                Assert.Contains(game.Lines, l => l.StartsWith("[chat] Skald: ") && l.Contains("Ragnar") && l.Contains("4 days"));
                Assert.True(game.Saw("[to Ragnar] private Skald: While you were away (4 days):"));
                Assert.True(game.Saw("[to Ragnar] private Skald: Boss down: Eikthyr."));
                Assert.True(game.Saw("[to Ragnar] private Skald: 1 death while you were gone."));
                // The public join line comes after the private summary. The first-join welcome is
                // not sent again because this player was seen before.
                game.Wait(2);
                Assert.True(game.Saw("[chat] Skald: Ragnar is here."));
                Assert.False(game.Saw("Welcome, Ragnar."));
            }
        }

        [Fact]
        public void J11_a_boss_fight_is_told_with_its_length_and_who_died_near_it()
        {
            using (var game = new TestGame(TestGame.Quick()).Ready())
            {
                // The generic "boss" entry and "boss:eikthyr" both fire on this kill.
                // "boss:gdking" must stay silent.
                RecordsTests.Announce(game, @"[
                  { ""id"": ""any"", ""when"": ""boss"", ""lines"": [""{boss} is dead.""] },
                  { ""id"": ""stag"", ""when"": ""boss:eikthyr"", ""lines"": [""The stag's antlers are yours.""] },
                  { ""id"": ""elder"", ""when"": ""boss:gdking"", ""lines"": [""Wrong boss.""] } ]");
                // The player stands 10 units from the boss. After 100 seconds they die to it, and
                // 20 seconds later the boss dies. That is about two minutes of fight, with one
                // casualty near the boss.
                game.Session.Join("Ragnar", at: new Vector3(40, 0, 20));
                game.Session.Spawn("Eikthyr", new Vector3(30, 0, 20));
                game.Wait(100);
                game.Session.RemoteDie("Ragnar", HitData.HitType.EnemyHit, "Eikthyr");
                game.Wait(20);
                game.Session.Kill("Eikthyr");
                game.Wait(0.5);
                Assert.True(game.Saw("[chat] Skald: Eikthyr fell after a 2-minute fight. Casualties: 1 (Ragnar)."));
                Assert.True(game.Saw("[chat] Skald: Eikthyr is dead."));
                Assert.True(game.Saw("[chat] Skald: The stag's antlers are yours."));
                Assert.False(game.Saw("Wrong boss."));

                // A second kill 11 seconds later doesn't produce a second "fell after" report.
                game.Wait(11);
                game.Session.Kill("Eikthyr");
                game.Wait(0.5);
                Assert.Equal(1, game.Count("[chat] Skald: Eikthyr fell after"));
            }
        }

        [Fact]
        public void J12_a_raid_names_whose_base_and_ends_with_its_casualties()
        {
            using (var game = new TestGame(TestGame.Quick()).Ready())
            {
                RecordsTests.Announce(game, @"[ { ""id"": ""raid"", ""when"": ""raid"", ""to"": ""banner"", ""lines"": [""To arms! ({detail})""] } ]");
                // The raid starts 10 units from the joined player, so it is named as their base.
                // {detail} is filled with the raid's name.
                game.Session.Join("Ragnar", at: new Vector3(400, 0, 400));
                game.Wait(1.1);
                game.Session.Raid("army_eikthyr", new Vector3(410, 0, 400));
                game.Wait(0.5);
                Assert.True(game.Saw("[chat] Skald: Boar and neck are massing on Ragnar's base. Eikthyr sent them."));
                Assert.True(game.Saw("[banner] To arms! (army_eikthyr)"));
                // Only the joined player's death is counted as a raid casualty. The local player's
                // fall is not. Raid(null, ...) ends the raid.
                game.Session.RemoteDie("Ragnar", HitData.HitType.EnemyHit, "Boar");
                game.Session.Die(HitData.HitType.Fall);
                game.Wait(1.1);
                game.Session.Raid(null, Vector3.zero);
                game.Wait(0.5);
                Assert.True(game.Saw("[chat] Skald: The raid on Ragnar's base is over. Casualties: 1 (Ragnar)."));
            }
        }

        [Fact]
        public void J13_messages_json_adds_replaces_and_silences_and_a_broken_one_leaves_the_built_ins()
        {
            using (var game = new TestGame(TestGame.Quick()).Ready())
            {
                string file = Path.Combine(game.SkaldConfigDir, "messages.json");
                // The messages.json written at startup parses back to the same cause count and
                // streak lines as the built-ins. Reloading it leaves the total line count
                // unchanged.
                var written = Skald.Server.MessagesFile.Parse(File.ReadAllText(file), new List<string>());
                Assert.Equal(Skald.Server.DeathMessages.DefaultsByCause().Count, written.ByCause.Count);
                Assert.Equal(Skald.Server.Streaks.DefaultsLines(), written.Streaks);
                game.Session.Chat("!skald reload");
                game.Wait(1.1);
                Assert.Equal(BuiltInCount(), Skald.Server.DeathMessages.AllLines().Count);

                // In replace mode, "fall" is accepted in lower case. The unknown cause "Gravity"
                // and the number 5 are each reported and skipped. Falls then use only the new
                // line.
                File.WriteAllText(file, @"{ ""mode"": ""replace"",
                  ""deaths"": { ""byCause"": { ""fall"": [""{player} met the ground."", 5], ""Gravity"": [""x""] } } }");
                game.Session.Chat("!skald reload");
                game.Wait(1.1);
                Assert.True(game.Saw("messages.json: unknown cause \"Gravity\" in deaths.byCause."));
                Assert.True(game.Saw("messages.json: deaths.byCause.fall entry 2 is not text in quotes."));
                game.Session.Die(HitData.HitType.Fall);
                game.Wait(0.5);
                Assert.True(game.Saw("[chat] Skald: Bjorn met the ground."));

                // With no mode given, the new drowning line is added to the built-ins. So 40 draws
                // include it and also include at least one other line.
                File.WriteAllText(file, @"{ ""deaths"": { ""byCause"": { ""Drowning"": [""{player} drank the sea.""] } } }");
                game.Session.Chat("!skald reload");
                game.Wait(10.5);
                var drowning = new HashSet<string>();
                for (int i = 0; i < 40; i++) drowning.Add(Skald.Server.DeathMessages.Pick(HitData.HitType.Drowning, "Bjorn", null));
                Assert.Contains("Bjorn drank the sea.", drowning);
                Assert.True(drowning.Count > 1);

                // Unparseable JSON is reported. The built-ins are used for this session, and the
                // file is left byte-for-byte as written.
                File.WriteAllText(file, "{ \"mode\": ");
                game.Session.Chat("!skald reload");
                game.Wait(1.1);
                Assert.True(game.Saw("using the built-in messages for this session. The file has not been changed."));
                Assert.Equal("{ \"mode\": ", File.ReadAllText(file));
                Assert.Equal(BuiltInCount(), Skald.Server.DeathMessages.AllLines().Count);
            }
        }

        /// <summary>
        /// Totals the built-in cause, fallback and per-killer lines. Tests compare this against
        /// DeathMessages.AllLines after a reload.
        /// </summary>
        private static int BuiltInCount() => Skald.Server.DeathMessages.DefaultsByCause().Values.Sum(v => v.Length)
            + Skald.Server.DeathMessages.DefaultsFallback().Length + Skald.Server.DeathMessages.DefaultsByKiller().Values.Sum(v => v.Length);

        [Fact]
        public void An_empty_list_with_replace_silences_that_section()
        {
            // An empty streak list under replace leaves no milestone lines at all. So six days in
            // one call, passing the 5-day milestone, returns null.
            var set = Skald.Server.MessagesFile.Parse(@"{ ""mode"": ""replace"", ""streaks"": [] }", new List<string>());
            Skald.Server.MessagesFile.Apply(set);
            var rec = new Skald.Server.PlayerRecord { Name = "Astrid" };
            Assert.Null(Skald.Server.Streaks.Advance(rec, 600, 100));
            // Apply(null) puts back the built-ins. The same advance on a fresh record then returns
            // a line, and later tests see the defaults again.
            Skald.Server.MessagesFile.Apply(null);
            Assert.NotNull(Skald.Server.Streaks.Advance(new Skald.Server.PlayerRecord { Name = "Astrid" }, 600, 100));
        }
    }
}
