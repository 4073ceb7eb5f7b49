/*
 * Wraps a live game component and reads its state by reflection, using member names held in
 * GameNames, with a fallback value whenever a member can't be read. Player and monster handles
 * each report health, position and a Zone, which StonewardsBridge.ZoneOf works out from that
 * position. A destroyed component fails Unity's bool test, so Name, IsDowned, Position, TypeName
 * and IsAlive return fallbacks such as "?", a zero vector, downed or not alive.
 */
using UnityEngine;

namespace Vendetta.Game
{
    /// <summary>Reflection handle over a live co-op player component.</summary>
    public class PlayerHandle : IGamePlayer
    {
        public PlayerHandle(Component c) { C = c; }

        public string Id
        {
            get
            {
                var v = Reflect.Get(C, GameNames.PlayerSteamId);
                // Without a readable Steam id, the display name serves as the id.
                return v == null ? Name : v.ToString();
            }
        }

        public string Name
        {
            get
            {
                var v = Reflect.Get(C, GameNames.PlayerName);
                // An empty name counts as missing, so the GameObject's own name is used instead.
                if (v != null && v.ToString().Length > 0) return v.ToString();
                return C ? C.gameObject.name : "?";
            }
        }

        public bool IsDowned
        {
            get
            {
                if (!C) return true;
                // The explicit downed flag wins when the member exists. Otherwise health at or
                // below zero counts as downed, and a missing health member reads as 1, which means
                // not downed.
                if (Reflect.Has(C, GameNames.PlayerIsDowned))
                    return Reflect.GetBool(C, GameNames.PlayerIsDowned, false);
                return Reflect.GetFloat(C, GameNames.PlayerHealth, 1f) <= 0f;
            }
        }

        public float MaxHealth
        {
            get { return Reflect.GetFloat(C, GameNames.PlayerMaxHealth, 100f); }
        }

        public Vec3 Position
        {
            get
            {
                if (!C) return default(Vec3);
                return StonewardsBridge.ToVec(C.transform.position);
            }
        }

        public Zone Zone
        {
            get { return StonewardsBridge.ZoneOf(Position); }
        }

        public float Health
        {
            // Unlike the fallback in IsDowned, a missing health member reads as 0 here.
            get { return Reflect.GetFloat(C, GameNames.PlayerHealth, 0f); }
        }

        public bool IsBlocking
        {
            get { return Reflect.GetBool(C, GameNames.PlayerIsBlocking, false); }
        }

        public bool IsLocal
        {
            get { return Reflect.GetBool(C, GameNames.PlayerIsLocal, false); }
        }

        public readonly Component C;
    }


    /// <summary>Reflection handle over a live co-op monster component.</summary>
    public class MonsterHandle : IGameMonster
    {
        public readonly Component C;
        private readonly int _id;

        public float Health
        {
            get { return Reflect.GetFloat(C, GameNames.MonsterHealth, 0f); }
        }

        public MonsterHandle(Component c)
        {
            C = c;
            // The instance id is taken once, at construction, so Id stays stable after the
            // component is destroyed and matches the keys the bridge uses for its handle and stuck
            // tables. c must be non-null for this call.
            _id = c.GetInstanceID();
        }

        public int Id
        {
            get { return _id; }
        }

        public string TypeName
        {
            get
            {
                // When no type id member is readable, the component's class name stands in.
                var t = C ? Reflect.Get(C, GameNames.MonsterTypeId) : null;
                if (t == null)
                    return C ? C.GetType().Name : "?";
                return t.ToString();
            }
        }

        public bool IsAlive
        {
            get
            {
                if (!C) return false;
                // A dead flag wins when present. Otherwise a missing health member reads as 1,
                // which means alive.
                if (Reflect.Has(C, GameNames.MonsterIsDead))
                    return !Reflect.GetBool(C, GameNames.MonsterIsDead, false);
                return Reflect.GetFloat(C, GameNames.MonsterHealth, 1f) > 0f;
            }
        }

        public float MaxHealth
        {
            get { return Reflect.GetFloat(C, GameNames.MonsterMaxHealth, 100f); }
        }

        public bool IsBoss
        {
            get { return Reflect.GetBool(C, GameNames.MonsterIsBoss, false); }
        }

        public Vec3 Position
        {
            get
            {
                if (!C) return default(Vec3);
                return StonewardsBridge.ToVec(C.transform.position);
            }
        }

        public Zone Zone
        {
            get { return StonewardsBridge.ZoneOf(Position); }
        }
    }
}
