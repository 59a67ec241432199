// Plain stand-in for the game's characters: hits, creatures and players that take them and die,
// the local player's profile with its stats, creature AI's age, and the game object holding the
// profile.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public enum HitType : byte
    {
        Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Smoke, Water,
        EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult,
        CinderFire, AshlandsOcean, Lava, Incinerator, Drawbridge,
    }

    public HitType m_hitType;
    public float m_damage = 1000f;
    public ZDOID m_attacker = ZDOID.None;
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public bool m_boss;
    public float m_health = 100f;
    // The hit that did it, read by name by the plugin.
    private HitData m_lastHit;
    protected bool m_dead;

    public virtual string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    public bool IsBoss() => m_boss;
    public ZDOID GetZDOID() => GetComponent<ZNetView>()?.m_zdo?.m_uid ?? ZDOID.None;
    public bool IsDead() => m_dead;

    /// <summary>Takes a hit; at no health left the character dies with that hit as its last.</summary>
    public void Damage(HitData hit)
    {
        if (m_dead) return;
        m_lastHit = hit;
        m_health -= hit.m_damage;
        if (m_health > 0f) return;
        m_dead = true;
        OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        var view = GetComponent<ZNetView>();
        if (view?.m_zdo != null)
        {
            ZNetScene.instance?.RemoveInstance(view.m_zdo.m_uid);
            ZDOMan.instance?.DestroyZDO(view.m_zdo);
        }
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    public long m_playerID;
    public string m_playerName = "";

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public override string GetHoverName() => m_playerName;

    /// <summary>Respawns: a player who died stands up again with full health.</summary>
    public void Respawn()
    {
        m_health = 100f;
        m_dead = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        Game.instance?.GetPlayerProfile()?.IncrementStat(PlayerStatType.Deaths);
    }

    /// <summary>Whether the player acts on input this frame: not while a menu, the map or chat is up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        return !IsDead() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen() && !TextInput.IsVisible();
    }
}

public enum PlayerStatType
{
    Deaths, CraftsOrUpgrades, Builds, Jumps, Cheats, EnemyHits, EnemyKills, EnemyKillsLastHits,
    PlayerHits, PlayerKills, HitsTakenEnemies, ItemsPickedUp, Crafts, Upgrades, PortalsUsed,
    DistanceTraveled, DistanceWalk, DistanceRun, DistanceSail, DistanceAir, TimeInBase,
    TimeOutOfBase, Sleep, ItemStandUses, ArmorStandUses, WorldLoads, TreeChops, Tree, MineHits,
    Mines, CreatureTamed, FoodEaten, SkeletonSummons, ArrowsShot, TombstonesOpenedOwn,
    TombstonesFit, BossKills, BossLastHits, TimeSinceDeath, LastTime,
}

public class PlayerProfile
{
    private readonly long _playerID;
    private readonly string _name;
    private readonly Dictionary<PlayerStatType, float> _stats = new Dictionary<PlayerStatType, float>();

    public PlayerProfile(long playerID, string name)
    {
        _playerID = playerID;
        _name = name;
    }

    public long GetPlayerID() => _playerID;
    public string GetName() => _name;
    public float GetStat(PlayerStatType stat) => _stats.TryGetValue(stat, out var v) ? v : 0f;
    public void SetStat(PlayerStatType stat, float value) => _stats[stat] = value;
    public void IncrementStat(PlayerStatType stat, float amount = 1f) => _stats[stat] = GetStat(stat) + amount;
}

/// <summary>A creature's AI, which knows when it spawned by the world clock.</summary>
public class BaseAI : MonoBehaviour
{
    public double m_spawnTime;

    public TimeSpan GetTimeSinceSpawned() =>
        TimeSpan.FromSeconds(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() - m_spawnTime : 0);
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_profile;

    public PlayerProfile GetPlayerProfile() => m_profile;
}
