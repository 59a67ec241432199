/*
 * Declares every setting the mod reads and registers each one with the BepInEx config file in
 * Bind. SkaldPlugin.Awake calls Bind with its own ConfigFile before anything else, then reads
 * Enabled to decide whether to patch at all, so every field here stays null until Bind has run.
 * Each entry is found in the file by its section and key strings, not by the field name. Where a
 * setting carries an AcceptableValueRange, BepInEx keeps its value inside that range; an entry
 * given only a plain text description accepts any value of its type.
 */
using BepInEx.Configuration;

namespace Skald;

/// <summary>
/// Every knob. Defaults are tuned for a small Valheim server on a 4 GB box and
/// announce to people rather than spam.
/// </summary>
internal static class SkaldConfig
{
    // --- General ---------------------------------------------------------
    public static ConfigEntry<bool> Enabled;

    // --- Achievements ----------------------------------------------------
    public static ConfigEntry<bool> AchievementsEnabled;
    /// <summary>
    /// Stored under the Achievements section, though its description covers deaths, raids and
    /// streaks as well.
    /// </summary>
    public static ConfigEntry<bool> AnnounceInChat;
    /// <summary>
    /// Bound under the "Banners" section, not "Achievements", and held between 2 and 30 seconds.
    /// </summary>
    public static ConfigEntry<float> BannerSeconds;
    public static ConfigEntry<bool> BannersInChat;
    /// <summary>
    /// This and FirstJoinDelaySeconds live in the "Announcements" section and range from 0 to 1800
    /// seconds, which is half an hour.
    /// </summary>
    public static ConfigEntry<float> JoinDelaySeconds;
    public static ConfigEntry<float> FirstJoinDelaySeconds;
    public static ConfigEntry<string> AnnouncerName;
    /// <summary>
    /// Default false, so progress is measured from the stats a player has when they are first seen,
    /// not from their whole character.
    /// </summary>
    public static ConfigEntry<bool> CountLifetimeStats;
    public static ConfigEntry<float> ReportIntervalSeconds;
    /// <summary>
    /// Seconds. No range is attached, so any float in the file is taken as written.
    /// </summary>
    public static ConfigEntry<float> StartupGraceSeconds;
    /// <summary>
    /// Its key in the file is "FirstToReachBiomes", not the field name, so renaming the key string
    /// would orphan values already saved under it.
    /// </summary>
    public static ConfigEntry<bool> FirstToReach;

    // --- Deaths ----------------------------------------------------------
    public static ConfigEntry<bool> DeathAnnouncements;
    public static ConfigEntry<bool> DeathsToDiscord;
    public static ConfigEntry<bool> NemesisEnabled;
    /// <summary>
    /// Held between 2 and 20, so a single death can never make a nemesis.
    /// </summary>
    public static ConfigEntry<int> NemesisThreshold;
    public static ConfigEntry<bool> StreaksEnabled;
    /// <summary>
    /// Whole days, with no range attached.
    /// </summary>
    public static ConfigEntry<int> StreakEndMentionDays;

    // --- Social ----------------------------------------------------------
    public static ConfigEntry<bool> ChatCommands;
    public static ConfigEntry<bool> WhileYouWereAway;
    /// <summary>
    /// A BepInEx KeyboardShortcut, defaulting to F10 with no modifier keys.
    /// </summary>
    public static ConfigEntry<KeyboardShortcut> PanelKey;
    /// <summary>
    /// Hours, from 0.05 (three minutes) to 720 (thirty days).
    /// </summary>
    public static ConfigEntry<float> CatchupMinHours;
    public static ConfigEntry<bool> ReturnMessages;
    /// <summary>
    /// Real days, from 0.5 (twelve hours) to 365.
    /// </summary>
    public static ConfigEntry<float> ReturnAfterDays;

    // --- Events ----------------------------------------------------------
    public static ConfigEntry<bool> BossSummaries;
    public static ConfigEntry<bool> WorldCensus;
    /// <summary>
    /// Hours, from 0.25 (fifteen minutes) to 168 (one week).
    /// </summary>
    public static ConfigEntry<float> CensusIntervalHours;
    public static ConfigEntry<bool> RaidAnnouncements;

