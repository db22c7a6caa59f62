/*
 * Works out which item, equipment or skill produced a hit by matching the DamageInfo against a
 * fixed table of fingerprints. Each Sig combines flag and proc-coefficient tests on the damage
 * with a check of the attacker's inventory or body. Some rows add self-inflicted or delay-blast
 * conditions. TryResolve collects every row that fits and settles ties with the hit colour read
 * from HitColorScope. A key, packed with SourceKey, is returned only when one row is left, so
 * overlapping fingerprints give no key rather than a guess.
 */
using System;
using RoR2;
using RoR2.Items;
using RoR2.Projectile;
using UnityEngine;

namespace DpsMeter.Tracking
{
    internal static class ItemSignatures
    {
        /// <summary>
        /// One fingerprint row. Each row sets exactly one of Item, Equipment or Body, which decides
        /// how Holds checks ownership and which kind of key TryResolve packs. The defs are wrapped
        /// in Func so they are read at each use, not when the table is built; a def that reads as
        /// null makes the row never hold.
        /// </summary>
        private sealed class Sig
        {
            public Func<ItemDef> Item;
            public Func<EquipmentDef> Equipment;
            public Func<CharacterBody> Body;
            /// <summary>
            /// Used only by Body rows, as the skill slot in the packed key.
            /// </summary>
            public DamageSource Skill;
            /// <summary>
            /// Compared with the hit's colour only to choose among several matching rows.
            /// </summary>
            public DamageColorIndex Color;
            public Func<DamageInfo, bool> Match;
            /// <summary>
            /// Null lets either value pass; true or false must equal whether the DamageInfo has an
            /// inflictor.
            /// </summary>
            public bool? SelfInflicted;
            /// <summary>
            /// Null lets either value pass; otherwise it must equal whether a DelayBlastScope is
            /// currently active.
            /// </summary>
            public bool? FromDelayBlast;
        }

