/*
 * Maps one DamageReport to a single packed int source key. Resolve runs an ordered series of
 * checks and returns at the first match: reported DoT, delayed-damage second half, the current
 * ItemScope item, the NanoBug scope, the equipment flag, InflictorMap, the meteor controller,
 * specific hazard shapes, item signatures, proc-chain bits, skill bits, projectile catalog index,
 * and finally hit colour. Because earlier checks win when several would match, reordering them
 * changes attribution. The proc tables are static readonly fields built at type initialization,
 * and the missile projectile index is looked up lazily.
 */
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace DpsMeter.Tracking
{
  public static class SourceResolver
  {
    /// <summary>
    /// Marks 13 proc indices as modifiers. Every other index counts as a producing proc in
    /// NoProducerProc and in the fallback scan in Resolve.
    /// </summary>
    private static bool[] BuildModifierTable()
    {
      bool[] modifier = new bool[32];
      modifier[17] = true;
      modifier[5] = true;
      modifier[19] = true;
      modifier[26] = true;
      modifier[25] = true;
      modifier[6] = true;
      modifier[8] = true;
      modifier[9] = true;
      modifier[13] = true;
      modifier[11] = true;
      modifier[31] = true;
      modifier[4] = true;
      modifier[30] = true;
      return modifier;
    }

    /// <summary>
    /// Sets bit i for each marked index. This reads Modifier, which is already built only because
    /// its field is declared above ModifierMask.
    /// </summary>
    private static uint BuildModifierMask()
    {
      uint mask = 0;
      for (int index = 0; index < Modifier.Length; ++index)
      {
        if (Modifier[index])
          mask |= 1U << index;
      }
      return mask;
    }

    /// <summary>
    /// Returns true when the mask has no bits outside the modifier set, and this includes an empty
    /// mask. For example, only bit 4 set gives true, while bit 1 set gives false.
    /// </summary>
    internal static bool NoProducerProc(ProcChainMask mask) => (mask.mask & ~ModifierMask) == 0U;

    /// <summary>
    /// Prefers the item key that SourceNames.TryProcItem gives for the proc. Otherwise the proc
    /// number is packed under Proc. A null DamageInfo makes isVoid false.
    /// </summary>
    private static int ProcKey(ProcType proc, DamageInfo di)
    {
      bool isVoid = di != null && (int) HitColorScope.Of(di) == 9;
      int key;
      return SourceNames.TryProcItem(proc, isVoid, out key) ? key : SourceKey.Pack(SourceKind.Proc, (int) proc);
    }

    /// <summary>
    /// A null ItemDef counts as not held.
    /// </summary>
    private static bool Holds(Inventory inv, ItemDef def) => def != null && inv.GetItemCountEffective(def) > 0;

    /// <summary>
    /// -2 marks "not looked up yet", so the catalog lookup runs on first use and its result is
    /// reused.
    /// </summary>
    private static int MissileIndex
    {
      get
      {
        if (_missileIndex == -2)
          _missileIndex = ProjectileCatalog.FindProjectileIndex("MissileProjectile");
        return _missileIndex;
      }
    }

    public static int Resolve(DamageReport report)
    {
      DamageInfo damageInfo = report.damageInfo;
      DotController.DotIndex dotType = report.dotType;
      // A reported DoT takes precedence over every other check.
      if (dotType != DotController.DotIndex.None && dotType >= DotController.DotIndex.Bleed)
        return SourceKey.Pack(SourceKind.Dot, (int) dotType);
      if (damageInfo == null)
        return SourceKey.Unattributed;
      if (damageInfo.delayedDamageSecondHalf && DLC2Content.Items.DelayedDamage != null)
        return SourceKey.Pack(SourceKind.Item, (int) DLC2Content.Items.DelayedDamage.itemIndex);
      ItemDef scoped = ItemScope.Current;
      // Item scope applies only when the hit has no inflictor or is self-inflicted and the
      // attacker holds the scoped item. For Behemoth, it also needs a specific damage-type bit and
      // a zero proc coefficient.
      if (scoped != null && (damageInfo.inflictor == null || ReferenceEquals(damageInfo.inflictor, damageInfo.attacker)) && report.attackerMaster != null && report.attackerMaster.inventory != null && Holds(report.attackerMaster.inventory, scoped) && (scoped != RoR2Content.Items.Behemoth || ((int) damageInfo.damageType.damageType & 131072) != 0 && damageInfo.procCoefficient == 0.0))
        return SourceKey.Pack(SourceKind.Item, (int) scoped.itemIndex);
      if (NanoBugScope.Active && damageInfo.inflictor == null)
        return SourceKey.Pack(SourceKind.Hazard, (int) HazardId.NanoBug);
      if (((int) damageInfo.damageType.damageSource & 64) != 0)
      {
        int equipment = -1;
        CharacterMaster attackerMaster = report.attackerMaster;
        // Without a master or inventory, the equipment key is packed with -1.
        if (attackerMaster != null && attackerMaster.inventory != null)
          equipment = (int) attackerMaster.inventory.currentEquipmentIndex;
        return SourceKey.Pack(SourceKind.Equipment, equipment);
      }
      // With no inflictor, the delayed-blast scope object stands in, but only when the proc chain
      // holds no producing proc.
      GameObject inflictor = damageInfo.inflictor != null ? damageInfo.inflictor : (NoProducerProc(damageInfo.procChainMask) ? DelayBlastScope.Current : null);
      int inflictorKey;
      if (InflictorMap.TryResolve(inflictor, damageInfo.attacker, out inflictorKey))
        return inflictorKey;
      if (inflictor != null && inflictor.GetComponent<MeteorStormController>() != null)
        return SourceKey.Pack(SourceKind.Hazard, (int) HazardId.CompulsionMeteors);
      // Matches one exact damage-type shape: no inflictor, no damage source and no extended type.
      if (damageInfo.inflictor == null && (int) damageInfo.damageType.damageSource == 0 && (int) damageInfo.damageType.damageType == 131328 && damageInfo.damageType.damageTypeExtended == 0)
        return SourceKey.Pack(SourceKind.Hazard, (int) HazardId.WarpGate);
      if (((int) damageInfo.damageType.damageTypeExtended & 65536) != 0)
      {
        SourceNames.NoteSkill(report.attackerBody, (DamageSource) 1);
        return SourceKey.Pack(SourceKind.Skill, SourceKey.SkillId((DamageSource) 1, report.attackerBodyIndex));
      }
      if (ReferenceEquals(damageInfo.inflictor, damageInfo.attacker) && ((int) damageInfo.damageType.damageSource & 15) == 0 && damageInfo.procChainMask.mask == 0U && report.victimBody != null && report.victimBody.GetComponent<MimicController>() != null)
        return SourceKey.Pack(SourceKind.Hazard, (int) HazardId.MimicEscape);
      int signatureKey;
      // Item signatures are tried only for hits with no inflictor or a self-inflicted one.
      if ((damageInfo.inflictor == null || ReferenceEquals(damageInfo.inflictor, damageInfo.attacker)) && ItemSignatures.TryResolve(damageInfo, report.attackerMaster, report.attackerBody, out signatureKey))
        return signatureKey;
      ProcChainMask mask = damageInfo.procChainMask;
      if (mask.mask != 0U)
      {
        Inventory inventory = report.attackerMaster != null ? report.attackerMaster.inventory : null;
        // These three proc/item pairs are checked before the priority list, and only for hit
        // colour 9 when an inventory exists.
        if (inventory != null && (int) HitColorScope.Of(damageInfo) == 9)
        {
          if (mask.HasProc((ProcType) 3) && Holds(inventory, DLC1Content.Items.ChainLightningVoid))
            return ProcKey((ProcType) 3, damageInfo);
          if (mask.HasProc((ProcType) 1) && Holds(inventory, DLC1Content.Items.MissileVoid))
            return ProcKey((ProcType) 1, damageInfo);
          if (mask.HasProc((ProcType) 12) && Holds(inventory, DLC1Content.Items.ElementalRingVoid))
            return ProcKey((ProcType) 12, damageInfo);
        }
        // The first proc in ProcPriority that is present wins.
        for (int index = 0; index < ProcPriority.Length; ++index)
        {
          ProcType procType = ProcPriority[index];
          if (mask.HasProc(procType))
            return ProcKey(procType, damageInfo);
        }
        // If no listed proc is present, the lowest-numbered non-modifier bit wins. With only
        // modifier bits set, control falls through to the skill checks.
        for (int index = 0; index < 32; ++index)
        {
          if (!Modifier[index])
          {
            ProcType proc = (ProcType) index;
            if (mask.HasProc(proc))
              return ProcKey(proc, damageInfo);
          }
        }
      }
      // The low four bits of damageSource are taken as the skill slot, and NoteSkill records it
      // for the attacker body.
      if (((int) damageInfo.damageType.damageSource & 15) != 0)
      {
        DamageSource damageSource = (DamageSource) ((int) damageInfo.damageType.damageSource & 15);
        SourceNames.NoteSkill(report.attackerBody, damageSource);
        return SourceKey.Pack(SourceKind.Skill, SourceKey.SkillId(damageSource, report.attackerBodyIndex));
      }
      if (((int) damageInfo.damageType.damageSource & 32) != 0)
        return SourceKey.Pack(SourceKind.Dot, -1);
      if (((int) damageInfo.damageType.damageSource & 16) != 0)
        return SourceKey.Pack(SourceKind.Hazard, (int) HazardId.Generic);
      if (ImpactScope.Active)
        return SourceKey.Pack(SourceKind.Hazard, (int) HazardId.Impact);
      if (damageInfo.inflictor != null)
      {
        ProjectileController component = damageInfo.inflictor.GetComponent<ProjectileController>();
        if (component != null && component.catalogIndex >= 0)
        {
          int catalogIndex = component.catalogIndex;
          // The missile projectile is attributed to the CommandMissile equipment when proc 1 is
          // absent and the hit colour is 3; otherwise it keeps its projectile key.
          if (catalogIndex == MissileIndex && !damageInfo.procChainMask.HasProc((ProcType) 1) && (int) HitColorScope.Of(damageInfo) == 3)
            return SourceKey.Pack(SourceKind.Equipment, (int) RoR2Content.Equipment.CommandMissile.equipmentIndex);
          return SourceKey.Pack(SourceKind.Projectile, catalogIndex);
        }
      }
      // Last resort: hit colour alone selects a DoT or item bucket, and unknown colours become
      // Unattributed.
      switch ((int) HitColorScope.Of(damageInfo))
      {
        case 2:
          return SourceKey.Pack(SourceKind.Dot, 0);
        case 3:
        case 10:
          return damageInfo.inflictor == null && ((int) damageInfo.damageType.damageType & 131072) != 0 ? SourceKey.Pack(SourceKind.ItemBlast, 0) : SourceKey.Pack(SourceKind.GenericItem, 0);
        case 4:
          return SourceKey.Pack(SourceKind.Dot, 4);
        case 8:
          return SourceKey.Pack(SourceKind.Dot, 6);
        case 16:
          return SourceKey.Pack(SourceKind.Dot, 11);
        default:
          return SourceKey.Unattributed;
      }
    }

    /// <summary>
    /// Order sets which proc wins when a chain carries several. Resolve scans it front to back.
    /// </summary>
    private static readonly ProcType[] ProcPriority = new ProcType[16]
    {
      (ProcType) 1,
      (ProcType) 20,
      (ProcType) 3,
      (ProcType) 18,
      (ProcType) 14,
      (ProcType) 0,
      (ProcType) 2,
      (ProcType) 16,
      (ProcType) 12,
      (ProcType) 15,
      (ProcType) 7,
      (ProcType) 21,
      (ProcType) 22,
      (ProcType) 23,
      (ProcType) 24,
      (ProcType) 27
    };
    private static readonly bool[] Modifier = BuildModifierTable();
    private static readonly uint ModifierMask = BuildModifierMask();
    private static int _missileIndex = -2;
  }
}
