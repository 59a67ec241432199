/*
 * Checks the shared rules the server's jobs rest on: the JSON reader and writer, grudges kept on a
 * player record, the keyed throttle and the admin-list diagnosis. Each fact builds its own input.
 * The throttle is static and is timed by the Unity clock the test moves forward, so its fact
 * clears it before and after.
 */
using System.Collections.Generic;
using Skald.Server;
using Skald.Util;
using Xunit;

namespace Skald.Tests
{
    // The rules the jobs rest on: the JSON every file is read with, grudges, the throttle and the admin list.
    public class RulesTests
    {
        [Fact]
        public void Json_reads_comments_escapes_and_numbers_and_writes_what_it_reads()
        {
            var v = Json.Parse("// a note\n{ \"a\": [1, -2.5, 1e3, true, null], // after\n \"b\": \"q\\\"\\u00e9\\n\" }");
            // 1e3 reads as 1000, and the writer below prints it as 1000 rather than in exponent
            // form.
            Assert.Equal(new double[] { 1, -2.5, 1000 }, new[] { v.Get("a").Array[0].Number, v.Get("a").Array[1].Number, v.Get("a").Array[2].Number });
            Assert.True(v.Get("a").Array[3].Bool);
            Assert.Equal(JsonValue.Kind.Null, v.Get("a").Array[4].Type);
            Assert.Equal("q\"é\n", v.GetString("b"));
            // The compact form has no spaces and no comments, and it escapes the quote and newline
            // again while é stays a raw character.
            Assert.Equal("{\"a\":[1,-2.5,1000,true,null],\"b\":\"q\\\"é\\n\"}", Json.Write(v));
            // Writing with 0 gives the indented form, and reading that back writes the same
            // compact text, so a round trip loses nothing.
            Assert.Equal(Json.Write(v), Json.Write(Json.Parse(Json.Write(v, 0))));
            // Indents are two spaces, and an empty array stays on its line as [].
            Assert.Equal("{\n  \"x\": []\n}", Json.Write(Json.Parse("{\"x\":[]}"), 0));
        }

        [Fact]
        public void Broken_json_says_where()
        {
            var e = Assert.Throws<JsonException>(() => Json.Parse("{\n  \"a\": [1, 2,]\n}"));
            Assert.Equal("Unexpected ']' at line 2, column 14.", e.Message);
            // Text after a complete value and a string with no closing quote both fail.
            Assert.Throws<JsonException>(() => Json.Parse("{} {}"));
            Assert.Throws<JsonException>(() => Json.Parse("\"open"));
        }

        [Fact]
        public void A_grudge_is_declared_at_the_threshold_grows_at_five_and_ten_and_is_settled_by_a_kill()
        {
            // With a threshold of 3, ten deaths to the same killer speak only at death 3, where
            // the grudge is declared, and at 5 and 10, where it grows.
            var rec = new PlayerRecord { Name = "Astrid" };
            var said = new List<int>();
            for (int death = 1; death <= 10; death++)
                if (Nemesis.OnDeath(rec, "$enemy_wolf", "Wolf", 3) != null) said.Add(death);
            Assert.Equal(new[] { 3, 5, 10 }, said);
            // An empty killer id says nothing.
            Assert.Null(Nemesis.OnDeath(rec, "", "", 3));
            // Killing a creature that holds no grudge says nothing.
            Assert.Null(Nemesis.OnKill(rec, "$enemy_troll", "Troll"));
            Assert.Contains("Wolf", Nemesis.OnKill(rec, "$enemy_wolf", "Wolf"));
            Assert.Empty(rec.Nemeses);
            // A kill removes the grudge but keeps the count of deaths to that killer.
            Assert.Equal(10, rec.KillerDeaths["$enemy_wolf"]);
            // After the reckoning it takes the threshold again.
            Assert.Null(Nemesis.OnDeath(rec, "$enemy_wolf", "Wolf", 3));
        }

        [Fact]
        public void The_throttle_allows_one_per_gap_and_a_burst_that_refills()
        {
            // Throttle state is static, so it is cleared before the checks.
            Throttle.Reset();
            // Keys are a player id and a name: 7 is refused a second "x" within the gap of 10,
            // while 8 has a gap of its own.
            Assert.True(Throttle.Allow(7, "x", 10));
            Assert.False(Throttle.Allow(7, "x", 10));
            Assert.True(Throttle.Allow(8, "x", 10));
            int allowed = 0;
            // Thirty calls in the same instant pass exactly 20, the size of the burst; one second
            // on the clock refills enough for one more.
            for (int i = 0; i < 30; i++) if (Throttle.Burst(7, "kill", 20, 4)) allowed++;
            Assert.Equal(20, allowed);
            UnityEngine.Time.Advance(1f);
            Assert.True(Throttle.Burst(7, "kill", 20, 4));
            // Cleared again so other tests start from nothing.
            Throttle.Reset();
        }

        [Fact]
        public void The_admin_list_diagnosis_names_what_is_wrong_with_the_line()
        {
            const string id = "76561190000000042";
            // Spaces around the listed id still count as listed, and a bare id without "Steam_" is
            // told apart as missing its prefix.
            Assert.Equal(AdminListProblem.Listed, AdminHelp.Diagnose("Steam_" + id, "Steam_" + id, new[] { " Steam_" + id + " " }));
            Assert.Equal(AdminListProblem.NeedsPrefix, AdminHelp.Diagnose("Steam_" + id, "Steam_" + id, new[] { id }));
            // Text after the id on the same line makes a near match, not a match; a lone line of
            // spaces reads as an empty list.
            Assert.Equal(AdminListProblem.NearMatch, AdminHelp.Diagnose("Steam_" + id, "Steam_" + id, new[] { "Steam_" + id + " // me" }));
            Assert.Equal(AdminListProblem.OldFormat, AdminHelp.Diagnose("Steam_" + id, "Steam_" + id, new[] { "STEAM_0:1:42" }));
            Assert.Equal(AdminListProblem.Empty, AdminHelp.Diagnose("Steam_" + id, "Steam_" + id, new[] { "  " }));
            Assert.Equal(AdminListProblem.Missing, AdminHelp.Diagnose("Steam_" + id, "Steam_" + id, new[] { "Steam_1" }));
        }
    }
}