    // --- Watchdog --------------------------------------------------------
    public static ConfigEntry<bool> WatchdogEnabled;
    public static ConfigEntry<float> SampleIntervalSeconds;
    public static ConfigEntry<float> FrameWarnMs;
    public static ConfigEntry<float> FrameCriticalMs;
    /// <summary>
    /// Held between 1 and 20. With the default 10-second sample and 3 samples, a slowdown has to
    /// last about 30 seconds before it alerts.
    /// </summary>
    public static ConfigEntry<int> SustainedSamples;
    /// <summary>
    /// Megabytes as whole numbers. Neither memory threshold has a range attached.
    /// </summary>
    public static ConfigEntry<int> MemoryWarnMb;
    public static ConfigEntry<int> MemoryCriticalMb;
    /// <summary>
    /// 0 switches the alert off, per its description.
    /// </summary>
    public static ConfigEntry<int> ObjectAlertCount;
    public static ConfigEntry<float> SaveWarnSeconds;
    /// <summary>
    /// Minutes, from 0 (no gap at all) to 1440 (one day).
    /// </summary>
    public static ConfigEntry<float> AlertCooldownMinutes;

    // --- Discord ---------------------------------------------------------
    public static ConfigEntry<string> DiscordWebhookUrl;
    public static ConfigEntry<bool> DiscordAnnounceAchievements;
    public static ConfigEntry<bool> RaidsToDiscord;
    public static ConfigEntry<bool> WeeklyRecap;
    /// <summary>
    /// Saved by name as a DayOfWeek enum and paired with RecapHour, which runs 0 to 23 in local
    /// time.
    /// </summary>
    public static ConfigEntry<System.DayOfWeek> RecapDay;
    public static ConfigEntry<int> RecapHour;

    public static ConfigEntry<bool> LiveStatus;
    /// <summary>
    /// Seconds, from 30 to 3600.
    /// </summary>
    public static ConfigEntry<int> LiveStatusIntervalSeconds;
    public static ConfigEntry<string> StatusWebhookUrl;
    public static ConfigEntry<string> StatusServerName;

    public static ConfigEntry<bool> DeathLog;
    /// <summary>
    /// Held between 3 and 25 entries.
    /// </summary>
    public static ConfigEntry<int> DeathLogSize;
    public static ConfigEntry<string> DeathLogWebhookUrl;

    public static ConfigEntry<bool> WorldReport;
    public static ConfigEntry<string> WorldReportWebhookUrl;

    public static ConfigEntry<bool> Leaderboard;
    /// <summary>
    /// Minutes, from 1 to 1440.
    /// </summary>
    public static ConfigEntry<int> LeaderboardIntervalMinutes;
    public static ConfigEntry<string> LeaderboardWebhookUrl;

