using System.Collections.Generic;
using System.Globalization;

namespace Skald.Server
{
    /// <summary>One finished count of the world: by category, by prefab, and where it is busiest.</summary>
    internal sealed class CensusSnapshot
    {
        public long Time;
        public long Total;
        public readonly Dictionary<string, int> Categories = new Dictionary<string, int>();
        public readonly Dictionary<string, int> Prefabs = new Dictionary<string, int>();
        public readonly List<Hotspot> Hotspots = new List<Hotspot>();
    }

    /// <summary>A busy area: its centre, how much stands there, what most of it is, and who built most of it.</summary>
    internal sealed class Hotspot
    {
        public float X;
        public float Z;
        public int Count;
        public string Category;
        public int CategoryCount;
        public string Builder;

        public string Describe()
        {
            return "around " + Coordinate(X) + ", " + Coordinate(Z) + ": " + WorldCensus.N(Count) + " objects, mostly "
                + Category + " (" + WorldCensus.N(CategoryCount) + ")"
                + (string.IsNullOrEmpty(Builder) ? "" : ", built mostly by " + Builder);
        }

        private static string Coordinate(float v)
        {
            return ((int)System.Math.Round(v)).ToString(CultureInfo.InvariantCulture);
        }
    }
}
