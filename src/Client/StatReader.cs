using System;
using System.Reflection;

namespace Skald.Client
{
    /// <summary>
    /// Reads the player's own statistics from their profile through
    /// PlayerProfile.GetStat.
    ///
    /// The method is found by reflection, so that both the form taking only the
    /// stat and the form that also takes a difficulty tier can be used. If
    /// neither is found, a warning is logged and every read returns zero.
    /// </summary>
    internal static class StatReader
    {
        private static bool _resolved;
        private static MethodInfo _getStat;
        /// <summary>
        /// Null means the one-argument GetStat is in use.
        /// </summary>
        private static object _difficulty;      // the argument, when GetStat takes one

        public static bool Available
        {
            get
            {
                Resolve();
                return _getStat != null;
            }
        }

        public static float Get(PlayerProfile profile, PlayerStatType stat)
        {
            Resolve();
            // A missing method or profile reads as zero, and so does a failing call.
            if (_getStat == null || profile == null) return 0;

            try
            {
                object[] args = _difficulty != null
                    ? new object[] { stat, _difficulty }
                    : new object[] { stat };
                // Any of the allowed number types becomes a float, so large long or double values
                // lose precision.
                return Convert.ToSingle(_getStat.Invoke(profile, args));
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Find a GetStat that returns a number and takes a stat type first,
        /// optionally followed by a difficulty enum.
        /// </summary>
        private static void Resolve()
        {
            if (_resolved) return;
            // Marked resolved before the search, so a failure is not retried and the warning is
            // logged once.
            _resolved = true;

            try
            {
                MethodInfo[] methods = typeof(PlayerProfile).GetMethods(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                foreach (MethodInfo m in methods)
                {
                    if (m.Name != "GetStat") continue;
                    if (!IsNumber(m.ReturnType)) continue;

                    ParameterInfo[] p = m.GetParameters();
                    if (p.Length == 0) continue;
                    if (p[0].ParameterType != typeof(PlayerStatType)) continue;

                    if (p.Length == 1)
                    {
                        _getStat = m;
                        _difficulty = null;
                        // The one-argument form is preferred, and stops the search.
                        break;
                    }
                    if (p.Length == 2 && p[1].ParameterType.IsEnum)
                    {
                        // The difficulty tier: ask for the raw stats.
                        object value = RawStats(p[1].ParameterType);
                        // A tier enum with neither name is passed over, and the search goes on to
                        // later overloads.
                        if (value == null) continue;

                        // No break: a later two-argument match replaces this one, while a later
                        // one-argument match still wins.
                        _getStat = m;
                        _difficulty = value;
                    }
                }
            }
            catch (Exception)
            {
                _getStat = null;
            }

            if (_getStat == null)
            {
                SkaldPlugin.Log.LogWarning(
                    "This Valheim build reads player stats in a way Skald doesn't know yet. Stat achievements are paused for this player; everything else works. An update to Skald will fix it.");
                return;
            }

            SkaldPlugin.Log.LogInfo("Reading player stats with " + Describe(_getStat) + ".");
        }

        private static object RawStats(Type difficultyType)
        {
            // RawStats is tried before Any.
            foreach (string name in new[] { "RawStats", "Any" })
            {
                if (Enum.IsDefined(difficultyType, name)) return Enum.Parse(difficultyType, name);
            }
            return null;
        }

        private static bool IsNumber(Type type)
        {
            return type == typeof(float) || type == typeof(double)
                || type == typeof(int) || type == typeof(long);
        }

        private static string Describe(MethodInfo method)
        {
            ParameterInfo[] p = method.GetParameters();
            string[] names = new string[p.Length];
            for (int i = 0; i < p.Length; i++) names[i] = p[i].ParameterType.Name;
            return "GetStat(" + string.Join(", ", names) + ")"
                + (_difficulty != null ? ", " + _difficulty : "");
        }
    }
}
