/*
 * Announces raid events as the game starts and ends them, using a Harmony postfix on
 * RandEventSystem.SetRandomEvent. One open raid is tracked in static fields: its name, position,
 * start time and the player nearest to it. A non-null event first closes any open raid, then
 * starts a new one. A null event closes the open raid with a summary of deaths near its position
 * since it began. Nothing happens unless this is the server and raid announcements are enabled,
 * and exceptions are logged as warnings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Skald.Server
{
    // Raid events: announced when the game starts one, and closed with a casualty summary when
    // it ends or is replaced.
    //
    // Watching RandEventSystem.SetRandomEvent: the game calls it when an event begins and with
    // null when it ends, so there is no polling.
    [HarmonyLib.HarmonyPatch(typeof(RandEventSystem), "SetRandomEvent")]
    internal static class Raids
    {
        /// <summary>
        /// Radius in world units around the event position within which deaths count as raid
        /// casualties.
        /// </summary>
        private const float CasualtyRadius = 150f;
        private const string GenericStart = "Something is coming for {target}'s base.";

        /// <summary>
        /// A raid is open while _active is non-null. Reset clears only this field; the others are
        /// overwritten by the next Start.
        /// </summary>
        private static string _active;
        private static string _target;
        private static Vector3 _pos;
        private static long _started;

        public static void Reset()
        {
            _active = null;
        }

        /// <summary>
        /// Harmony runs this after the original method and binds ev and pos by parameter name.
        /// While announcements are off, every call is ignored, so a raid that is already open stays
        /// open until a later call.
        /// </summary>
        private static void Postfix(RandomEvent ev, Vector3 pos)
        {
            try
            {
                if (!SkaldRuntime.IsServer || !SkaldConfig.RaidAnnouncements.Value)
                {
                    return;
                }
                if (ev == null)
                {
                    // "None" is also what the game sets when a raid is cancelled or completes.
                    if (_active != null) End();
                    return;
                }
                // A raid that is replaced gets its summary before the new one is announced.
                if (_active != null) End();
                // A null event name becomes an empty string. The message lookup is lowercased and
                // falls back to the generic line.
                Start(ev.m_name ?? "", pos);
            }
            catch (Exception e)
            {
                SkaldPlugin.Log.LogWarning("Raid announcement failed: " + e.Message);
            }
        }

        private static void Start(string eventName, Vector3 pos)
        {
            _active = eventName;
            _pos = pos;
            _started = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The nearest player's name may be null. The announcement lines then use "someone" in
            // its place.
            _target = ServerHub.NearestPlayerName(pos);

            string start;
            if (!StartLines.TryGetValue(eventName.ToLowerInvariant(), out start))
            {
                start = GenericStart;
            }
            // Announcements receive the event name as the game gave it, not lowercased.
            Announcements.FireAll("raid", new Occasion { Detail = eventName }, eventName);
            string line = start.Replace("{target}", _target ?? "someone");
            Announcer.Public(line);
            if (SkaldConfig.RaidsToDiscord.Value)
            {
                DiscordNotifier.Alert(AlertLevel.Warning, "Raid", line + " (" + eventName + ")");
            }
        }

        private static void End()
        {
            // Casualties are deaths within CasualtyRadius of the raid position since _started,
            // joined by name into the summary.
            List<string> casualties = ServerHub.DeathsNear(_pos, CasualtyRadius, _started);
            string who = _target ?? "someone";
            string line = casualties.Count == 0
                ? "The raid on " + who + "'s base is over. Everyone lived, somehow."
                : "The raid on " + who + "'s base is over. Casualties: " + casualties.Count +
                  " (" + string.Join(", ", casualties) + ").";
            // The raid is closed before announcing, so if an announcement throws, the same raid is
            // not summarised a second time.
            _active = null;
            Announcer.Public(line);
            if (SkaldConfig.RaidsToDiscord.Value)
            {
                DiscordNotifier.Alert(AlertLevel.Info, "Raid over", line);
            }
        }

        /// <summary>
        /// Keys are lowercase because the lookup lowercases the event name. Each line's {target} is
        /// replaced in Start, and names not listed here use GenericStart.
        /// </summary>
        private static readonly Dictionary<string, string> StartLines = new Dictionary<string, string>
        {
            { "army_eikthyr", "Boar and neck are massing on {target}'s base. Eikthyr sent them." },
            { "army_theelder", "The forest itself is walking toward {target}'s base." },
            { "army_bonemass", "Something rotten is marching on {target}'s base." },
            { "army_moder", "Drakes are circling {target}'s base. Bring a bow." },
            { "army_goblin", "Fulings are marching on {target}'s base, torches lit." },
            { "foresttrolls", "The ground is shaking near {target}'s base. Trolls." },
            { "skeletons", "The dead are clawing out of the ground near {target}'s base." },
            { "blobs", "Something wet and hungry is oozing toward {target}'s base." },
            { "wolves", "Wolves are circling {target}'s base. They smell supper." },
            { "surtlings", "Fire is falling on {target}'s base." },
            { "bats", "Bats are pouring out of the dark over {target}'s base." },
            { "army_seekers", "Seekers are swarming {target}'s base." },
            { "army_charred", "The Charred are marching on {target}'s base." },
        };
    }
}
