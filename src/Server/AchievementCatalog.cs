/*
 * Describes achievements in two shapes: AchievementDef is an entry as written, and Achievement is
 * the compiled form, holding test and progress delegates. AchievementCatalog keeps the active
 * list, which Use replaces wholesale, and it builds the built-in definitions. Defaults returns a
 * fresh list on each call, made by small factories. Each factory sets Type and only the fields
 * that type reads. IsOriginal looks an id up in those defaults to tell which entries count as
 * present in every file.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Skald.Server
{
    /// <summary>One achievement as the server tests it: compiled from an entry in achievements.json.</summary>
    internal sealed class Achievement
    {
        public string Id;
        public string Title;
        public string Description = "";
        /// <summary>
        /// A hidden achievement, such as deaths_10 among the defaults, is flagged here for whoever
        /// shows the list.
        /// </summary>
        public bool Hidden;
        public AchievementScope Scope;
        /// <summary>
        /// Tested against one player's record; WorldTest takes the world's record instead.
        /// </summary>
        public Func<PlayerRecord, bool> PlayerTest;
        public Func<WorldRecord, bool> WorldTest;
        // Progress towards Target, for the "Next up" line and the bars; null where there is none.
        public Func<PlayerRecord, double> Current;
        /// <summary>
        /// The amount Current is measured against, in raw units before DisplayScale.
        /// </summary>
        public double Target;
        public string Unit = "";
        public double DisplayScale = 1;
        // Set for biome achievements: whoever earns one first opened that biome for the server.
        public int BiomeId;
        /// <summary>
        /// The biome's name as the definition gave it, beside its numeric id.
        /// </summary>
        public string BiomeName;
    }

    /// <summary>One entry of achievements.json, as written; the fields its type doesn't read stay at their defaults.</summary>
    internal sealed class AchievementDef
    {
        public string Id;
        public string Title;
        public string Description = "";
        /// <summary>
        /// One of the factory strings: "stat", "playtime", "biome", "key", "kills" or "explored".
        /// </summary>
        public string Type;
        /// <summary>
        /// A PlayerStatType member written as its name, as Stat() stores it.
        /// </summary>
        public string Stat;
        public double Target;
        public string Unit = "";
        /// <summary>
        /// The divisor for showing Target: walk_10k has target 10000 and scale 1000, which reads as
        /// 10 in its "km" unit.
        /// </summary>
        public double Scale = 1;
        /// <summary>
        /// Read by playtime entries instead of Target.
        /// </summary>
        public double Hours;
        /// <summary>
        /// A biome name such as "BlackForest" or "AshLands", spelled as the factory calls give it.
        /// </summary>
        public string Biome;
        /// <summary>
        /// For the built-in boss entries this is the same string as Id.
        /// </summary>
        public string Key;
        /// <summary>
        /// A creature name to count kills of; kills_any_500 uses "*" with a description of any kind
        /// of kill.
        /// </summary>
        public string Creature;
        /// <summary>
        /// Read by explored entries: percent of the world, so 1 means one percent.
        /// </summary>
        public double Percent;
        public bool Hidden;
    }

    /// <summary>The achievements in use on this server, and the ones Skald ships.</summary>
    internal static class AchievementCatalog
    {
        /// <summary>
        /// Empty until Use is called.
        /// </summary>
        private static List<Achievement> _all = new List<Achievement>();

        public static List<Achievement> All => _all;

        /// <summary>
        /// Recounted on each read by walking the whole list.
        /// </summary>
        public static int PlayerCount => _all.Count(a => a.Scope == AchievementScope.Player);

        public static void Use(List<Achievement> achievements)
        {
            // The list is kept by reference rather than copied, and null becomes an empty list so
            // All never returns null.
            _all = achievements ?? new List<Achievement>();
        }

        // Kills and exploration came after the offered record, so a file from before then is
        // offered them; everything else was in every file Skald ever wrote.
        public static bool IsOriginal(string id)
        {
            // Ids compare without regard to case, against a freshly built default list.
            var def = Defaults().FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));
            // "hours_1" gives true, "kills_troll_10" gives false, and an id not among the defaults
            // also gives false.
            return def != null && def.Type != "kills" && def.Type != "explored";
        }

        /// <summary>The built-in catalog, in the order the file lists it.</summary>
        public static List<AchievementDef> Defaults()
        {
            // The order here is the order the file lists, so new entries placed mid-list shift
            // what follows.
            var list = new List<AchievementDef>
            {
                Stat("first_blood", "First Blood", "Put down your first creature on this server.", PlayerStatType.EnemyKills, 1, "kills"),
                Stat("hunter_100", "Hunter", "A hundred creatures that won't trouble anyone again.", PlayerStatType.EnemyKills, 100, "kills"),
                Stat("trees_100", "Woodcutter", "A hundred trees felled. The forest has noticed.", PlayerStatType.TreeChops, 100, "trees"),
                Stat("trees_500", "Woodsman", "Five hundred trees felled.", PlayerStatType.TreeChops, 500, "trees"),
                Stat("mine_250", "Stonebreaker", "Two hundred and fifty swings at rock and ore.", PlayerStatType.MineHits, 250, "swings"),
                Stat("build_100", "Builder", "A hundred pieces raised.", PlayerStatType.Builds, 100, "pieces"),
                Stat("build_1000", "Longhouse Lord", "A thousand pieces raised. Somebody stop them.", PlayerStatType.Builds, 1000, "pieces"),
                Stat("craft_50", "Smith", "Fifty things made at a bench.", PlayerStatType.Crafts, 50, "items"),
                Stat("walk_10k", "Wanderer", "Ten kilometres on foot.", PlayerStatType.DistanceWalk, 10000, "km", 1000),
                Stat("sail_10k", "Seafarer", "Ten kilometres under sail.", PlayerStatType.DistanceSail, 10000, "km", 1000),
                Stat("jump_1000", "Light of Foot", "A thousand jumps, for no reason anyone could name.", PlayerStatType.Jumps, 1000, "jumps"),
                Stat("portal_25", "Gatewalker", "Twenty-five trips through a portal.", PlayerStatType.PortalsUsed, 25, "trips"),
                Stat("sleep_10", "Well Rested", "Ten nights slept in a bed.", PlayerStatType.Sleep, 10, "nights"),
                Hidden(Stat("deaths_10", "Frequent Flyer", "Ten deaths. The Valkyries know you by name.", PlayerStatType.Deaths, 10, "deaths")),

                Playtime("hours_1", "Settling In", "An hour on this server.", 1),
                Playtime("hours_10", "Regular", "Ten hours on this server.", 10),
                Playtime("hours_50", "Fixture", "Fifty hours on this server.", 50),
                Playtime("hours_100", "Part of the Furniture", "A hundred hours on this server.", 100),

                Biome("biome_meadows", "Green Fields", "Set foot in the Meadows.", "Meadows"),
                Biome("biome_blackforest", "Into the Dark", "Set foot in the Black Forest.", "BlackForest"),
                Biome("biome_swamp", "Wet Feet", "Set foot in the Swamp.", "Swamp"),
                Biome("biome_mountain", "Thin Air", "Set foot in the Mountains.", "Mountain"),
                Biome("biome_plains", "Open Ground", "Set foot in the Plains.", "Plains"),
                Biome("biome_mistlands", "Lost in the Mist", "Set foot in the Mistlands.", "Mistlands"),
                Biome("biome_ashlands", "Walking on Embers", "Set foot in the Ashlands.", "AshLands"),
                Biome("biome_deepnorth", "Edge of the Map", "Set foot in the Deep North.", "DeepNorth"),
                Biome("biome_ocean", "Out of Sight of Land", "Sail out onto the open Ocean.", "Ocean"),

                Boss("defeated_eikthyr", "The Stag Is Down", "Eikthyr"),
                Boss("defeated_gdking", "Timber", "The Elder"),
                Boss("defeated_bonemass", "Rot Undone", "Bonemass"),
                Boss("defeated_dragon", "Dragonfall", "Moder"),
                Boss("defeated_goblinking", "Crown of Ash", "Yagluth"),
                Boss("defeated_queen", "The Hive Is Quiet", "The Queen"),
                Boss("defeated_fader", "Fire Goes Out", "Fader"),

                Kills("kills_greydwarf_50", "Greydwarf Grief", "Fifty greydwarfs sent back to the trees.", "greydwarf", 50),
                Kills("kills_troll_10", "Troll Toppler", "Ten trolls brought down.", "troll", 10),
                Kills("kills_any_500", "Saga of Slaughter", "Five hundred kills of any kind.", "*", 500),

                Explored("explored_1", "Cartographer", "One percent of the world on your own map.", 1),
                Explored("explored_5", "Far Traveller", "Five percent of the world on your own map. That is a lot of sailing.", 5),
            };
            return list;
        }

        private static AchievementDef Stat(string id, string title, string description, PlayerStatType stat, double target, string unit, double scale = 1)
        {
            // The stat is stored by its enum name; scale stays 1 unless given, as only the two
            // distance entries do.
            return new AchievementDef { Id = id, Title = title, Description = description, Type = "stat", Stat = stat.ToString(), Target = target, Unit = unit, Scale = scale };
        }

        private static AchievementDef Playtime(string id, string title, string description, double hours)
        {
            // No Target is set; the threshold lives in Hours.
            return new AchievementDef { Id = id, Title = title, Description = description, Type = "playtime", Hours = hours };
        }

        private static AchievementDef Biome(string id, string title, string description, string biome)
        {
            // Only the biome name is set; no target or threshold.
            return new AchievementDef { Id = id, Title = title, Description = description, Type = "biome", Biome = biome };
        }

        // The description is what the catch-up strips to name the boss, so it keeps this form.
        private static AchievementDef Boss(string key, string title, string boss)
        {
            // The id doubles as the key, so "defeated_eikthyr" is both, and the description reads
            // "Eikthyr has fallen."
            return new AchievementDef { Id = key, Title = title, Description = boss + " has fallen.", Type = "key", Key = key };
        }

        private static AchievementDef Kills(string id, string title, string description, string creature, double target)
        {
            // The threshold goes in Target as a count of kills of that creature.
            return new AchievementDef { Id = id, Title = title, Description = description, Type = "kills", Creature = creature, Target = target };
        }

        private static AchievementDef Explored(string id, string title, string description, double percent)
        {
            // The threshold goes in Percent, not Target.
            return new AchievementDef { Id = id, Title = title, Description = description, Type = "explored", Percent = percent };
        }

        /// <summary>
        /// Changes the given def in place and returns it, so it can wrap a factory call inside the
        /// list.
        /// </summary>
        private static AchievementDef Hidden(AchievementDef def)
        {
            def.Hidden = true;
            return def;
        }
    }
}
