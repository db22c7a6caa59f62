using RoR2;
using RoR2.Projectile;

namespace DpsMeter.Tracking
{
    /// <summary>
    /// Byte-backed, with values following declaration order, so inserting a member renumbers every
    /// member after it.
    /// </summary>
    public enum SourceKind : byte
    {
        Unattributed, Skill, Proc, Dot, Equipment, Hazard,
        Minion,      // damage dealt by the player's summons
        GenericItem,
        Item,
        Attacker,
        Projectile,
        ItemBlast
    }

    // Where an outgoing hit is credited: any mob, or the active teleporter boss.
    public enum DamageScope { Mobs, TeleporterBoss }
    public enum ViewMode { Mobs, Boss, Taken }

    // One incoming damage event.
    public struct IncomingEvent
    {
        public uint Id;
        public float Time;
        public int AttackerBody;
        public int SourceKey;
        public float Damage;
        public int Count;
        public bool Crit;
    }

    /// <summary>
    /// Values follow declaration order, so inserting a member shifts every member after it.
    /// </summary>
    public enum HazardId
    {
        Generic, Fall, Lava, Environment, Impact, WarpGate,
        CompulsionMeteors,
        NanoBug,
        MimicEscape
    }
}
