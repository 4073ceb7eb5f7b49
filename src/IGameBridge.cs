/*
 * Defines the contract between the director and the game. IGamePlayer and IGameMonster expose what
 * it reads about each side: identity, health, position and Zone. IGameBridge carries its actions,
 * from empowering, healing and retargeting monsters and granting ore to telegraphed leaps and
 * losing the run. Each Try method reports through its out point whether a place was found, and the
 * Can, Needs and Has methods are queries asked before acting.
 */
namespace Vendetta
{
    /// <summary>Where someone stands.</summary>
    public enum Zone { Outside, Courtyard, Wall, Mine }

    /// <summary>What a leap is aimed at.</summary>
    public enum LeapGoal { Dwarf, King, Mine }

    /// <summary>
    /// Ids differ in type: a player's Id is a string, a monster's an int.
    /// </summary>
    public interface IGamePlayer
    {
        string Id { get; }
        string Name { get; }
        bool IsDowned { get; }
        float MaxHealth { get; }
        Vec3 Position { get; }
        Zone Zone { get; }
    }

    public interface IGameMonster
    {
        int Id { get; }
        string TypeName { get; }
        bool IsAlive { get; }
        bool IsBoss { get; }
        float MaxHealth { get; }
        Vec3 Position { get; }
        Zone Zone { get; }
    }

    /// <summary>Every effect the director has on the game.</summary>
    public interface IGameBridge
    {
        bool IsHost { get; }
        void Tick(float dt);
        void Empower(IGameMonster monster, float sizeMultiplier, float healthMultiplier);
        void GrantOre(IGamePlayer player, int amount);
        void ForceTarget(IGameMonster monster, IGamePlayer player);
        void HuntKing(IGameMonster monster);
        void Guard(IGameMonster monster, Vec3 point, bool fight);
        void ReleaseTarget(IGameMonster monster);
        void SetAttackInterval(IGameMonster monster, float seconds);
        void Heal(IGameMonster monster, float amount);
        bool CanHit(IGameMonster monster, IGamePlayer player);
        bool CanWalkTo(IGameMonster monster, Vec3 point);
        bool NeedsLeap(IGameMonster monster, IGamePlayer target);
        bool NeedsLeapTo(IGameMonster monster, Vec3 point);
        bool HasReached(IGameMonster monster, Vec3 point);
        bool TryFindWallPoint(IGameMonster monster, out Vec3 point);
        bool TryFindKing(out Vec3 position);
        bool TryFindLanding(IGameMonster monster, Vec3 near, out Vec3 point);
        bool TryFindMineEntrance(out Vec3 point);
        void PlayTelegraph(IGameMonster monster, float seconds);
        void CancelTelegraph(IGameMonster monster);
        bool Leap(IGameMonster monster, Vec3 destination);
        /// <summary>
        /// Leap returns once it is started, and callers poll IsLeaping until the leap is over, as
        /// the host does.
        /// </summary>
        bool IsLeaping(IGameMonster monster);
        void LoseRun();
    }
}