        /// <summary>
        /// Row order does not change the result, because TryResolve counts every match. Rows with
        /// identical Match and colour, such as the last two, resolve only when the attacker holds
        /// just one of them.
        /// </summary>
        private static readonly Sig[] Table =
        {
            new Sig { Item = () => RoR2Content.Items.ShockNearby,
                      Color = DamageColorIndex.Item, Match = d => !Aoe(d) && Electrical(d) && Proc(d, 0.3f) && NoProducer(d) && NoSkill(d) },
            new Sig { Body = () => DLC4Content.BodyPrefabs.Enforcer2Body, Skill = DamageSource.Secondary,
                      Color = DamageColorIndex.Default, Match = d => !Aoe(d) && Electrical(d) && Proc(d, 1f) && NoProducer(d) && NoSkill(d) },
            new Sig { Equipment = () => RoR2Content.Equipment.BFG,
                      Color = DamageColorIndex.Item, Match = d => !Aoe(d) && Electrical(d) && Proc(d, 0.1f) && NoProducer(d) && NoSkill(d) },
            new Sig { Item = () => RoR2Content.Items.SprintWisp,
                      Color = DamageColorIndex.Item, Match = d => !Aoe(d) && Electrical(d) && Proc(d, 1f) && NoProducer(d) && NoSkill(d) },
            new Sig { Item = () => DLC2Content.Items.IncreasePrimaryDamage,
                      Color = DamageColorIndex.WeakPoint, FromDelayBlast = true,
                      Match = d => Aoe(d) && Electrical(d) && !Has(d, DamageType.Stun1s) && Proc(d, 1f) && NoProducer(d) },
            new Sig { Item = () => DLC3Content.Items.JumpDamageStrike,
                      Color = DamageColorIndex.Item, FromDelayBlast = false,
                      Match = d => Aoe(d) && Electrical(d) && !Has(d, DamageType.Stun1s) && Proc(d, 1f) && NoProducer(d) },
            new Sig { Equipment = () => RoR2Content.Equipment.Lightning,
                      Color = DamageColorIndex.Item, Match = d => Aoe(d) && Electrical(d) && Has(d, DamageType.Stun1s) && NoProducer(d) },
            new Sig { Item = () => DLC3Content.Items.ShieldBooster,
                      Color = DamageColorIndex.Item, Match = d => Aoe(d) && Has(d, DamageType.Shock5s) && NoProducer(d) },
            new Sig { Item = () => DLC4Content.Items.PassiveBigMan,
                      Color = DamageColorIndex.Default, Match = d => Aoe(d) && !Electrical(d) && Has(d, DamageType.Stun1s) && NoProducer(d) && NoSkill(d) },
            new Sig { Item = () => RoR2Content.Items.ExplodeOnDeath,
                      Color = DamageColorIndex.Item, Match = PlainBlast, SelfInflicted = false },
            new Sig { Item = () => RoR2Content.Items.BleedOnHitAndExplode,
                      Color = DamageColorIndex.Item, Match = PlainBlast, SelfInflicted = false },
            new Sig { Item = () => DLC1Content.Items.ExplodeOnDeathVoid,
                      Color = DamageColorIndex.Void, Match = PlainBlast, SelfInflicted = false },
            new Sig { Item = () => DLC4Content.Items.HelpWake,
                      Color = DamageColorIndex.Item, Match = PlainBlast, SelfInflicted = false },
            new Sig { Item = () => RoR2Content.Items.FallBoots,
                      Color = DamageColorIndex.Item, Match = PlainBlast, SelfInflicted = true },
            new Sig { Item = () => RoR2Content.Items.IgniteOnKill,
                      Color = DamageColorIndex.Item, Match = d => Aoe(d) && Proc(d, 0f) && NoProducer(d) && NoSkill(d) },
            new Sig { Item = () => RoR2Content.Items.Behemoth,
                      Color = DamageColorIndex.Item, Match = d => Aoe(d) && Proc(d, 0f) && (!NoSkill(d) || !NoProducer(d)) },
            new Sig { Item = () => RoR2Content.Items.NovaOnHeal,
                      Color = DamageColorIndex.Heal, Match = d => d.procChainMask.HasProc(ProcType.NovaOnLowHealth) },
            new Sig { Item = () => DLC4Content.Items.VileCenser,
                      Color = DamageColorIndex.Default, Match = d => !Aoe(d) && !Electrical(d) && !d.crit && Proc(d, 1f) && NoProducer(d) && NoSkill(d) },
            new Sig { Item = () => DLC4Content.Items.HitOnJump,
                      Color = DamageColorIndex.Default, Match = d => !Aoe(d) && !Electrical(d) && !d.crit && Proc(d, 1f) && NoProducer(d) && NoSkill(d) },
        };

        private static bool Aoe(DamageInfo d) => (d.damageType.damageType & DamageType.AOE) != 0;
        private static bool Has(DamageInfo d, DamageType t) => (d.damageType.damageType & t) != 0;
        private static bool Electrical(DamageInfo d) => (d.damageType.damageTypeExtended & DamageTypeExtended.Electrical) != 0;
        private static bool NoProducer(DamageInfo d) => SourceResolver.NoProducerProc(d.procChainMask);
        /// <summary>
        /// The low four bits of damageSource are the skill slot, the same bits SourceKey.SkillId
        /// keeps.
        /// </summary>
        private static bool NoSkill(DamageInfo d) => ((byte)d.damageType.damageSource & 0xF) == 0;
        /// <summary>
        /// Example: 0.3001 matches Proc(d, 0.3f) but 0.302 does not; the tolerance absorbs float
        /// rounding.
        /// </summary>
        private static bool Proc(DamageInfo d, float p) => Math.Abs(d.procCoefficient - p) < 0.001f;

