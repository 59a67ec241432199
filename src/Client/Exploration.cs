using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace Skald.Client
{
    /// <summary>
    /// The local character's exploration as a number: the share of the world whose map cells
    /// are marked explored, read from the minimap's explored flags rather than its fog texture.
    /// </summary>
    internal static class Exploration
    {
        private static float _last = -1f;
        // The map walk shares a frame with the game; recounting once a minute bounds its cost
        // and how stale the number is.
        private const float RecountSeconds = 60f;
        private static float _nextCount;
        private static AccessTools.FieldRef<Minimap, BitArray> _explored;

        /// <summary>The local character's exploration, 0-100, once a character has actually
        /// loaded its map. -1 means nothing to read yet: the title screen, the join handshake,
        /// or a map that has not loaded.</summary>
        public static float Percent()
        {
            // Between recounts the cached figure is returned, including -1 when nothing has been
            // measured yet.
            if (Time.realtimeSinceStartup < _nextCount) return _last;
            // The next recount is scheduled before measuring, so a failing read is not retried
            // every frame.
            _nextCount = Time.realtimeSinceStartup + RecountSeconds;

            try
            {
                var mm = Minimap.instance;
                // m_explored is null until the map has loaded; report nothing rather than 0.
                if (mm == null) return _last;
                if (_explored == null) _explored = AccessTools.FieldRefAccess<Minimap, BitArray>("m_explored");
                var flags = _explored(mm);
                if (flags == null) return _last;
                // The radius of 10000 is measured in the same world units as the pixel size, so
                // reach is in map cells.
                _last = Measure(flags, mm.m_textureSize, mm.m_pixelSize, 10000f);
            }
            catch (Exception e) { SkaldPlugin.Log.LogDebug("Could not measure exploration: " + e.Message); }
            return _last;
        }

        /// <summary>A different character may load between two logins; the last figure from the
        /// previous one must not answer for it.</summary>
        public static void Reset()
        {
            _nextCount = 0f;
            _last = -1f;
        }

        /// <summary>
        /// The share of map cells inside the world's radius whose explored flag is set, 0-100,
        /// or -1 when there is nothing to measure.
        ///
        /// Counted in closed form: for each column, the rows inside the radius are one unbroken
        /// run, so only its two ends are computed, then the run's flags are counted.
        /// </summary>
        public static float Measure(BitArray explored, int size, float pixelSize, float worldRadius)
        {
            // A flag array shorter than the grid would index out of range, so it counts as nothing
            // to measure.
            if (explored == null || size <= 0 || pixelSize <= 0f || explored.Length < size * size) return -1f;

            // Copied once into words rather than read one bit at a time.
            var words = new int[(explored.Length + 31) / 32];
            explored.CopyTo(words, 0);

            // Cell centres sit at index plus one half, hence the half-cell shifts below.
            float center = size / 2f;
            float reach = worldRadius / pixelSize;
            long total = 0, found = 0;

            for (int x = 0; x < size; x++)
            {
                float dx = x + 0.5f - center;
                if (Mathf.Abs(dx) > reach) continue;
                float half = Mathf.Sqrt(reach * reach - dx * dx);
                // The run's ends are the first and last cells whose centres fall within the
                // circle, clamped to the grid.
                int from = Mathf.Max(0, Mathf.CeilToInt(center - half - 0.5f));
                int to = Mathf.Min(size - 1, Mathf.FloorToInt(center + half - 0.5f));
                if (to < from) continue;

                total += to - from + 1;
                // One contiguous run per column, counted a word at a time.
                found += CountBits(words, (long)x * size + from, (long)x * size + to);
            }

            return total <= 0 ? -1f : (float)(found * 100.0 / total);
        }

        private static int CountBits(int[] words, long from, long to)
        {
            int count = 0;
            long i = from;
            // Bit by bit up to the first word boundary, whole words after, and bit by bit again
            // for the remainder.
            while (i <= to && (i & 31) != 0)
            {
                // BitArray.CopyTo packs bit n into word n over thirty-two at bit n modulo
                // thirty-two, which these shifts follow.
                if ((words[i >> 5] & (1 << (int)(i & 31))) != 0) count++;
                i++;
            }
            // Whole words are taken only when all thirty-two bits lie within the run.
            for (; i + 31 <= to; i += 32) count += PopCount((uint)words[i >> 5]);
            for (; i <= to; i++) if ((words[i >> 5] & (1 << (int)(i & 31))) != 0) count++;
            return count;
        }

        // Hacker's Delight population count.
        private static int PopCount(uint v)
        {
            v = v - ((v >> 1) & 0x55555555u);
            v = (v & 0x33333333u) + ((v >> 2) & 0x33333333u);
            return (int)(((v + (v >> 4)) & 0x0F0F0F0Fu) * 0x01010101u >> 24);
        }
    }
}
