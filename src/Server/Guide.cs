/*
 * Builds a plain-text reference for people editing the server's message, announcement and
 * achievement files, and writes it to GUIDE.txt in the config folder. Write calls Text, which
 * combines fixed help with lists read live from the running game: hit types, creature prefabs with
 * their boss flag, biome names, player stat names and the world's defeated_ keys. Creatures and
 * WorldKeys need a loaded world. Before one exists they return empty lists, and the text then says
 * those lists fill in later. Section and Columns only shape the StringBuilder output, and Short
 * turns a game name token into the lower-case name used for matching.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Skald.Client;
using Skald.Server;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Skald.Server
{
    /// <summary>
    /// Holds no state. Every call to Text reads the game and the config again, so the guide shows
    /// whatever is true at the moment Write runs.
    /// </summary>
    internal static class Guide
    {
        /// <summary>
        /// Section prints this above and below each section title. Its length is fixed and does not
        /// depend on the column widths Columns uses.
        /// </summary>
        private const string Rule = "=====================================================================";

        /// <summary>
        /// Resolves to Skald/GUIDE.txt inside the BepInEx config folder, which is the folder the
        /// text tells readers holds the three files they edit. It takes no arguments, so every
        /// caller gets the same path.
        /// </summary>
        public static string PathFor()
        {
            return System.IO.Path.Combine(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Skald"), "GUIDE.txt");
        }

        // A file because a message that is only in a server's log might as well not be there. Each world
        // rewrites it, from the game itself, so it's always what this server has installed: it's the list of
        // creatures in particular that cannot be written here by hand, since the game has more of them than
        // anyone can remember and mods add creatures of their own.
        public static void Write()
        {
            // A failure at any step, whether creating the folder, building the text or writing it,
            // is caught and logged as a warning, so the exception does not reach the caller.
            try
            {
                string path = PathFor();
                // CreateDirectory does nothing when the folder already exists, so repeating it on
                // every call makes no difference.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                // WriteAllText replaces any earlier guide whole rather than adding to it, which is
                // why readers are told not to edit it.
                System.IO.File.WriteAllText(path, Text());
            }
            catch (Exception ex)
            {
                // Only the exception's message goes to the log, not its stack trace.
                SkaldPlugin.Log.LogWarning("Could not write GUIDE.txt: " + ex.Message);
            }
        }

        public static string Text()
        {
            // Read once and used twice: once for the full list under CREATURES, and once, filtered
            // on the boss flag, for the BOSSES list. Both lists therefore come from the same scan
            // of the prefabs.
            List<KeyValuePair<string, bool>> creatures = Creatures();
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("SKALD - GUIDE TO WRITING YOUR OWN");
            // The plugin version and the local time of writing, as year-month-day and 24-hour
            // time, tell a reader which load produced this copy.
            sb.AppendLine("Skald " + SkaldPlugin.PluginVersion + ". Written "
                + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + ".");
            sb.AppendLine();
            sb.AppendLine("This file is rewritten every time a world loads, from the game itself, so the");
            sb.AppendLine("lists below always match this server, including anything other mods add.");
            sb.AppendLine("Read it; don't edit it. The files you edit are the three beside it:");
            sb.AppendLine();
            sb.AppendLine("  messages.json       every line Skald says: deaths, grudges, streaks, returns");
            sb.AppendLine("  announcements.json  your own messages, on a timer or when something happens");
            sb.AppendLine("  achievements.json   the achievements players can earn");
            sb.AppendLine();
            sb.AppendLine("All three live on the SERVER. Players' own games never read them.");
            sb.AppendLine();

            sb.AppendLine("APPLYING CHANGES");
            sb.AppendLine("  Save the file, then as an admin type in game chat:   !skald reload");
            sb.AppendLine("  Or restart the server. Either way, the server log says what it loaded,");
            sb.AppendLine("  and names anything it didn't like with the section it came from.");
            sb.AppendLine();

            sb.AppendLine("IF YOU BREAK A FILE");
            sb.AppendLine("  Skald never overwrites your file. It logs each problem and carries on with");
            sb.AppendLine("  its built-in lines until you fix it. Search the log for the file's name.");
            sb.AppendLine("  To start a file again from scratch, delete it and reload: Skald writes a");
            sb.AppendLine("  fresh copy with every built-in line in it.");
            sb.AppendLine();

            sb.AppendLine("JSON IN ONE MINUTE");
            sb.AppendLine("  Text goes in \"double quotes\". Lists go in [ square brackets ], separated by");
            sb.AppendLine("  commas, with no comma after the last item. Lines starting // are notes and");
            sb.AppendLine("  are ignored. To put a \" inside a line, write \\\".");

            // ------------------------------------------------------------- messages.json

            Section(sb, "MESSAGES.JSON - EVERY LINE SKALD SAYS");

            sb.AppendLine("Holds the pools Skald picks from. Each pool is a list of lines; one is picked at");
            sb.AppendLine("random each time, and every line in a pool is used before any repeats.");
            sb.AppendLine();
            sb.AppendLine("  \"mode\": \"add\"       your lines join Skald's own (the default)");
            sb.AppendLine("  \"mode\": \"replace\"   only your lines are used, in every section you include");
            sb.AppendLine();
            sb.AppendLine("A section you leave out of the file keeps Skald's lines. With \"replace\", a");
            sb.AppendLine("section set to [] is silenced: that kind of message stops.");
            sb.AppendLine();

            sb.AppendLine("SECTIONS");
            sb.AppendLine("  deaths.fallback        any death with no more specific lines");
            sb.AppendLine("  deaths.byCause.<cause> deaths by one cause (list below)");
            sb.AppendLine("  deaths.byKiller.<name> extra lines for one kind of creature (list below)");
            sb.AppendLine("  grudges.declared       a creature has killed someone enough to be a nemesis");
            sb.AppendLine("  grudges.escalated      a nemesis keeps killing them (5, 10, 25, 50, 100 times)");
            sb.AppendLine("  grudges.avenged        they finally killed one back");
            sb.AppendLine("  streaks                days survived without dying (5, 10, 20, 30, 50, 75, 100)");
            sb.AppendLine("  returns                a player back after a long time away");
            sb.AppendLine();

            sb.AppendLine("PLACEHOLDERS");
            sb.AppendLine("  {player}   the player it's about");
            sb.AppendLine("  {killer}   what killed them. Deaths by EnemyHit and PlayerHit, and grudges.");
            sb.AppendLine("             Reads \"something unseen\" if the killer vanished first.");
            sb.AppendLine("  {count}    how many times, in grudge lines");
            sb.AppendLine("  {dayspan}  a length like \"7 days\", in streak and return lines");
            sb.AppendLine();

            sb.AppendLine("DEATH CAUSES  (the names to use under deaths.byCause)");
            // Walks every value of the game's hit-type enum, so a cause the game adds shows up
            // here without a code change. The key is the enum name the messages file expects, and
            // the label comes from DeathCauses.Name given the numeric value.
            foreach (HitData.HitType t in Enum.GetValues(typeof(HitData.HitType)))
            {
                string key = t.ToString();
                string label = DeathCauses.Name((int)t);
                // Only these two causes have a creature or player behind them. This matches the
                // placeholder help above, which limits {killer} to EnemyHit and PlayerHit.
                bool uses = t == HitData.HitType.EnemyHit || t == HitData.HitType.PlayerHit;
                // Pads the key to 22 characters so the labels line up in one column. PadRight
                // never shortens a string, so a longer key just pushes its label further right.
                sb.AppendLine("  " + key.PadRight(22) + label + (uses ? "   (can use {killer})" : ""));
            }
            sb.AppendLine();

            sb.AppendLine("CREATURES  (the names to use under deaths.byKiller)");
            sb.AppendLine("A byKiller name matches any creature whose name CONTAINS it, so \"troll\" covers");
            sb.AppendLine("every troll and \"skeleton\" every kind of skeleton. Its lines are added to the");
            sb.AppendLine("EnemyHit pool for that creature, not used instead of it.");
            sb.AppendLine();
            // Lists the keys of the built-in byKiller pools, in the order the dictionary from
            // DefaultsByKiller yields them, before the full server list.
            sb.AppendLine("Skald's own:  " + string.Join(", ",
                DeathMessages.DefaultsByKiller().Keys.ToArray()));
            sb.AppendLine();
            // An empty list means the scene was not ready or no prefab qualified. A note is
            // written then, instead of a header that would show a count of zero.
            if (creatures.Count > 0)
            {
                sb.AppendLine("Every creature on this server (" + creatures.Count + "):");
                // Four columns, each 19 characters wide, so a full row takes 2 + 4 × 19 = 78
                // characters including the indent.
                Columns(sb, creatures.Select(c => c.Key).ToList(), 4, 19);
            }
            else
            {
                sb.AppendLine("(The creature list is filled in once a world is loaded.)");
            }
            sb.AppendLine();

            sb.AppendLine("EXAMPLE");
            sb.AppendLine("  {");
            sb.AppendLine("    \"mode\": \"add\",");
            sb.AppendLine("    \"deaths\": {");
            sb.AppendLine("      \"byCause\":  { \"Drowning\": [\"The sea kept {player}.\"] },");
            sb.AppendLine("      \"byKiller\": { \"troll\": [\"A troll made a rug out of {player}.\"] }");
            sb.AppendLine("    },");
            sb.AppendLine("    \"streaks\": [\"{player} has gone {dayspan} without dying. Suspicious.\"]");
            sb.AppendLine("  }");

            // ------------------------------------------------------------- announcements.json

            Section(sb, "ANNOUNCEMENTS.JSON - YOUR OWN MESSAGES");

            sb.AppendLine("A list of announcements. Each says one of its lines when its moment comes.");
            sb.AppendLine("Admins can also manage these in game: press F10 and open the Admin tab.");
            sb.AppendLine();

            sb.AppendLine("FIELDS");
            sb.AppendLine("  id              a short name, no spaces. Used to switch it on and off.");
            sb.AppendLine("  enabled         true or false. Off keeps it in the file without it firing.");
            sb.AppendLine("  when            the moment to speak (list below)");
            sb.AppendLine("  to              where it appears (list below). Default: chat");
            sb.AppendLine("  lines           a list of lines; one is picked each time");
            sb.AppendLine("  requirePlayers  how many must be online. Default 1 (0 for private ones).");
            sb.AppendLine("                  0 means say it to an empty server anyway.");
            sb.AppendLine("  minGap          least time between two firings, e.g. \"10m\". Optional.");
            sb.AppendLine("  delay           wait this long before saying it, e.g. \"2m\". Optional. join waits");
            // The two delay settings are read when the guide is built, so the numbers shown match
            // the config values in force when Write ran.
            sb.AppendLine("                  " + SkaldConfig.JoinDelaySeconds.Value + "s and firstjoin " + SkaldConfig.FirstJoinDelaySeconds.Value
                + "s unless told otherwise ([Announcements]");
            sb.AppendLine("                  in Skald's .cfg); \"0s\" says it at once. If the player leaves first,");
            sb.AppendLine("                  it isn't said.");
            sb.AppendLine("  seconds         how long a banner stays on screen, 2 to 30. Optional; without");
            sb.AppendLine("                  it, [Banners] Seconds in Skald's .cfg decides.");
            sb.AppendLine();

            sb.AppendLine("WHEN                     FIRES                                   PLACEHOLDERS");
            sb.AppendLine("  every 45m              on a timer (s, m or h; 30s minimum)     {online}");
            sb.AppendLine("  at 03:00               once a day, server clock, 24-hour       {online}");
            sb.AppendLine("  at 02:50, 14:50        each of several times a day             {online}");
            sb.AppendLine("  dawn                   in-game sunrise                         {online}");
            sb.AppendLine("  dusk                   in-game sunset                          {online}");
            sb.AppendLine("  newday                 the in-game day number changes          {day}");
            sb.AppendLine("  join                   a player connects                       {player}");
            sb.AppendLine("  firstjoin              a player's first ever visit             {player}");
            sb.AppendLine("  biome                  a player walks into any biome           {player} {biome}");
            sb.AppendLine("  biome:<name>           a player walks into that biome          {player} {biome}");
            sb.AppendLine("  firstbiome             a player's first time ever in a biome   {player} {biome}");
            sb.AppendLine("  firstbiome:<name>      their first time ever in that biome     {player} {biome}");
            sb.AppendLine("  death                  any player dies                         {player} {killer}");
            sb.AppendLine("  boss                   any boss dies                           {boss}");
            sb.AppendLine("  boss:<name>            that boss dies                          {boss}");
            sb.AppendLine("  raid                   a raid begins                           {detail}");
            sb.AppendLine("  achievement            someone earns one                       {player} {detail}");
            sb.AppendLine("  achievement:<id>       someone earns that one                  {player} {detail}");
            sb.AppendLine();
            sb.AppendLine("{online} is how many are connected, and {day} the world's day; both work on");
            sb.AppendLine("every trigger. {detail} is the raid's or achievement's");
            sb.AppendLine("name. A placeholder with nothing to fill it comes out empty.");
            sb.AppendLine();

            sb.AppendLine("WALKING IN VERSUS FIRST TIME");
            sb.AppendLine("  biome: fires each time a player walks into the biome. It does not fire when");
            sb.AppendLine("  they log in or respawn already inside it, and it waits 5 minutes before firing");
            sb.AppendLine("  for the same player and biome again, so wandering along a border is quiet.");
            sb.AppendLine("  firstbiome: fires once per player, ever, and survives restarts. Use it for lore.");
            sb.AppendLine();

            sb.AppendLine("BIOMES  (for biome:<name> and firstbiome:<name>)");
            // Biome names come from the game's enum through Biomes, not from a list written by
            // hand.
            sb.AppendLine("  " + string.Join(", ", Biomes()));
            sb.AppendLine();

            sb.AppendLine("BOSSES  (for boss:<name>)");
            // Keeps only the creatures whose merged boss flag is true. They stay in the same
            // case-insensitive sorted order as the creature list.
            List<string> bosses = creatures.Where(c => c.Value).Select(c => c.Key).ToList();
            if (bosses.Count > 0)
            {
                sb.AppendLine("  " + string.Join(", ", bosses.ToArray()));
            }
            else
            {
                sb.AppendLine("  (Filled in once a world is loaded.)");
            }
            sb.AppendLine("  The game's own names: gdking is the Elder, dragon is Moder, goblinking is");
            sb.AppendLine("  Yagluth, seekerqueen is the Queen.");
            sb.AppendLine();

            sb.AppendLine("TO  (combine with commas, e.g. \"chat, discord\")");
            sb.AppendLine("  chat              a line in everyone's chat");
            sb.AppendLine("  banner            big text in the middle of everyone's screen");
            sb.AppendLine("  discord           posted to the Discord webhook");
            sb.AppendLine("  private           a line in the chat of only the player it happened to");
            sb.AppendLine("  private, banner   a banner on only that player's screen");
            sb.AppendLine("  chat, banner      a banner, and the same line in chat, always (whatever");
            sb.AppendLine("                    [Banners] AlsoInChat says)");
            sb.AppendLine("  A banner is also written into chat unless [Banners] AlsoInChat is false in");
            sb.AppendLine("  Skald's .cfg; [Banners] Seconds sets how long banners stay up.");
            sb.AppendLine("  \"private\" needs a player, so it works with join, firstjoin, biome,");
            sb.AppendLine("  firstbiome, death and achievement. Timers, boss and raid have nobody to");
            sb.AppendLine("  send it to, and Discord can't be private (a webhook posts to a channel,");
            sb.AppendLine("  and can't message a person), so Skald refuses those combinations.");
            sb.AppendLine();

            sb.AppendLine("LIMITS");
            sb.AppendLine("  Nothing fires more often than every 30 seconds. Only players with Skald");
            sb.AppendLine("  installed see messages in game.");
            sb.AppendLine();

            sb.AppendLine("EXAMPLE");
            sb.AppendLine("  { \"announcements\": [");
            sb.AppendLine("    { \"id\": \"lore\", \"enabled\": true, \"when\": \"every 45m\", \"to\": \"chat\",");
            sb.AppendLine("      \"lines\": [\"The gods are watching.\", \"Every raven is taking notes.\"] },");
            sb.AppendLine("    { \"id\": \"swamp\", \"enabled\": true, \"when\": \"firstbiome:Swamp\", \"to\": \"private\",");
            sb.AppendLine("      \"lines\": [\"The water here has a taste, {player}.\"] },");
            sb.AppendLine("    { \"id\": \"elder-down\", \"enabled\": true, \"when\": \"boss:gdking\", \"to\": \"banner\",");
            sb.AppendLine("      \"lines\": [\"The forest exhales. The Elder is dead.\"] }");
            sb.AppendLine("  ] }");

            // ------------------------------------------------------------- achievements.json

            Section(sb, "ACHIEVEMENTS.JSON - WHAT PLAYERS CAN EARN");

            sb.AppendLine("A list of achievements. Each is earned once per character per world, ever.");
            sb.AppendLine();

            sb.AppendLine("FIELDS FOR EVERY ACHIEVEMENT");
            sb.AppendLine("  id           a short unique name, no spaces. Never change it once players");
            sb.AppendLine("               have earned it, or they will earn it again.");
            sb.AppendLine("  title        the name shown when it's earned");
            sb.AppendLine("  description  one line saying what it is");
            sb.AppendLine("  type         stat, playtime, biome, key, kills or explored (below)");
            sb.AppendLine("  hidden       true to keep it out of the list until someone earns it");
            sb.AppendLine();

            sb.AppendLine("TYPES AND THEIR EXTRA FIELDS");
            sb.AppendLine("  stat      stat    one of the game's counters (list below)");
            sb.AppendLine("            target  the number to reach");
            sb.AppendLine("            unit    word shown after the number, e.g. \"trees\"");
            sb.AppendLine("            scale   optional; divides the numbers shown, e.g. 1000 for m to km");
            sb.AppendLine("  playtime  hours   hours played on this server");
            sb.AppendLine("  biome     biome   first time in a biome (names above)");
            sb.AppendLine("  key       key     a world flag the game sets, e.g. defeated_bonemass.");
            sb.AppendLine("                    Earned by the whole server at once.");
            sb.AppendLine("  kills     creature  part of a creature's name, as in the CREATURES list above:");
            sb.AppendLine("                      \"troll\" counts every troll, \"*\" counts anything");
            sb.AppendLine("            target    how many to kill");
            sb.AppendLine("            unit      optional; defaults to \"kills\"");
            sb.AppendLine("            Kills are counted by Skald, per player and per creature, from when");
            sb.AppendLine("            it was installed. The game itself only keeps a grand total.");
            sb.AppendLine("  explored  percent   share of the world on that player's own map, 0 to 100.");
            sb.AppendLine("                      Worked out on their machine and sent as one number;");
            sb.AppendLine("                      maps shared at a cartography table don't count. The world");
            sb.AppendLine("                      is vast: 5% is a lot of sailing.");
            sb.AppendLine();

            sb.AppendLine("When a Skald update adds built-in achievements, they are added to your file");
            sb.AppendLine("automatically on the next load (the old file is kept as .bak). What has been");
            sb.AppendLine("offered is listed in achievements.offered.txt; delete one from achievements.json");
            sb.AppendLine("and it stays deleted. Remove its line from that list to have it added back.");
            sb.AppendLine();

            sb.AppendLine("Progress counts from when Skald first sees a character, unless the server");
            sb.AppendLine("setting CountLifetimeStats is on.");
            sb.AppendLine();

            sb.AppendLine("WORLD FLAGS  (for type key)");
            sb.AppendLine("  defeated_eikthyr, defeated_gdking, defeated_bonemass, defeated_dragon,");
            sb.AppendLine("  defeated_goblinking, defeated_queen, defeated_fader");
            // Only defeated_ keys the world has already set are listed. On a fresh world the list
            // is empty and this line is left out, while the fixed list above is always printed.
            List<string> keys = WorldKeys();
            if (keys.Count > 0)
            {
                sb.AppendLine("  Set on this world so far: " + string.Join(", ", keys.ToArray()));
            }
            sb.AppendLine();

            sb.AppendLine("STATS  (for type stat)");
            // Every name in the game's player-stat enum except "Count", in declaration order. They
            // go three to a row at 26 characters each, so a full row is 2 + 3 × 26 = 80 characters
            // before trailing spaces are trimmed.
            Columns(sb,
                Enum.GetNames(typeof(PlayerStatType)).Where(n => n != "Count").ToList(), 3, 26);
            sb.AppendLine();

            sb.AppendLine("EXAMPLES");
            sb.AppendLine("  { \"id\": \"trees_500\", \"title\": \"Woodsman\", \"description\": \"500 trees felled.\",");
            sb.AppendLine("    \"type\": \"stat\", \"stat\": \"TreeChops\", \"target\": 500, \"unit\": \"trees\" }");
            sb.AppendLine("  { \"id\": \"hunt_troll\", \"title\": \"Troll Toppler\", \"description\": \"25 trolls.\",");
            sb.AppendLine("    \"type\": \"kills\", \"creature\": \"troll\", \"target\": 25 }");

            // ------------------------------------------------------------- admin

            Section(sb, "ADMIN COMMANDS  (typed in game chat)");
            sb.AppendLine("  !skald reload          reread all three files");
            sb.AppendLine("  !announce list         what announcements are set up");
            sb.AppendLine("  !announce on <id>      switch one on (off <id> to switch off)");
            sb.AppendLine("  !announce test <id>    say it to yourself now, whatever its trigger");
            sb.AppendLine("  !announce remove <id>  delete one");
            sb.AppendLine("  !announce add id=lore when=\"every 45m\" to=chat line=\"The gods are watching.\"");
            sb.AppendLine("  !recap                 post this week's recap to Discord");
            sb.AppendLine();
            sb.AppendLine("Admins are the players listed in the server's adminlist.txt. On Valheim 1.0 the");
            sb.AppendLine("line needs the platform prefix: V_ followed by the SteamID64.");

            // Returns the whole guide as one string. Nothing in Text touches the disk, so it can
            // be called on its own to get the guide's contents.
            return sb.ToString();
        }

        /// <summary>
        /// Opens each file's part of the guide. It writes two blank lines to separate it from what
        /// came before, then the title between two Rule lines, then one blank line before the body.
        /// </summary>
        private static void Section(StringBuilder sb, string title)
        {
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendLine(Rule);
            sb.AppendLine(title);
            sb.AppendLine(Rule);
            sb.AppendLine();
        }

        // Several columns: these lists run to a hundred and fifty names, and one per line would
        // make the file unusable in a text editor.
        private static void Columns(StringBuilder sb, List<string> items, int columns, int width)
        {
            // Steps through the list one row at a time. The columns argument must be at least 1,
            // because with 0 the index never advances. An empty list writes nothing.
            for (int i = 0; i < items.Count; i += columns)
            {
                StringBuilder row = new StringBuilder("  ");
                // The second condition ends the last row early: 10 names at 4 columns give rows of
                // 4, 4 and 2.
                for (int c = 0; c < columns && i + c < items.Count; c++)
                {
                    // Pads each name to the column width so that each column starts at a fixed
                    // position.
                    row.Append(items[i + c].PadRight(width));
                }
                // TrimEnd removes the padding after the last name, so no row ends in spaces and a
                // short final row stops at its last name.
                sb.AppendLine(row.ToString().TrimEnd());
            }
        }

        // The prefab names, which are what a kill gives the game. Includes anything other mods add.
        public static List<KeyValuePair<string, bool>> Creatures()
        {
            // OrdinalIgnoreCase keys keep the result sorted and merge names that differ only in
            // case into one entry. Short already lower-cases every name, so here it is mostly the
            // sorting that matters.
            SortedDictionary<string, bool> found = new SortedDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            try
            {
                ZNetScene scene = ZNetScene.instance;
                // Before a world loads there is no scene or prefab list. The empty list returned
                // here makes Text print its "filled in once a world is loaded" notes.
                if (scene == null || scene.m_prefabs == null)
                {
                    return new List<KeyValuePair<string, bool>>();
                }

                foreach (GameObject prefab in scene.m_prefabs)
                {
                    // Null entries in the prefab list are skipped.
                    if (prefab == null)
                    {
                        continue;
                    }
                    Character character = prefab.GetComponent<Character>();
                    // Only prefabs with a Character component count as creatures. The player
                    // prefab is also a Character, so it is excluded explicitly.
                    if (character == null || character is Player)
                    {
                        continue;
                    }
                    string name = Short(character.m_name);
                    // A missing name, or one that is only a prefix such as "$enemy_", shortens to
                    // an empty string and is skipped.
                    if (name.Length == 0)
                    {
                        continue;
                    }
                    bool boss;
                    // Several prefabs can share one short name. TryGetValue leaves boss false for
                    // a name not seen yet. The OR below then keeps a name marked as a boss once
                    // any prefab with that name is a boss, whatever order the prefabs come in.
                    found.TryGetValue(name, out boss);
                    found[name] = boss || character.IsBoss();
                }
            }
            catch (Exception)
            {
            }
            // The empty catch falls through to here, so an exception partway through the scan
            // returns the names gathered so far rather than nothing. The pairs of name and boss
            // flag come out in the dictionary's sorted order.
            return found.ToList();
        }

        // "$enemy_greydwarf" is how the game stores a creature's name; what people recognise is
        // "greydwarf".
        public static string Short(string gameName)
        {
            // Null or empty input gives an empty string, which Creatures treats as no name.
            if (string.IsNullOrEmpty(gameName))
            {
                return "";
            }
            // Trimming and lower-casing come first, so " $Enemy_Troll " becomes "$enemy_troll"
            // here and "troll" after the prefix test.
            string name = gameName.Trim().ToLowerInvariant();
            // The longer prefix is tested first. Testing "$" alone first would leave "enemy_troll"
            // instead of "troll".
            if (name.StartsWith("$enemy_"))
            {
                name = name.Substring("$enemy_".Length);
            }
            else if (name.StartsWith("$"))
            {
                // Any other $-token loses only its first character, so "$boss_x" comes out as
                // "boss_x". A name without a $ is returned trimmed and lower-cased but otherwise
                // unchanged.
                name = name.Substring(1);
            }
            return name;
        }

        private static string[] Biomes()
        {
            // Drops None, All and Land from the biome enum's names and keeps the rest in
            // declaration order, for use in biome:<name> triggers.
            return Enum.GetNames(typeof(Heightmap.Biome)).Where(n => n != "None" && n != "All" && n != "Land")
                .ToArray();
        }

        private static List<string> WorldKeys()
        {
            try
            {
                // No zone system means no world yet, so there are no keys to report.
                ZoneSystem zones = ZoneSystem.instance;
                if (zones == null)
                {
                    return new List<string>();
                }
                // Keeps only the defeated_ keys and sorts them with the default string comparison,
                // so the same world produces the same line on every write.
                return zones.GetGlobalKeys().Where(k => k.StartsWith("defeated_"))
                    .OrderBy(k => k).ToList();
            }
            catch (Exception)
            {
                // A failure here only costs the "set on this world so far" line. The rest of the
                // guide still builds.
                return new List<string>();
            }
        }
    }
}
