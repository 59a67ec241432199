using System.Collections.Generic;
using UnityEngine;

namespace Skald.Server
{
    /// <summary>
    /// How often each sender may ask for each kind of thing, on the engine's clock. A client can
    /// send as fast as it likes; the server answers at the pace these allow and drops the rest.
    /// </summary>
    internal static class Throttle
    {
        private static readonly Dictionary<string, float> Last = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> Tokens = new Dictionary<string, float>();

        /// <summary>One per gap: true, and the gap starts again, when the last one was long enough ago.</summary>
        public static bool Allow(long sender, string bucket, float seconds)
        {
            string key = sender + ":" + bucket;
            float now = Time.realtimeSinceStartup;
            float last;
            if (Last.TryGetValue(key, out last) && now - last < seconds) return false;
            Last[key] = now;
            return true;
        }

        /// <summary>Up to <paramref name="size"/> at once, refilled at <paramref name="perSecond"/> a second.</summary>
        public static bool Burst(long sender, string bucket, int size, float perSecond)
        {
            string key = sender + ":" + bucket;
            float now = Time.realtimeSinceStartup;
            float tokens, last;
            if (Tokens.TryGetValue(key, out tokens) && Last.TryGetValue(key, out last))
                tokens = Mathf.Min(size, tokens + (now - last) * perSecond);
            else tokens = size;
            Last[key] = now;
            if (tokens < 1f)
            {
                Tokens[key] = tokens;
                return false;
            }
            Tokens[key] = tokens - 1f;
            return true;
        }

        public static void Reset()
        {
            Last.Clear();
            Tokens.Clear();
        }
    }
}
