using RoR2;
using RoR2.Projectile;

namespace DpsMeter.Tracking
{
    /// <summary>
    /// Given a <see cref="DamageReport"/>, decides which item/skill/proc/effect caused it.
    /// </summary>
    public static class SourceResolver
    {
        /// <summary>Procs checked first, in this order, when a hit carries more than one.</summary>
        private static readonly ProcType[] ProcPriority =
        {
            (ProcType)1, (ProcType)20, (ProcType)3, (ProcType)18,
            (ProcType)14, (ProcType)0, (ProcType)2, (ProcType)16,
            (ProcType)12, (ProcType)15, (ProcType)7, (ProcType)21,
            (ProcType)22, (ProcType)23, (ProcType)24, (ProcType)27,
        };

        /// <summary>Proc bits that never name the source of a hit on their own.</summary>
        private static bool[] BuildModifierTable()
        {
            // Sized for every bit of the 32-bit proc mask, indexed by the proc type's value.
            var table = new bool[32];
            table[17] = true;
            table[5] = true;
            table[19] = true;
            table[26] = true;
            table[25] = true;
            table[6] = true;
            table[8] = true;
            table[9] = true;
            table[13] = true;
            table[11] = true;
            table[31] = true;
            table[4] = true;
            table[30] = true;
            return table;
        }

        private static readonly bool[] Modifier = BuildModifierTable();

        /// <summary>
        /// The checks run in a fixed order: DoT, equipment, tagged inflictor, item signature, proc
        /// mask, skill slot, DoT or hazard flag, projectile, then damage color. The first match
        /// wins, so moving a check changes which source gets credit.
        /// </summary>
        public static int Resolve(DamageReport report)
        {
            var info = report.damageInfo;
            // DoT ticks are checked before the null-info test, so they are attributed even when
            // the damageInfo is missing.
            var dotIndex = report.dotType;

            // DoT ticks are filed under their DoT type.
            if (dotIndex != DotController.DotIndex.None && (int)dotIndex >= 0)
                return SourceKey.Pack(SourceKind.Dot, (int)dotIndex);

            if (info == null)
                return SourceKey.Unattributed;

            var damageSource = info.damageType.damageSource;

            // Equipment damage is filed under the attacker's current equipment.
            if ((damageSource & (DamageSource)64) != 0)
            {
                // Stays -1 when there is no master or inventory, and the label then shows
                // "Equipment".
                int id = -1;
                var master = report.attackerMaster;
                if (master != null && master.inventory != null)
                    id = (int)master.inventory.currentEquipmentIndex;
                return SourceKey.Pack(SourceKind.Equipment, id);
            }

            // Tagged inflictors; a hit without one may come from a delayed blast in progress.
            if (InflictorMap.TryResolve(info.inflictor != null ? info.inflictor : DelayBlastScope.Current, info.attacker, out int itemKey))
                return itemKey;

            // With no inflictor, or the attacker as its own inflictor, try known item signatures.
            if (info.inflictor == null || (object)info.inflictor == info.attacker)
            {
                if (ItemSignatures.TryResolve(info, report.attackerMaster,
                                              report.attackerBody, out int sigKey))
                    return sigKey;
            }

            // ProcChainMask first, with DamageType as fallback.
            var procMask = info.procChainMask;
            // A zero mask skips both loops. The priority list also decides which proc wins when
            // several share one chain.
            if (procMask.mask != 0)
            {
                for (int i = 0; i < ProcPriority.Length; i++)
                {
                    var proc = ProcPriority[i];
                    if (procMask.HasProc(proc))
                        return SourceKey.Pack(SourceKind.Proc, (int)proc);
                }

                // Then any proc not marked as a Modifier.
                for (int bit = 0; bit < 32; bit++)
                {
                    // Modifier bits are skipped here only. If a modifier proc is in ProcPriority,
                    // the first loop can still return it.
                    if (Modifier[bit]) continue;
                    if (procMask.HasProc((ProcType)bit))
                        return SourceKey.Pack(SourceKind.Proc, bit);
                }
            }

            // DamageType path — only consulted after the proc loop.
            if ((damageSource & (DamageSource.Primary | DamageSource.Secondary |
                                 DamageSource.Utility | DamageSource.Special)) != 0)
            {
                // Several slot flags can be set together, and the combined value is packed as-is.
                var slot = damageSource & (DamageSource.Primary | DamageSource.Secondary |
                                           DamageSource.Utility | DamageSource.Special);
                return SourceKey.Pack(SourceKind.Skill, (int)slot);
            }

            if ((damageSource & (DamageSource)32) != 0)
                return SourceKey.Pack(SourceKind.Dot, -1);

            if ((damageSource & (DamageSource)16) != 0)
                return SourceKey.Pack(SourceKind.Hazard, 0);

            // Projectile path — only hit when damageSource yielded nothing else.
            if (info.inflictor != null)
            {
                var pc = info.inflictor.GetComponent<ProjectileController>();
                if (pc != null && pc.catalogIndex >= 0)
                    return SourceKey.Pack(SourceKind.Projectile, pc.catalogIndex);
            }

            // DamageColor path — last resort before unattributed
            switch (info.damageColorIndex)
            {
                // Flag 131072 with no inflictor separates a blast from other item-colored hits.
                case (DamageColorIndex)3:
                case (DamageColorIndex)10:
                    if (info.inflictor == null
                        && ((ulong)info.damageType.damageType & 131072) != 0)
                        return SourceKey.Pack(SourceKind.ItemBlast, 0);
                    return SourceKey.Pack(SourceKind.GenericItem, 0);
                case (DamageColorIndex)2:
                    return SourceKey.Pack(SourceKind.Dot, (int)DotController.DotIndex.Bleed);
                case (DamageColorIndex)8:
                    return SourceKey.Pack(SourceKind.Dot, (int)DotController.DotIndex.SuperBleed);
                case (DamageColorIndex)4:
                    return SourceKey.Pack(SourceKind.Dot, (int)DotController.DotIndex.Poison);
                case (DamageColorIndex)16:
                    // Packed as DoT index 11, so SourceNames shows it under that index's label.
                    return SourceKey.Pack(SourceKind.Dot, 11);
                default:
                    return SourceKey.Unattributed;
            }
        }
    }
}
