/*
 * Turns a numeric hit type into a plain name for what caused a death, falling back to the number
 * or the enum member's name.
 */
using System;

namespace Skald.Server
{
    /// <summary>The game's hit types as a person would name what killed them.</summary>
    internal static class DeathCauses
    {
        public static string Name(int hitType)
        {
            // An unknown number, from a newer game or a mod, is shown as itself rather than lost.
            if (hitType < 0 || hitType > byte.MaxValue || !Enum.IsDefined(typeof(HitData.HitType), (byte)hitType))
                return hitType.ToString();
            // Every case here is reached only with a value the enum defines.
            switch ((HitData.HitType)(byte)hitType)
            {
                case HitData.HitType.EnemyHit: return "Creatures";
                case HitData.HitType.PlayerHit: return "Other players";
                case HitData.HitType.Fall: return "Falling";
                case HitData.HitType.Drowning: return "Drowning";
                case HitData.HitType.Burning: return "Fire";
                case HitData.HitType.Freezing: return "Cold";
                case HitData.HitType.Poisoned: return "Poison";
                case HitData.HitType.Smoke: return "Smoke";
                case HitData.HitType.Water: return "Water";
                case HitData.HitType.EdgeOfWorld: return "The edge of the world";
                case HitData.HitType.Impact: return "Impact";
                case HitData.HitType.Cart: return "A cart";
                case HitData.HitType.Tree: return "A falling tree";
                case HitData.HitType.Self: return "Their own hand";
                case HitData.HitType.Structural: return "A collapse";
                case HitData.HitType.Turret: return "A turret";
                case HitData.HitType.Boat: return "A ship";
                case HitData.HitType.Stalagtite: return "A stalactite";
                case HitData.HitType.Catapult: return "A catapult";
                case HitData.HitType.CinderFire: return "Cinder fire";
                case HitData.HitType.AshlandsOcean: return "The boiling sea";
                case HitData.HitType.Lava: return "Lava";
                case HitData.HitType.Incinerator: return "The incinerator";
                case HitData.HitType.Drawbridge: return "A drawbridge";
                case HitData.HitType.Undefined: return "Unknown";
                // A defined type without its own case is shown by its enum member name.
                default: return ((HitData.HitType)(byte)hitType).ToString();
            }
        }
    }
}
