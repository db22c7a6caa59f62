// Stand-in for the game's (RoR2) characters: masters with inventories, bodies with skills and
// health, players and their network users, and a hit taken through HealthComponent, which builds
// the DamageReport and raises GlobalEventManager.onServerDamageDealt as the game does.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        public BodyIndex bodyIndex = BodyIndex.None;
        public string baseNameToken;
        public Texture portraitIcon;
        public Color bodyColor = Color.white;
        public CharacterMaster master;
        public SkillLocator skillLocator;
        public TeamIndex teamIndex = TeamIndex.None;
        public bool isBoss;
        private readonly List<BuffDef> _buffs = new List<BuffDef>();

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public Inventory inventory => master != null ? master.inventory : null;

        public bool HasBuff(BuffDef buffDef) => buffDef != null && _buffs.Contains(buffDef);
        public void AddBuff(BuffDef buffDef) => _buffs.Add(buffDef);

        public string GetDisplayName() => Language.GetString(baseNameToken);

        /// <summary>Stand-in for the hit-on-jump item's effect: deals the hit it is handed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CmdDoHitOnJumpDamage(DamageInfo damageInfo, HealthComponent victim) => victim.TakeDamage(damageInfo);
    }

    public class CharacterMaster : MonoBehaviour
    {
        public CharacterBody body;
        public TeamIndex teamIndex = TeamIndex.None;
        /// <summary>The master that owns this one as a minion; null for a master of its own.</summary>
        public CharacterMaster ownerMaster;

        public Inventory inventory => GetComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public CharacterBody GetBody() => body;
    }

    public class Inventory : MonoBehaviour
    {
        public static event Action<Inventory> onInventoryChangedGlobal;

        private readonly Dictionary<ItemIndex, int> _stacks = new Dictionary<ItemIndex, int>();

        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;

        public int GetItemCount(ItemIndex itemIndex) => _stacks.TryGetValue(itemIndex, out int n) ? n : 0;
        public int GetItemCountEffective(ItemDef itemDef) => itemDef != null ? GetItemCount(itemDef.itemIndex) : 0;

        /// <summary>
        /// Unlike the game's GiveItem, this has no server check. The game's version changes the
        /// stack only on the server and logs a warning when called elsewhere. Here the count is
        /// applied wherever the call is made.
        /// </summary>
        public void GiveItem(ItemIndex itemIndex, int count = 1)
        {
            _stacks[itemIndex] = Math.Max(0, GetItemCount(itemIndex) + count);
            onInventoryChangedGlobal?.Invoke(this);
        }

        public void RemoveItem(ItemIndex itemIndex, int count = 1) => GiveItem(itemIndex, -count);

        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex)
        {
            currentEquipmentIndex = newEquipmentIndex;
            onInventoryChangedGlobal?.Invoke(this);
        }

        /// <summary>One slot with one set: the current equipment.</summary>
        public int GetEquipmentSlotCount() => 1;
        public uint GetActiveEquipmentSetInSlot(uint slot) => 0;
        public EquipmentState GetEquipment(ref EquipmentLocation location)
            => new EquipmentState { equipmentIndex = location.slot == 0 && location.set == 0 ? currentEquipmentIndex : EquipmentIndex.None };
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = float.PositiveInfinity;

        public CharacterBody body => GetComponent<CharacterBody>();

        public void TakeDamage(DamageInfo damageInfo) => TakeDamageProcess(damageInfo);

        /// <summary>Applies the hit and reports it. A hit on a boss loses its colour on the way, as
        /// the game recolours it, so the colour the hit came in with is gone by the report.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TakeDamageProcess(DamageInfo damageInfo)
        {
            // The raw damage comes straight off health, unlike the game, which applies crits,
            // armor and barrier and shield before health. Health starts at infinity and no death
            // follows, so any number of hits is reported in full.
            float dealt = damageInfo.damage;
            health -= dealt;
            var body = this.body;
            if (body != null && body.isBoss) damageInfo.damageColorIndex = DamageColorIndex.Default;
            GlobalEventManager.ServerDamageDealt(new DamageReport(damageInfo, this, dealt));
        }
    }

    public class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public bool crit;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public bool delayedDamageSecondHalf;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly CharacterMaster victimMaster;
        public readonly TeamIndex victimTeamIndex = TeamIndex.None;
        public readonly bool victimIsBoss;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly CharacterMaster attackerMaster;
        public readonly CharacterMaster attackerOwnerMaster;
        public readonly BodyIndex attackerBodyIndex = BodyIndex.None;
        public readonly TeamIndex attackerTeamIndex = TeamIndex.None;
        public readonly float damageDealt;
        public readonly DotController.DotIndex dotType;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            dotType = damageInfo.dotIndex;
            victimBody = victim != null ? victim.body : null;
            if (victimBody != null)
            {
                victimMaster = victimBody.master;
                victimTeamIndex = victimBody.teamIndex;
                victimIsBoss = victimBody.isBoss;
            }
            attacker = damageInfo.attacker;
            attackerBody = attacker != null ? attacker.GetComponent<CharacterBody>() : null;
            if (attackerBody != null)
            {
                attackerMaster = attackerBody.master;
                attackerBodyIndex = attackerBody.bodyIndex;
                attackerTeamIndex = attackerBody.teamIndex;
                attackerOwnerMaster = attackerMaster != null ? attackerMaster.ownerMaster : null;
            }
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> List = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = List.AsReadOnly();

        public NetworkUser networkUser;

        public CharacterMaster master => GetComponent<CharacterMaster>();

        private void Awake() => List.Add(this);
        private void OnDestroy() => List.Remove(this);
    }

    public class NetworkUser : NetworkBehaviour
    {
        private static readonly List<NetworkUser> List = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = List.AsReadOnly();

        public string userName;
        public BodyIndex bodyIndexPreference = BodyIndex.None;
        public CharacterMaster master;

        private void Awake() => List.Add(this);
        private void OnDestroy() => List.Remove(this);
    }

    public class LocalUser
    {
        public NetworkUser currentNetworkUser;
    }

    public class SkillLocator : MonoBehaviour
    {
        public struct PassiveSkill
        {
            public string skillNameToken;
            public Sprite icon;
        }

        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;
    }

    public class GenericSkill : MonoBehaviour
    {
        public SkillDef skillDef;
    }
}
