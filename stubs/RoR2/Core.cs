// Stand-in for the game's (RoR2) value types: indexes, damage flags, proc chains and the like. The
// numbers are this stand-in's own, except where the plug-in reads a raw value (noted below).
using System;

namespace RoR2
{
    public enum BodyIndex { None = -1 }
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2, Lunar = 3, Void = 4 }
    public enum SceneType { Invalid = -1, Menu, Stage, Cutscene, Intermission, UntimedStage }

    /// <summary>The plug-in reads 128 (out of bounds), 131072 (AOE) and 131328 (AOE | 256, the
    /// warp gate) as raw values.</summary>
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        NonLethal = 1,
        BypassArmor = 2,
        Stun1s = 32,
        OutOfBounds = 128,
        BypassOneShotProtection = 256,
        VoidDeath = 65536,
        AOE = 131072,
        Shock5s = 16777216,
    }

    /// <summary>Bit 65536 is read raw by the plug-in as a primary-skill hit.</summary>
    [Flags]
    public enum DamageTypeExtended : uint
    {
        Generic = 0,
        Electrical = 4,
        PrimarySkill = 65536,
    }

    /// <summary>The skill slots in the low four bits, then hazard, DoT and equipment, as the
    /// plug-in reads them.</summary>
    [Flags]
    public enum DamageSource : byte
    {
        NoneSpecified = 0,
        Primary = 1,
        Secondary = 2,
        Utility = 4,
        Special = 8,
        Hazard = 16,
        DOT = 32,
        Equipment = 64,
    }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public static implicit operator DamageTypeCombo(DamageType t) => new DamageTypeCombo { damageType = t };
    }

    /// <summary>The plug-in reads 2 (bleed), 3 (item), 4 (poison), 8 (hemorrhage), 9 (void),
    /// 10 (item, second shade) and 16 (electrocution) as raw values.</summary>
    public enum DamageColorIndex : byte
    {
        Default = 0,
        Heal = 1,
        Bleed = 2,
        Item = 3,
        Poison = 4,
        WeakPoint = 5,
        SuperBleed = 8,
        Void = 9,
    }

    /// <summary>A proc's name is what the plug-in looks its item up by, unless it overrides it.</summary>
    public enum ProcType : uint
    {
        Behemoth = 0,
        Missile = 1,
        ChainLightning = 3,
        NovaOnLowHealth = 10,
        Rings = 12,
        Count = 32,
    }

    public struct ProcChainMask
    {
        public uint mask;

        public bool HasProc(ProcType procType) => (mask & (1u << (int)procType)) != 0;
        public void AddProc(ProcType procType) => mask |= 1u << (int)procType;
    }

    public enum ConVarFlags { None = 0, ExecuteOnServer = 1, SenderMustBeServer = 2, Cheat = 4 }

    public struct PickupIndex
    {
        public int value;

        public PickupIndex(int value) => this.value = value;
    }

    public struct EquipmentLocation
    {
        public uint slot;
        public uint set;
    }

    public struct EquipmentState
    {
        public EquipmentIndex equipmentIndex;
    }
}
