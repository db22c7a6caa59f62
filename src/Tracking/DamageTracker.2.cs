using RoR2;
using UnityEngine;

namespace DpsMeter.Tracking
{
    /// <summary>
    /// The values are used as scope indexes 0 and 1, both on the wire and in PlayerView.Scopes.
    /// </summary>
    public enum DamageScope { Mobs, TeleporterBoss }

    /// <summary>
    /// One incoming hit, kept for the display of damage taken.
    /// </summary>
    public struct IncomingEvent
    {
        /// <summary>
        /// Serialized field by field in MeterSnapshotMessage. A new field needs a Protocol bump
        /// there.
        /// </summary>
        public uint Id;
        public float Time;
        public int AttackerBody;
        public int SourceKey;
        public float Damage;
        public int Count;
        public bool Crit;
    }

    /// <summary>Coarse class for a damage source.</summary>
    public enum SourceKind : byte
    {
        Unattributed,
        Skill,
        Proc,
        Dot,
        Equipment,
        Hazard,
        Minion,
        GenericItem,
        Item,
        Attacker,
        Projectile,
        ItemBlast
    }

    public enum ViewMode
    {
        Mobs,
        Boss,
        Taken
    }
}
