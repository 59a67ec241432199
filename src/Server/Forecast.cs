using System;
using System.Collections.Generic;
using System.Globalization;

namespace Skald.Server
{
    /// <summary>
    /// A straight-line forecast over the site's own history samples: how the object count is
    /// rising and how long until its ceiling is reached at that pace.
    ///
    /// Pure arithmetic and deliberately boring: a least-squares fit, no library. It is honest
    /// about what it is, a linear extrapolation, so a world that stops growing shows a
    /// forecast of "no limit in sight" rather than a number that pretends to be one.
    /// </summary>
    internal static class Forecast
    {
        /// <summary>Fewest samples worth calling a trend.</summary>
        public const int MinPoints = 12;
        /// <summary>Shortest time the samples may cover, in days.</summary>
        public const double MinSpanDays = 2.0;

        /// <summary>
        /// Least-squares fit of (unixSec, value) samples, oldest first, against a ceiling.
        /// Days are measured from the first sample so the intercept stays small.
        /// </summary>
        public static ForecastResult Linear(IList<KeyValuePair<long, double>> points, double threshold)
        {
            // DaysUntil starts as infinity, so every early return reads as "not rising" unless
            // Enough is set.
            var result = new ForecastResult { DaysUntil = double.PositiveInfinity };
            if (points == null || points.Count == 0)
                return result;

            long first = points[0].Key;
            long last = points[points.Count - 1].Key;
            result.Latest = points[points.Count - 1].Value;
            // The span is computed from the first and last samples only, so it relies on the
            // points being sorted oldest first.
            result.SpanDays = (last - first) / 86400.0;

            if (points.Count < MinPoints || result.SpanDays < MinSpanDays)
                return result;

            double n = points.Count;
            double sumX = 0, sumY = 0, sumXX = 0, sumXY = 0;
            foreach (var p in points)
            {
                double x = (p.Key - first) / 86400.0;
                double y = p.Value;
                sumX += x;
                sumY += y;
                sumXX += x * x;
                sumXY += x * y;
            }

            double denominator = n * sumXX - sumX * sumX;
            // A near-zero denominator means the sample times are all about the same; the slope
            // would be undefined.
            if (Math.Abs(denominator) < 1e-9)
                return result;

            result.Enough = true;
            // The usual least-squares slope, in objects per day. For example, samples 0, 100 and
            // 200 at days 0, 1 and 2 give a slope of 100.
            result.SlopePerDay = (n * sumXY - sumX * sumY) / denominator;

            // The check uses the latest sample, not the fitted line, so a count already at or past
            // the ceiling reads as 0 days whatever the trend.
            if (result.Latest >= threshold)
                result.DaysUntil = 0;
            else if (result.SlopePerDay > 1e-6)
                result.DaysUntil = (threshold - result.Latest) / result.SlopePerDay;

            return result;
        }

        /// <summary>Objects gained per day, in words.</summary>
        public static string Growth(ForecastResult f)
        {
            if (!f.Enough)
                return "not enough history yet (needs about 2 days of samples)";
            // A slope under 1 object a day, including a falling one, reads as steady.
            if (f.SlopePerDay < 1)
                return "holding steady";
            return "about " + Math.Round(f.SlopePerDay).ToString("N0", CultureInfo.InvariantCulture) + " new objects a day";
        }

        /// <summary>Reached when, in words: "more than 6 months", "about 3 days".</summary>
        public static string Describe(ForecastResult f)
        {
            if (!f.Enough)
                return "not enough history yet (needs about 2 days of samples)";
            if (f.DaysUntil <= 0)
                return "already past it";
            if (double.IsInfinity(f.DaysUntil))
                return "not rising, so no limit in sight";
            // For example, 13.6 days rounds to "about 14 days", and 20 days becomes "about 3
            // weeks"; from 182 days on, only "more than 6 months" is shown.
            if (f.DaysUntil < 14)
                return "about " + Phrases.Plural((int)Math.Round(f.DaysUntil), "day");
            if (f.DaysUntil < 182)
                return "about " + Phrases.Plural((int)Math.Round(f.DaysUntil / 7.0), "week");
            return "more than 6 months";
        }
    }
}