    /// <summary>
    /// Defaults apply only when a section and key pair is absent from the file. A value already
    /// saved there is loaded instead, so changing a default here does not change existing installs.
    /// </summary>
    public static void Bind(ConfigFile cfg)
    {
        // SkaldPlugin.Awake reads this straight after Bind. When it is false, no Harmony instance
        // is made, so Update never ticks SkaldRuntime.
        Enabled = cfg.Bind("General", "Enabled", true,
            "Master switch. False leaves the game completely unpatched.");

        AchievementsEnabled = cfg.Bind("Achievements", "Enabled", true,
            "Track and announce achievements. Server-side setting.");
        AnnounceInChat = cfg.Bind("Achievements", "AnnounceInChat", true,
            "Show Skald's public announcements in game (achievements, deaths, raids, streaks). Server-side setting. Players need the mod to see them.");

        // The ConfigDescription overload is used wherever a range is attached, because the
        // plain-string overload has no place for one.
        BannerSeconds = cfg.Bind("Banners", "Seconds", 4f,
            new ConfigDescription("How long Skald's centre-screen banners stay on screen, in seconds. 4 is the game's own. "
                + "Server-side setting: players see what the server says.",
                new AcceptableValueRange<float>(2f, 30f)));
        // The key is "AlsoInChat" under "Banners", so the field name and the file name differ.
        BannersInChat = cfg.Bind("Banners", "AlsoInChat", true,
            "Also write each banner into chat, which opens the chat window for a moment. "
                + "Off: banners are banner-only, and an achievement's description goes under its title on screen instead. Server-side setting.");

        // 10 seconds by default. The ceiling of 1800 seconds is half an hour.
        JoinDelaySeconds = cfg.Bind("Announcements", "JoinDelaySeconds", 10f,
            new ConfigDescription("How long after a player connects their \"join\" announcements wait, so they arrive once the player can see the screen "
                + "rather than during loading. An announcement's own \"delay\" overrides this. Server-side setting.",
                new AcceptableValueRange<float>(0f, 1800f)));
        // 90 seconds by default, nine times the ordinary join delay.
        FirstJoinDelaySeconds = cfg.Bind("Announcements", "FirstJoinDelaySeconds", 90f,
            new ConfigDescription("The same for \"firstjoin\": a new player sits through the intro and the Valkyrie's ride first, so a welcome sent at once is easily missed. "
                + "An announcement's own \"delay\" overrides this. Server-side setting.",
                new AcceptableValueRange<float>(0f, 1800f)));

        // Default "Skald". Any string is accepted, including an empty one.
        AnnouncerName = cfg.Bind("Achievements", "AnnouncerName", "Skald",
            "Name shown in front of Skald's chat lines. Server-side setting.");
        CountLifetimeStats = cfg.Bind("Achievements", "CountLifetimeStats", false,
            "False (default): a player's stats are baselined when Skald first sees them, so "
                + "achievements measure progress on THIS server only. True: count their whole "
                + "character lifetime, which will instantly unlock a lot for anyone with an "
                + "established character.");
        // Held between 5 and 300 seconds.
        ReportIntervalSeconds = cfg.Bind("Achievements", "ReportIntervalSeconds", 30f,
            new ConfigDescription("How often a client reports its stats to the server.",
                new AcceptableValueRange<float>(5f, 300f)));
        // No range is attached, unlike ReportIntervalSeconds above.
        StartupGraceSeconds = cfg.Bind("Achievements", "StartupGraceSeconds", 30f,
            "Announcements are suppressed for this long after the server starts, so loading an existing "
                + "world does not spam every already-earned milestone.");
        FirstToReach = cfg.Bind("Achievements", "FirstToReachBiomes", true,
            "Call out the first player on the server to reach each biome.");

        // "Enabled" is also a key in the General, Achievements and Watchdog sections. Only the
        // section string tells them apart, so that string must not change on its own.
        DeathAnnouncements = cfg.Bind("Deaths", "Enabled", true,
            "Announce deaths, with the cause and whatever did it. Read by both halves: a client with this off reports nothing.");
        DeathsToDiscord = cfg.Bind("Deaths", "AlsoPostToDiscord", false,
            "Also send death announcements to the webhook. Server-side setting.");
        NemesisEnabled = cfg.Bind("Deaths", "Nemesis", true,
            "When the same kind of creature (or the same player) keeps killing someone, it becomes their nemesis. Killing one afterwards settles it.");
        // Default 3, so the third death to the same killer makes the nemesis.
        NemesisThreshold = cfg.Bind("Deaths", "NemesisThreshold", 3,
            new ConfigDescription("Deaths to the same killer before it becomes a nemesis.", new AcceptableValueRange<int>(2, 20)));
        StreaksEnabled = cfg.Bind("Deaths", "SurvivalStreaks", true,
            "Announce in-game days survived without dying, at 5, 10, 20, 30, 50, 75 and 100.");
        // In-game days, default 3, with no range.
        StreakEndMentionDays = cfg.Bind("Deaths", "StreakEndMentionDays", 3,
            "When someone dies with a streak at least this long, the death message says so.");

        ChatCommands = cfg.Bind("Social", "ChatCommands", true,
            "Enable !skald, !deaths, !top and !recap. Read by both halves.");
        // No modifier keys, so F10 alone opens the panel.
        PanelKey = cfg.Bind("Social", "PanelKey", new KeyboardShortcut(UnityEngine.KeyCode.F10),
            "Key that opens Skald's panel from anywhere. Client-side setting.");
        WhileYouWereAway = cfg.Bind("Social", "WhileYouWereAway", true,
            "Privately tell an arriving player what they missed: bosses, what others earned, how many died, and whether their streak survived.");
        // Default 0.5 hours, which is thirty minutes away.
        CatchupMinHours = cfg.Bind("Social", "WhileYouWereAwayMinHours", 0.5f,
            new ConfigDescription("Hours away before that summary is worth sending.",
                new AcceptableValueRange<float>(0.05f, 720f)));
        ReturnMessages = cfg.Bind("Social", "ReturnMessages", true,
            "Announce players coming back after a long absence.");
        // Default 3 real days.
        ReturnAfterDays = cfg.Bind("Social", "ReturnAfterDays", 3f,
            new ConfigDescription("Real days away that count as a long absence.", new AcceptableValueRange<float>(0.5f, 365f)));

        BossSummaries = cfg.Bind("Events", "BossSummaries", true,
            "When a boss dies, report how long the fight took and who died in it.");
        WorldCensus = cfg.Bind("Events", "WorldCensus", true,
            "Periodically count what the world is made of, so growth can be blamed on something specific. "
                + "The count is spread over many frames.");
        // Default 6 hours, so a server with players online all day counts four times.
        CensusIntervalHours = cfg.Bind("Events", "CensusIntervalHours", 6f,
            new ConfigDescription("Hours between counts. A count only runs while someone is online.", new AcceptableValueRange<float>(0.25f, 168f)));
        RaidAnnouncements = cfg.Bind("Events", "RaidAnnouncements", true,
            "Announce raids to everyone, naming whose base is under attack, and report the casualties when they end.");

        WatchdogEnabled = cfg.Bind("Watchdog", "Enabled", true,
            "Monitor server performance. Server-side setting.");
        // Held between 1 and 120 seconds.
        SampleIntervalSeconds = cfg.Bind("Watchdog", "SampleIntervalSeconds", 10f,
            new ConfigDescription("Seconds per metrics sample.", new AcceptableValueRange<float>(1f, 120f)));
        // In milliseconds: 50 ms a frame is 20 frames a second.
        FrameWarnMs = cfg.Bind("Watchdog", "FrameWarnMs", 50f,
            "Average frame time over a sample above this is a warning. The dedicated server normally sits far below this.");
        // 120 ms a frame is about 8.3 frames a second.
        FrameCriticalMs = cfg.Bind("Watchdog", "FrameCriticalMs", 120f,
            "Average frame time over a sample above this is critical.");
        // Range 1 to 20. At 1, every bad sample alerts.
        SustainedSamples = cfg.Bind("Watchdog", "SustainedSamples", 3,
            new ConfigDescription("Consecutive bad samples before alerting. Stops a single hitch from paging you.",
                new AcceptableValueRange<int>(1, 20)));
        // 2800 MB by default, 600 MB below the critical default.
        MemoryWarnMb = cfg.Bind("Watchdog", "MemoryWarnMb", 2800,
            "Process memory warning threshold. Tuned for a 4 GB box.");
        MemoryCriticalMb = cfg.Bind("Watchdog", "MemoryCriticalMb", 3400,
            "Process memory critical threshold. Tuned for a 4 GB box.");
        // An int, so the largest threshold it can hold is int.MaxValue.
        ObjectAlertCount = cfg.Bind("Watchdog", "ObjectAlertCount", 0,
            "Optional: alert once the world holds more than this many networked objects. 0 (default) never alerts. "
                + "The count only ever goes up - every area explored adds its trees, rocks and bushes for good - so Skald tracks it and reports its growth rather than warning about it.");
        // Seconds as a float, with no range attached.
        SaveWarnSeconds = cfg.Bind("Watchdog", "SaveWarnSeconds", 5f,
            "Warn when a world save blocks for longer than this.");
        // Default 15 minutes between repeats of the same alert.
        AlertCooldownMinutes = cfg.Bind("Watchdog", "AlertCooldownMinutes", 15f,
            new ConfigDescription("Minimum gap between repeats of the same alert.", new AcceptableValueRange<float>(0f, 1440f)));

        DiscordWebhookUrl = cfg.Bind("Discord", "WebhookUrl", "",
            "Discord webhook URL. Empty (default) means nothing is ever sent anywhere. Paste your own webhook here to switch Discord on.");
        // Default false, so a webhook alone posts none of these until this is turned on.
        DiscordAnnounceAchievements = cfg.Bind("Discord", "AnnounceAchievements", false,
            "Also post achievement unlocks and boss summaries to the webhook.");
        RaidsToDiscord = cfg.Bind("Discord", "AnnounceRaids", false,
            "Also post raid start and end to the webhook.");
        WeeklyRecap = cfg.Bind("Discord", "WeeklyRecap", true,
            "Post a weekly summary to the webhook: hours, deaths, achievements, bosses, and server health with a capacity forecast.");
        // Default Sunday. BepInEx stores the enum by name in the file.
        RecapDay = cfg.Bind("Discord", "RecapDay", System.DayOfWeek.Sunday,
            "Day of the week the recap posts, in the server's local time.");
        LiveStatus = cfg.Bind("Discord", "LiveStatus", true,
            "Keep one Discord message up to date with who is online and how the server is doing, edited in place rather than reposted. Pin it once. Needs a webhook.");
        // Default 120 seconds, which is two minutes.
        LiveStatusIntervalSeconds = cfg.Bind("Discord", "LiveStatusIntervalSeconds", 120,
            new ConfigDescription("Seconds between status updates.", new AcceptableValueRange<int>(30, 3600)));
        StatusWebhookUrl = cfg.Bind("Discord", "StatusWebhookUrl", "",
            "Optional separate webhook for the status message, e.g. for a #server-status channel. Empty uses WebhookUrl.");
        StatusServerName = cfg.Bind("Discord", "StatusServerName", "",
            "Name shown on the status message. Empty uses the server's own name.");
        DeathLog = cfg.Bind("Discord", "DeathLog", false,
            "Keep one message up to date with the most recent deaths, instead of a post per death. Needs a webhook.");
        // Default 10, inside the 3 to 25 range.
        DeathLogSize = cfg.Bind("Discord", "DeathLogSize", 10,
            new ConfigDescription("How many deaths the log shows.", new AcceptableValueRange<int>(3, 25)));
        DeathLogWebhookUrl = cfg.Bind("Discord", "DeathLogWebhookUrl", "",
            "Optional webhook of its own, e.g. a #deaths channel. Empty uses WebhookUrl.");
        WorldReport = cfg.Bind("Discord", "WorldReport", false,
            "Keep one message up to date with what the world is made of, its busiest areas and how fast it is growing. Redrawn after each census.");
        WorldReportWebhookUrl = cfg.Bind("Discord", "WorldReportWebhookUrl", "",
            "Optional webhook of its own for the world report. Empty uses WebhookUrl.");
        Leaderboard = cfg.Bind("Discord", "Leaderboard", false,
            "Keep one message up to date with the standings: achievements, hours, deaths and streaks.");
        // Default 15 minutes.
        LeaderboardIntervalMinutes = cfg.Bind("Discord", "LeaderboardIntervalMinutes", 15,
            new ConfigDescription("Minutes between leaderboard updates.", new AcceptableValueRange<int>(1, 1440)));
        LeaderboardWebhookUrl = cfg.Bind("Discord", "LeaderboardWebhookUrl", "",
            "Optional webhook of its own for the leaderboard. Empty uses WebhookUrl.");
        // Bound last, though declared beside RecapDay. Each entry is looked up by section and key,
        // so the order of Bind calls does not affect what is read.
        RecapHour = cfg.Bind("Discord", "RecapHour", 18,
            new ConfigDescription("Hour (0-23) the recap posts, in the server's local time. If the server is down then, it posts when it next starts.",
                new AcceptableValueRange<int>(0, 23)));
    }
}