        /// <summary>
        /// Shared by the on-death and fall-damage rows, which are then told apart by SelfInflicted
        /// and by which items the attacker holds.
        /// </summary>
        private static bool PlainBlast(DamageInfo d) =>
            Aoe(d) && !Electrical(d) && !Has(d, DamageType.Shock5s | DamageType.Stun1s)
            && Proc(d, 1f) && NoProducer(d) && NoSkill(d);

        /// <summary>
        /// Sentinel meaning two or more candidates share the hit colour; it is never a table row.
        /// </summary>
        private static readonly Sig Ambiguous = new Sig();

        public static bool TryResolve(DamageInfo di, CharacterMaster attacker, CharacterBody body, out int key)
        {
            key = 0;
            // Only hits with no skill slot, or area hits with proc coefficient zero, are
            // considered; any other hit returns false at once.
            if (!NoSkill(di) && !(Aoe(di) && Proc(di, 0f))) return false;
            Inventory inv = attacker != null ? attacker.inventory : null;
            if (inv == null) return false;

            DamageColorIndex color = HitColorScope.Of(di);
            // A non-null inflictor counts as self-inflicted here and feeds each row's
            // SelfInflicted test.
            bool selfInflicted = di.inflictor != null;
            bool delayBlast = DelayBlastScope.Current != null;
            Sig unique = null;
            Sig preferred = null;
            int candidates = 0;
            for (int i = 0; i < Table.Length; i++)
            {
                Sig sig = Table[i];
                if (sig.SelfInflicted.HasValue && sig.SelfInflicted.Value != selfInflicted) continue;
                if (sig.FromDelayBlast.HasValue && sig.FromDelayBlast.Value != delayBlast) continue;
                if (!sig.Match(di)) continue;
                if (!Holds(inv, body, sig)) continue;
                candidates++;
                unique = sig;
                // A second colour match replaces preferred with Ambiguous, and later matches leave
                // it there.
                if (sig.Color == color) preferred = preferred == null ? sig : Ambiguous;
            }
            // Example: a single candidate is taken whatever its colour; with three candidates of
            // which exactly one has the hit colour, that one is taken; with no colour match or two
            // of them, no key is produced.
            Sig chosen = candidates == 1 ? unique : preferred;
            if (chosen == null || chosen == Ambiguous) return false;

            // Body rows pair the attacker's body index with the row's skill slot; rows with
            // neither Body nor Item are equipment rows.
            key = chosen.Body != null ? SourceKey.Pack(SourceKind.Skill, SourceKey.SkillId(chosen.Skill, body.bodyIndex))
                : chosen.Item != null ? SourceKey.Pack(SourceKind.Item, (int)chosen.Item().itemIndex)
                : SourceKey.Pack(SourceKind.Equipment, (int)chosen.Equipment().equipmentIndex);
            return true;
        }

        private static bool Holds(Inventory inv, CharacterBody body, Sig s)
        {
            if (s.Body != null)
            {
                CharacterBody signatureBody = s.Body();
                return signatureBody != null && body != null && body.bodyIndex == signatureBody.bodyIndex;
            }
            if (s.Item != null)
            {
                ItemDef item = s.Item();
                return item != null && inv.GetItemCountEffective(item) > 0;
            }
            EquipmentDef equipment = s.Equipment();
            if (equipment == null) return false;
            // Holding any RandomEquipmentTrigger makes every equipment row hold, without checking
            // slots.
            if (DLC1Content.Items.RandomEquipmentTrigger != null && inv.GetItemCountEffective(DLC1Content.Items.RandomEquipmentTrigger) > 0)
                return true;
            int slots = inv.GetEquipmentSlotCount();
            // Checks the active set of each equipment slot for the row's equipment.
            for (uint slot = 0; slot < (uint)slots; slot++)
            {
                EquipmentLocation location = new EquipmentLocation { slot = slot, set = inv.GetActiveEquipmentSetInSlot(slot) };
                if (inv.GetEquipment(ref location).equipmentIndex == equipment.equipmentIndex) return true;
            }
            return false;
        }
    }
}
