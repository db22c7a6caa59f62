/*
 * Credits a hit to an item, equipment or body skill by the shape of its DamageInfo, for hits that
 * carry no usable inflictor. Each Table row pairs a predicate over the hit with an owner, given as
 * a delegate that is only read when the row is checked. TryResolve first drops hits that carry
 * skill bits, unless they are zero-proc area hits. It then runs every row, keeping those that
 * match the hit and pass Holds for the attacker. A single such row wins outright, and several are
 * narrowed to the one whose colour equals the hit's colour.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Skills;

namespace DpsMeter.Tracking
{
    /// <summary>
    /// Attribution by the shape of the hit itself, for hits whose inflictor names no owner: a signature
    /// credits an item, equipment or body skill only when the attacker actually holds it.
    /// </summary>
    internal static class ItemSignatures
    {
        /// <summary>
        /// Each Table row sets exactly one of Item, Equipment or Body. Holds and TryResolve test
        /// Body first, then Item, and otherwise fall back to Equipment.
        /// </summary>
        private sealed class Sig
        {
            public Func<ItemDef> Item;
            public Func<EquipmentDef> Equipment;

            public Func<CharacterBody> Body;

            /// <summary>
            /// Read only on Body rows, where it becomes the packed key under SourceKind.Skill.
            /// </summary>
            public DamageSource Skill;
            public DamageColorIndex Color;
            public Func<DamageInfo, bool> Match;
            /// <summary>
            /// Null accepts any hit. True or false requires the hit to have or lack an inflictor,
            /// as TryResolve computes in selfStruck.
            /// </summary>
            public bool? SelfInflicted;
        }

        /// <summary>
        /// Reference-compared marker for two colour-matching rows. TryResolve never returns it as a
        /// result.
        /// </summary>
        private static readonly Sig Ambiguous = new Sig();

        /// <summary>
        /// Row order does not change the outcome. A result comes either from the only matching row
        /// or from a unique colour match, and two colour matches give no result at all.
        /// </summary>
        private static readonly Sig[] Table =
        {
            new Sig { Item = () => RoR2Content.Items.ShockNearby, Color = (DamageColorIndex)3,
                Match = d => !Aoe(d) && Electrical(d) && Proc(d, 0.3f) && NoMask(d) && NoSkill(d), },
            new Sig { Body = () => DLC4Content.BodyPrefabs.Enforcer2Body, Skill = DamageSource.Secondary,
                Color = DamageColorIndex.Default, Match = d => !Aoe(d) && Electrical(d) && Proc(d, 1) && NoMask(d) && NoSkill(d), },
            new Sig { Item = () => RoR2Content.Items.SprintWisp, Color = (DamageColorIndex)3,
                Match = d => !Aoe(d) && Electrical(d) && Proc(d, 1) && NoMask(d) && NoSkill(d), },
            new Sig { Item = () => DLC2Content.Items.IncreasePrimaryDamage, Color = (DamageColorIndex)13,
                Match = d => Aoe(d) && Electrical(d) && !Has(d, (DamageType)0x20) && Proc(d, 1) && NoMask(d), },
            new Sig { Item = () => DLC3Content.Items.JumpDamageStrike, Color = (DamageColorIndex)3,
                Match = d => Aoe(d) && Electrical(d) && !Has(d, (DamageType)0x20) && Proc(d, 1) && NoMask(d), },
            new Sig { Equipment = () => RoR2Content.Equipment.Lightning, Color = (DamageColorIndex)3,
                Match = d => Aoe(d) && Electrical(d) && Has(d, (DamageType)0x20) && NoMask(d), },
            new Sig { Item = () => DLC3Content.Items.ShieldBooster, Color = (DamageColorIndex)3,
                Match = d => Aoe(d) && Has(d, (DamageType)0x1000000) && NoMask(d), },
            new Sig { Item = () => DLC4Content.Items.PassiveBigMan, Color = DamageColorIndex.Default,
                Match = d => Aoe(d) && !Electrical(d) && Has(d, (DamageType)0x20) && NoMask(d) && NoSkill(d), },
            new Sig { Item = () => RoR2Content.Items.ExplodeOnDeath, Color = (DamageColorIndex)3,
                Match = PlainBlast, SelfInflicted = false },
            new Sig { Item = () => RoR2Content.Items.BleedOnHitAndExplode, Color = (DamageColorIndex)3,
                Match = PlainBlast, SelfInflicted = false },
            new Sig { Item = () => DLC1Content.Items.ExplodeOnDeathVoid, Color = (DamageColorIndex)9,
                Match = PlainBlast, SelfInflicted = false },
            new Sig { Item = () => DLC4Content.Items.HelpWake, Color = (DamageColorIndex)3,
                Match = PlainBlast, SelfInflicted = false },
            new Sig { Item = () => RoR2Content.Items.FallBoots, Color = (DamageColorIndex)3,
                Match = PlainBlast, SelfInflicted = true },
            new Sig { Item = () => RoR2Content.Items.IgniteOnKill, Color = (DamageColorIndex)3,
                Match = d => Aoe(d) && Proc(d, 0) && NoMask(d) && NoSkill(d), },
            new Sig { Item = () => RoR2Content.Items.Behemoth, Color = (DamageColorIndex)3,
                Match = d => Aoe(d) && Proc(d, 0) && (!NoSkill(d) || !NoMask(d)), },
            new Sig { Item = () => RoR2Content.Items.NovaOnHeal, Color = (DamageColorIndex)4,
                Match = d => d.procChainMask.HasProc((ProcType)10), },
            new Sig { Item = () => DLC4Content.Items.VileCenser, Color = DamageColorIndex.Default,
                Match = d => !Aoe(d) && !Electrical(d) && !d.crit && Proc(d, 1) && NoMask(d) && NoSkill(d), },
            // Indistinguishable from the row above by the hit alone; only what the attacker holds separates them.
            new Sig { Item = () => DLC4Content.Items.HitOnJump, Color = DamageColorIndex.Default,
                Match = d => !Aoe(d) && !Electrical(d) && !d.crit && Proc(d, 1) && NoMask(d) && NoSkill(d), },
        };

        /// <summary>
        /// Each helper tests a single bit or the low bits of one DamageInfo field.
        /// </summary>
        private static bool Aoe(DamageInfo d) => ((int)d.damageType.damageType & 0x20000) != 0;
        private static bool Has(DamageInfo d, DamageType t) => (d.damageType.damageType & t) != 0;
        private static bool Electrical(DamageInfo d) => ((int)d.damageType.damageTypeExtended & 0x2000) != 0;
        private static bool NoMask(DamageInfo d) => d.procChainMask.mask == 0;

        /// <summary>
        /// True when the low four bits of damageSource are all clear.
        /// </summary>
        private static bool NoSkill(DamageInfo d) => ((int)d.damageType.damageSource & 0xF) == 0;
        /// <summary>
        /// Compares floats with a 0.001 tolerance, so a stored coefficient of 0.2999 still counts
        /// as 0.3.
        /// </summary>
        private static bool Proc(DamageInfo d, float p) => Math.Abs(d.procCoefficient - p) < 0.001f;

        // Untagged, skillless, maskless area blasts.
        private static bool PlainBlast(DamageInfo d) =>
            Aoe(d) && !Electrical(d) && !Has(d, (DamageType)0x1000020)
            && Proc(d, 1) && NoMask(d) && NoSkill(d);

        public static bool TryResolve(DamageInfo di, CharacterMaster attacker, CharacterBody body, out int key)
        {
            key = 0;
            // Example: a hit with skill bits and proc coefficient 1 is rejected here. An area hit
            // with skill bits and proc 0 continues, which the Behemoth row relies on.
            if (!NoSkill(di) && (!Aoe(di) || !Proc(di, 0)))
                return false;

            var inv = attacker != null ? attacker.inventory : null;
            // Holds reads the inventory for item and equipment rows, so without one nothing can be
            // credited.
            if (inv == null) return false;

            bool selfStruck = di.inflictor != null;
            Sig struck = null, struckColored = null;
            int hits = 0;
            for (int i = 0; i < Table.Length; i++)
            {
                var s = Table[i];
                // A row with SelfInflicted set is skipped when that flag differs from whether this
                // hit carries an inflictor.
                if (s.SelfInflicted.HasValue && s.SelfInflicted.Value != selfStruck) continue;
                if (!s.Match(di) || !Holds(inv, body, s)) continue;
                hits++;
                struck = s;
                // Colour breaks the tie between several signatures that match and are held.
                if (s.Color == di.damageColorIndex)
                    struckColored = struckColored == null ? s : Ambiguous;
            }

            // Example: a plain proc-1 single-target hit with both VileCenser and HitOnJump held
            // gives hits = 2. Both rows use Default colour, so a Default-coloured hit leaves
            // struckColored as Ambiguous and no credit is given. With only one of them held, hits
            // = 1 and that row wins whatever the colour.
            var winner = hits == 1 ? struck : struckColored;
            if (winner == null || winner == Ambiguous) return false;
            // The delegates run again here, so the key uses the catalog indices current at this
            // call.
            key = winner.Body != null ? SourceKey.Pack(SourceKind.Skill, (int)winner.Skill)
                : winner.Item != null ? SourceKey.Pack(SourceKind.Item, (int)winner.Item().itemIndex)
                : SourceKey.Pack(SourceKind.Equipment, (int)winner.Equipment().equipmentIndex);
            return true;
        }

        /// <summary>
        /// Body rows match on the attacker's body index and ignore the inventory. Item rows need an
        /// effective count above zero, and equipment rows need that equipment in the current slot.
        /// </summary>
        private static bool Holds(Inventory inv, CharacterBody body, Sig s)
        {
            if (s.Body != null)
            {
                var target = s.Body();
                return target != null && body != null && body.bodyIndex == target.bodyIndex;
            }
            if (s.Item != null)
            {
                var target = s.Item();
                return target != null && inv.GetItemCountEffective(target) > 0;
            }
            var ed = s.Equipment();
            return ed != null && inv.currentEquipmentIndex == ed.equipmentIndex;
        }
    }
}
