// Plain stand-in for the game's world: global keys, the day and night from the world clock, the
// biome at a position (rings around the centre), random events such as raids, and the components
// that mark what an object in the world is.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZoneSystem
{
    public static ZoneSystem instance;
    public readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public List<string> GetGlobalKeys() => m_globalKeys.ToList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GlobalKeyAdd(string keyStr, bool canSaveToServerOptionKeys = true)
    {
        m_globalKeys.Add(keyStr);
    }
}

/// <summary>Day and night from the world clock: a day is m_dayLengthSec long, light from a quarter to three quarters.</summary>
public class EnvMan
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800;

    private double Fraction() => ZNet.instance.GetTimeSeconds() % m_dayLengthSec / m_dayLengthSec;

    public int GetDay() => (int)(ZNet.instance.GetTimeSeconds() / m_dayLengthSec);

    public static bool IsDay()
    {
        double f = instance.Fraction();
        return f >= 0.25 && f < 0.75;
    }
}

public class Heightmap
{
    public enum Biome
    {
        None, Meadows, Swamp, Mountain, BlackForest, Plains, AshLands, DeepNorth, Ocean, Mistlands,
    }
}

/// <summary>The biome of a place: rings around the world's centre, with the far north and south cut off.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;

    public sealed class BiomeSector
    {
        public BiomeKind BiomeType;
    }

    public sealed class BiomeKind
    {
        public Heightmap.Biome Biome;
    }

    /// <summary>The world here has no sectors of its own, so callers use GetBiome.</summary>
    public BiomeSector GetBiomeSector(Vector3 pos, bool detailed) => null;

    public Heightmap.Biome GetBiome(Vector3 pos)
    {
        if (pos.z > 7000f) return Heightmap.Biome.DeepNorth;
        if (pos.z < -7000f) return Heightmap.Biome.AshLands;
        float r = (float)Math.Sqrt(pos.x * pos.x + pos.z * pos.z);
        if (r < 1000f) return Heightmap.Biome.Meadows;
        if (r < 2000f) return Heightmap.Biome.BlackForest;
        if (r < 3000f) return Heightmap.Biome.Swamp;
        if (r < 4000f) return Heightmap.Biome.Mountain;
        if (r < 5000f) return Heightmap.Biome.Plains;
        if (r < 6000f) return Heightmap.Biome.Mistlands;
        return Heightmap.Biome.Ocean;
    }
}

public class RandomEvent
{
    public string m_name = "";
}

public class RandEventSystem
{
    public static RandEventSystem instance;
    public RandomEvent m_activeEvent;

    /// <summary>The game starts an event with one, and ends it with null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        m_activeEvent = ev;
    }
}

// What an object in the world is, by the component it carries.
public class TombStone : MonoBehaviour { }
public class ItemDrop : MonoBehaviour { }
public class Container : MonoBehaviour { }
public class Piece : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
