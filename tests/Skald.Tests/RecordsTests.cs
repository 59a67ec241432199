/*
 * Drives a simulated game session through the plugin's handshake, achievement unlocking,
 * achievement file upkeep, biome announcements, sender check and saved records. It asserts on the
 * log, chat and banner lines the session captures. Helpers write an achievements catalog or
 * announcements file into the config folder, reload files through chat commands, and build raw
 * stat reports by hand. Between actions, each test advances game time with Wait and then checks
 * what has appeared.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkaldHost;
using Xunit;

namespace Skald.Tests
{
    // Handshake, achievements, achievements.json, biome travel, the sender guard and records (J2, J3, J4, J5, J10, J24, J25).
    public class RecordsTests
    {
        [Fact]
        public void J2_hello_then_ack_another_protocol_refused()
        {
            using (var game = new TestGame(TestGame.Quick()).Ready())
            {
                Assert.True(game.Saw("Skald handshake with Bjorn (mod 0.5.2)."));
                Assert.True(game.Saw("Server accepted the Skald handshake; reporting stats."));

                // Joins without the plugin, so the hello can be sent by hand.
                var peer = game.Session.Join("Ragnar", withSkald: false);
                var hello = new ZPackage();
                // Hello layout: protocol number, mod version, a long, then the player name. 2 is
                // one below the protocol 3 the server speaks.
                hello.Write(2);
                hello.Write("0.4.0");
                hello.Write(0L);
                hello.Write("Ragnar");
                game.Session.From(peer, "Skald_Hello", hello);
                game.Wait(0.5);
                Assert.True(game.Saw("Rejecting Skald handshake from Ragnar: protocol v2, server speaks v3"));
                // A refused hello means no Skald_Ack reaches that peer.
                Assert.DoesNotContain(peer.m_inbox, m => m.Method == "Skald_Ack");

                // A normal join afterwards still gets its ack, so one refusal does not block other
                // players.
                game.Session.Join("Astrid");
                game.Wait(0.5);
                Assert.True(game.Saw("[to Astrid] Skald_Ack"));
            }
        }

        [Fact]
        public void A_client_with_no_answer_stops_after_six_hellos()
        {
            using (var game = new TestGame(mode: Mode.Client))
            {
                // 40 seconds of game time with no server answer gives exactly six hellos, after
                // which stat reporting is switched off.
                game.Wait(40);
                Assert.Equal(6, game.Count("[to server] Skald_Hello"));
                Assert.True(game.Saw("Server did not answer the Skald handshake; stat reporting off."));
            }
        }

        /// <summary>
        /// The leading // line checks that the reader accepts comments. There is one entry per
        /// achievement type: the playtime one asks 0.005 h = 18 s, the map one 2 percent, and the
        /// kills one two trolls.
        /// </summary>
        private const string Catalog = @"// test catalog
{ ""achievements"": [
  { ""id"": ""wood"", ""title"": ""Woodcutter"", ""description"": ""100 trees."", ""type"": ""stat"", ""stat"": ""TreeChops"", ""target"": 100, ""unit"": ""trees"" },
  { ""id"": ""time"", ""title"": ""Settling In"", ""description"": ""A moment here."", ""type"": ""playtime"", ""hours"": 0.005 },
  { ""id"": ""forest"", ""title"": ""Into the Dark"", ""description"": ""The Black Forest."", ""type"": ""biome"", ""biome"": ""BlackForest"" },
  { ""id"": ""trolls"", ""title"": ""Troll Toppler"", ""description"": ""Two trolls."", ""type"": ""kills"", ""creature"": ""troll"", ""target"": 2 },
  { ""id"": ""map"", ""title"": ""Mapmaker"", ""description"": ""Two percent."", ""type"": ""explored"", ""percent"": 2 },
  { ""id"": ""defeated_eikthyr"", ""title"": ""The Stag Is Down"", ""description"": ""Eikthyr has fallen."", ""type"": ""key"", ""key"": ""defeated_eikthyr"" }
] }";

        internal static TestGame WithCatalog(Dictionary<string, string> settings = null)
        {
            string dir = Path.Combine(Path.GetTempPath(), "skald-test-" + System.Guid.NewGuid().ToString("N"));
            // The config layout the plugin reads from, under the game folder.
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config", "Skald"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "Skald", "achievements.json"), Catalog);
            // Everything built in counts as offered, so the file stays as written.
            File.WriteAllLines(Path.Combine(dir, "BepInEx", "config", "Skald", "achievements.offered.txt"),
                AchievementCatalog_Ids());
            return new TestGame(settings ?? TestGame.Quick(), dir: dir);
        }

        /// <summary>
        /// Ids of every built-in default achievement.
        /// </summary>
        private static IEnumerable<string> AchievementCatalog_Ids() => Skald.Server.AchievementCatalog.Defaults().Select(d => d.Id);

        [Fact]
        public void J3_stats_playtime_biomes_kills_and_exploring_unlock_once_for_everyone()
        {
            using (var game = WithCatalog().Ready())
            {
                var ragnar = game.Session.Join("Ragnar");
                // The first report sets the baseline, so the 50 chops already done count for
                // nothing.
                game.Session.Stat(PlayerStatType.TreeChops, 50);
                game.Wait(6);
                Assert.True(game.Saw("Baselined Bjorn at 1 stat(s)"));
                Assert.False(game.Saw("earned \"Woodcutter\""));

                // 150 - 50 = 100 chops since the baseline, which meets the target of 100.
                game.Session.Stat(PlayerStatType.TreeChops, 150);
                game.Wait(31);
                Assert.True(game.Saw("[banner] Bjorn earned \"Woodcutter\""));
                // Other players get the banner too, with the achievement's unit text.
                Assert.True(game.Saw("[to Ragnar] banner Skald: Bjorn earned \"Woodcutter\" - 100 trees."));
                // Ragnar has been sampled for longer than the 18 seconds the playtime one asks.
                Assert.True(game.Saw("[banner] Ragnar earned \"Settling In\""));

                // x = 1500 lies in the Black Forest in this session's world.
                game.Session.Move("Ragnar", 1500, 0);
                game.Wait(6);
                Assert.True(game.Saw("Ragnar is the first on the server to set foot in the Black Forest."));

                game.Session.Kill("Troll");
                game.Session.Kill("Troll");
                game.Wait(1.1);
                Assert.True(game.Saw("[banner] Bjorn earned \"Troll Toppler\""));

                // The map is measured once a minute, and reported with the next report after.
                game.Session.Explore(3);
                // 95 seconds covers the once-a-minute map check plus the report that follows it.
                game.Wait(95);
                Assert.True(game.Saw("[banner] Bjorn earned \"Mapmaker\""));

                // Out and back in, with more chops: every achievement already earned must still
                // show exactly one banner.
                game.Session.Move("Ragnar", 30, 30);
                game.Wait(6);
                game.Session.Move("Ragnar", 1500, 0);
                game.Session.Stat(PlayerStatType.TreeChops, 300);
                game.Wait(31);
                foreach (var title in new[] { "Woodcutter", "Settling In", "Into the Dark", "Troll Toppler", "Mapmaker" })
                    Assert.Equal(1, game.Lines.Count(l => l.StartsWith("[banner]") && l.Contains("\"" + title + "\"")));
            }
        }

        [Fact]
        public void J4_a_world_flag_unlocks_the_world_achievement_once()
        {
            using (var game = WithCatalog().Ready())
            {
                game.Session.GlobalKey("defeated_eikthyr");
                // The same flag twice.
                game.Session.GlobalKey("defeated_eikthyr");
                game.Wait(6);
                // One banner. The catalog's single key achievement then shows as 1/1 server
                // bosses.
                Assert.Equal(1, game.Lines.Count(l => l == "[banner] The Stag Is Down"));
                game.Session.Chat("!skald");
                game.Wait(0.5);
                Assert.True(game.Saw("server bosses 1/1"));
            }
        }

        [Fact]
        public void A_flag_set_behind_the_patch_is_found_by_polling()
        {
            using (var game = WithCatalog().Ready())
            {
                // Added straight to the list, bypassing the patched setter, so only periodic
                // polling can find it within 6 seconds.
                ZoneSystem.instance.m_globalKeys.Add("defeated_eikthyr");
                game.Wait(6);
                Assert.Equal(1, game.Lines.Count(l => l == "[banner] The Stag Is Down"));
            }
        }

        [Fact]
        public void J5_the_file_is_written_grows_with_new_built_ins_and_a_deleted_one_stays_deleted()
        {
            using (var game = new TestGame(TestGame.Quick()).Ready())
            {
                string file = Path.Combine(game.SkaldConfigDir, "achievements.json");
                int builtIns = Skald.Server.AchievementCatalog.Defaults().Count;
                // A fresh start writes every built-in into the file, so parsing it back yields
                // exactly the default count.
                Assert.Equal(builtIns, Skald.Server.CatalogFile.ParseFile(File.ReadAllText(file), new List<string>()).Count);
                Assert.Contains("kills_troll_10", File.ReadAllLines(Path.Combine(game.SkaldConfigDir, "achievements.offered.txt")));

                // A file from before kills and exploring were built in, with no offered record.
                string old = "// mine\n{ \"achievements\": [\n    { \"id\": \"first_blood\", \"title\": \"First Blood\", \"type\": \"stat\", \"stat\": \"EnemyKills\", \"target\": 1 }\n] }\n";
                File.WriteAllText(file, old);
                File.Delete(Path.Combine(game.SkaldConfigDir, "achievements.offered.txt"));
                game.Session.Chat("!skald reload");
                game.Wait(1.1);
                // Five new ones: the three kill ids and two exploring ids listed below, appended
                // after the admin's own entry. The previous text is kept in a .bak file.
                Assert.True(game.Saw("Added 5 new built-in achievement(s) to achievements.json"));
                Assert.Equal(old, File.ReadAllText(file + ".bak"));
                var ids = Skald.Server.CatalogFile.ParseFile(File.ReadAllText(file), new List<string>()).Select(d => d.Id).ToList();
                Assert.Equal(new[] { "first_blood", "kills_greydwarf_50", "kills_troll_10", "kills_any_500", "explored_1", "explored_5" }, ids);
                // The reload summary line reports the achievement count.
                Assert.Contains("achievements, ", game.Lines.Last(l => l.Contains("Reread achievements.json")));

                // The admin deletes one; it stays deleted.
                File.WriteAllText(file, old);
                game.Wait(1.1);
                game.Session.Chat("!skald reload");
                game.Wait(1.1);
                Assert.Equal(old, File.ReadAllText(file));
                // "1 achievements" confirms only the admin's entry was loaded.
                Assert.True(game.Saw("Reread achievements.json, messages.json and announcements.json: 1 achievements"));
            }
        }

        [Fact]
        public void A_broken_file_leaves_the_built_ins_and_the_file_as_it_was_and_bad_entries_are_skipped()
        {
            using (var game = new TestGame(TestGame.Quick()).Ready())
            {
                string file = Path.Combine(game.SkaldConfigDir, "achievements.json");
                // Truncated JSON.
                File.WriteAllText(file, "{ \"achievements\": [ { \"id\": \"x\" ");
                game.Session.Chat("!skald reload");
                game.Wait(1.1);
                Assert.True(game.Saw("Could not read " + file));
                // The unreadable file is left exactly as written, and the catalog falls back to
                // the built-ins.
                Assert.Equal("{ \"achievements\": [ { \"id\": \"x\" ", File.ReadAllText(file));
                Assert.Equal(Skald.Server.AchievementCatalog.Defaults().Count, Skald.Server.AchievementCatalog.All.Count);

                // Three entries: one with an unknown stat, one valid biome entry, and a bare
                // number.
                File.WriteAllText(file, "{ \"achievements\": [ { \"id\": \"a\", \"type\": \"stat\", \"stat\": \"Nonsense\", \"target\": 1 },"
                    + " { \"id\": \"b\", \"type\": \"biome\", \"biome\": \"Swamp\" }, 7 ] }");
                game.Session.Chat("!skald reload");
                game.Wait(1.1);
                Assert.True(game.Saw("achievements.json: 'a' has an unknown stat 'Nonsense'; skipped."));
                // Entries are counted from 1, so the bare 7 in third place is named as entry 3.
                Assert.True(game.Saw("achievements.json: entry 3 is not an object."));
                Assert.Equal(new[] { "b" }, Skald.Server.AchievementCatalog.All.Select(a => a.Id));
            }
        }

        internal static void Announce(TestGame game, string json)
        {
            // Writes announcements.json and reloads it through the chat command. The 1.1-second
            // wait lets the command run before the caller goes on.
            File.WriteAllText(Path.Combine(game.SkaldConfigDir, "announcements.json"), json);
            game.Session.Chat("!announce reload");
            game.Wait(1.1);
        }

        [Fact]
        public void J10_walking_into_a_biome_is_announced_but_not_spawning_there_or_coming_back_soon()
        {
            using (var game = new TestGame(TestGame.Quick()).Ready())
            {
                Announce(game, @"[
                  { ""id"": ""forest"", ""when"": ""biome:BlackForest"", ""lines"": [""{player} walks into the {biome}.""] },
                  { ""id"": ""meadow"", ""when"": ""biome:Meadows"", ""lines"": [""{player} is back in the {biome}.""] },
                  { ""id"": ""first"", ""when"": ""firstbiome"", ""lines"": [""First time in the {biome} for {player}.""] } ]");
                game.Session.Join("Ragnar");
                game.Wait(6);
                // Joining counts as a first visit but not as walking in, so the Meadows walk-in
                // line stays quiet.
                Assert.True(game.Saw("First time in the Meadows for Ragnar."));
                Assert.False(game.Saw("is back in the Meadows"));
                Assert.True(game.Saw("Ragnar is in Meadows (joined or spawned there, so not counted as walking in)."));

                // Nothing says the same announcement to the same player within 30 seconds.
                game.Wait(25);
                game.Session.Move("Ragnar", 1500, 0);
                game.Wait(5);
                Assert.True(game.Saw("Ragnar walks into the BlackForest."));
                Assert.True(game.Saw("First time in the BlackForest for Ragnar."));
                // Walking back into the Meadows this time counts, so it is announced.
                game.Session.Move("Ragnar", 30, 30);
                game.Wait(31);
                Assert.True(game.Saw("Ragnar is back in the Meadows."));
                // Back into the forest under 5 minutes later: neither the walk-in line nor the
                // first-time line repeats, and the log says why.
                game.Session.Move("Ragnar", 1500, 0);
                game.Wait(5);
                Assert.Equal(1, game.Count("[chat] Skald: Ragnar walks into the BlackForest."));
                Assert.True(game.Saw("Ragnar walked from Meadows into BlackForest, but was there under 5 minutes ago, so it doesn't count."));
                Assert.Equal(1, game.Count("[chat] Skald: First time in the BlackForest for Ragnar."));
            }
        }

        [Fact]
        public void J24_a_message_claiming_someone_else_is_dropped_with_one_warning()
        {
            using (var game = new TestGame(TestGame.Quick()).Ready())
            {
                var ragnar = game.Session.Join("Ragnar");
                var astrid = game.Session.Join("Astrid");
                int heard = 0;
                // A handler for a message outside the plugin, to show that the sender check lets
                // such messages through.
                ZRoutedRpc.instance.Register<ZPackage>("SomeoneElses", (sender, pkg) => heard++);
                game.Wait(1.1);
                game.Forget();

                // Chat sent by one player that names the other player's uid as its sender.
                game.Session.RemoteChat("Ragnar", "!skald", astrid.m_uid);
                game.Wait(1.1);
                game.Session.RemoteChat("Ragnar", "!top", astrid.m_uid);
                game.Wait(1.1);
                // Two forged messages, but only one warning line.
                Assert.Equal(1, game.Count("Dropped a Skald message from Ragnar claiming to come from someone else (" + astrid.m_uid + ")"));
                // Neither player gets a private reply.
                Assert.False(game.Saw("[to Astrid] private"));
                Assert.False(game.Saw("[to Ragnar] private"));

                // A command sent honestly still gets its private reply.
                game.Session.RemoteChat("Ragnar", "!skald");
                // A non-plugin message that names a different sender still reaches its handler,
                // exactly once.
                game.Session.From(ragnar, "SomeoneElses", new ZPackage(), astrid.m_uid);
                game.Wait(0.5);
                Assert.True(game.Saw("[to Ragnar] private Skald: Ragnar - "));
                Assert.Equal(1, heard);
            }
        }

        [Fact]
        public void J25_records_survive_a_restart_and_are_saved_with_the_world()
        {
            using (var game = WithCatalog().Ready())
            {
                string file = Skald.Server.SkaldStore.PathFor("Midgard");
                game.Session.Join("Ragnar");
                game.Session.Die(HitData.HitType.Fall);
                game.Wait(20);
                // A world save writes the store file, which must then hold the player and the
                // death count.
                game.Session.Save();
                Assert.Contains("\"Ragnar\"", File.ReadAllText(file));
                Assert.Contains("\"deathCount\": 1", File.ReadAllText(file));

                // The restart reads the records back from that file.
                game.Restart();
                game.Wait(6);
                game.Session.Chat("!skald Ragnar");
                game.Wait(1.1);
                game.Session.Chat("!deaths");
                game.Wait(1.1);
                // The player's achievements, the death count and the number of players on record
                // match what was saved.
                Assert.True(game.Saw("Ragnar - 1/5 achievements"));
                Assert.True(game.Saw("Bjorn has died 1 time."));
                Assert.True(game.Saw("Skald's records for Midgard: 2 player(s)"));
            }
        }

        [Fact]
        public void A_file_that_cannot_be_read_is_left_alone_and_nothing_runs_on_it()
        {
            using (var game = new TestGame(TestGame.Quick()))
            {
                // The session is stopped before the store file is overwritten with invalid JSON.
                game.Session.Dispose();
                string file = Skald.Server.SkaldStore.PathFor("Midgard");
                File.WriteAllText(file, "{ not json");
                game.Restart();
                game.Wait(6);
                game.Session.Save();
                game.Session.Chat("!skald");
                // After 130 seconds of game time, a save and a command, the file must still be
                // untouched, and commands answer that the plugin is still starting up.
                game.Wait(130);
                Assert.True(game.Saw("Could not read " + file));
                Assert.True(game.Saw("Skald is still waking up."));
                Assert.Equal("{ not json", File.ReadAllText(file));
            }
        }

        [Fact]
        public void StartupGraceSeconds_holds_back_announcements_but_unlocks_are_kept()
        {
            // A 20-second grace from start.
            using (var game = WithCatalog(TestGame.Quick("Achievements.StartupGraceSeconds", "20")).Ready())
            {
                game.Session.GlobalKey("defeated_eikthyr");
                // The key is set during the grace. By 25 seconds the grace has ended, yet that
                // unlock is never announced; it is only recorded in the world's unlocked list.
                game.Wait(25);
                Assert.True(game.Saw("Skald startup grace over; announcements live."));
                Assert.False(game.Saw("[banner] The Stag Is Down"));
                Assert.Contains("defeated_eikthyr", Skald.Server.SkaldStore.World.Unlocked);
            }
        }

        /// <summary>
        /// Builds a Skald_Report package: protocol 3, player id, name, entry count, then each (stat
        /// index, value) pair.
        /// </summary>
        private static ZPackage Report(long id, string name, params (int Index, float Value)[] stats)
        {
            var pkg = new ZPackage();
            pkg.Write(3);
            pkg.Write(id);
            pkg.Write(name);
            pkg.Write(stats.Length);
            foreach (var (index, value) in stats) { pkg.Write(index); pkg.Write(value); }
            return pkg;
        }

        [Fact]
        public void Malformed_reports_are_skipped_entry_by_entry_or_whole_and_lifetime_stats_count_when_asked()
        {
            using (var game = WithCatalog(TestGame.Quick("Achievements.CountLifetimeStats", "true")).Ready())
            {
                var ragnar = game.Session.Join("Ragnar");
                game.Wait(6);
                long id = SkaldHost.Session.PlayerId("Ragnar");
                // 200 entries, all for stat 0.
                var tooMany = Enumerable.Range(0, 200).Select(i => (0, 1f)).ToArray();
                game.Session.From(ragnar, "Skald_Report", Report(id, "Ragnar", tooMany));
                game.Wait(2.1);
                // Too many entries drops the whole report, so the player is not even baselined.
                Assert.False(Skald.Server.SkaldStore.FindByName("Ragnar").Baselined);

                int chops = (int)PlayerStatType.TreeChops;
                // Index -1, index 999 and a NaN value are each skipped, and only the chops entry
                // survives.
                game.Session.From(ragnar, "Skald_Report", Report(id, "Ragnar", (-1, 5f), (999, 5f), ((int)PlayerStatType.Jumps, float.NaN), (chops, 150f)));
                game.Wait(1);
                var rec = Skald.Server.SkaldStore.FindByName("Ragnar");
                // Only the tree-chop key is stored.
                Assert.Equal(new[] { chops }, rec.Totals.Keys);
                // Counting the whole lifetime, 150 trees felled before this server still count.
                Assert.True(game.Saw("[banner] Ragnar earned \"Woodcutter\""));
            }
        }
    }
}
