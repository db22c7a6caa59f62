/*
 * Converts a packed source key into a readable label for reports and exports. Label splits the key
 * into kind and id and sends it to a per-kind resolver. Most resolvers look the id up in a game
 * catalog, localize its name token and fall back to a generic word when nothing usable comes back.
 * Proc and skill labels are kept in static dictionaries that nothing here clears, so the first
 * label stored for a key is reused. Skill labels depend on the body the caller passes in and fall
 * back to plain slot names without one.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace DpsMeter.Tracking
{
    /// <summary>
    /// Turns a packed source key into a display string. Proc and skill labels are cached.
    /// </summary>
    public static class SourceNames
    {
        /// <summary>
        /// <c>ProcType</c> values whose name doesn't line up with their item name. Everything
        /// else is resolved by asking the item catalog for the proc type's own name.
        /// </summary>
        private static readonly Dictionary<ProcType, string> ProcItemOverrides =
            new Dictionary<ProcType, string>
            {
                { (ProcType)16, "FireballsOnHit" },
                { (ProcType)12, "IceRing" },
                { (ProcType)23, "StunAndPierce" },
            };

        /// <summary>
        /// Filled on the first lookup of each proc type, including the enum-name fallback, so
        /// whatever label is stored first is returned from then on.
        /// </summary>
        private static readonly Dictionary<ProcType, string> ProcLabelCache =
            new Dictionary<ProcType, string>();

        /// <summary>
        /// Display names for damage-over-time types.
        /// </summary>
        private static readonly Dictionary<DotController.DotIndex, string> DotLabels =
            new Dictionary<DotController.DotIndex, string>
            {
                { DotController.DotIndex.Bleed,                  "Bleed" },
                { DotController.DotIndex.SuperBleed,             "Hemorrhage" },
                { DotController.DotIndex.Burn,                   "Burn" },
                { DotController.DotIndex.StrongerBurn,           "Burn (Ignition Tank)" },
                { DotController.DotIndex.PercentBurn,            "Overheat" },
                { DotController.DotIndex.Helfire,                "Helfire Tincture" },
                { DotController.DotIndex.Poison,                 "Poison" },
                { DotController.DotIndex.Blight,                 "Blight" },
                { DotController.DotIndex.Fracture,               "Collapse" },
                { (DotController.DotIndex)9,                     "Lunar Ruin" },
                { (DotController.DotIndex)10,                    "Frost" },
                { (DotController.DotIndex)11,                    "Electrocution (Faulty Conductor)" },
            };

        /// <summary>
        /// Keyed by bodyIndex * 16 + slot value; a body index of 3 with a slot valued 2 gives 50.
        /// </summary>
        private static readonly Dictionary<int, string> SkillLabelCache =
            new Dictionary<int, string>();

        public static string Label(int key, CharacterBody body)
        {
            // The id means something different per kind: a skill slot, proc type, dot index,
            // catalog index or body index.
            var kind = SourceKey.KindOf(key);
            int id = SourceKey.IdOf(key);
            switch (kind)
            {
                case SourceKind.Skill:
                    return SkillLabel((DamageSource)id, body);
                case SourceKind.Proc:
                    return ProcLabel((ProcType)id);
                case SourceKind.Dot:
                    // An unknown dot index leaves dot null and yields the generic label.
                    DotLabels.TryGetValue((DotController.DotIndex)id, out var dot);
                    return dot ?? "Damage over time";
                case SourceKind.Item:
                    return ItemLabel(id);
                case SourceKind.Equipment:
                    return EquipmentLabel(id);
                case SourceKind.Minion:
                    return MinionLabel(id);
                case SourceKind.Attacker:
                    return AttackerLabel(id);
                case SourceKind.Projectile:
                    return ProjectileLabel(id);
                case SourceKind.Hazard:
                    return "Hazard";
                case SourceKind.GenericItem:
                    return "Item (unspecified)";
                case SourceKind.ItemBlast:
                    return "Item explosion (unidentified)";
                default:
                    return "Unattributed";
            }
        }

        private static string ProcLabel(ProcType proc)
        {
            // A cached label returns without touching any catalog.
            if (ProcLabelCache.TryGetValue(proc, out var cached)) return cached;

            // The name to search for is the override when one exists, else the proc type's enum
            // name.
            if (!ProcItemOverrides.TryGetValue(proc, out var itemName))
                itemName = proc.ToString();

            string label = null;

            // Proc types mostly share their item's name. Where one doesn't, it is listed
            // in ProcItemOverrides above.
            var itemIndex = ItemCatalog.FindItemIndex(itemName);
            if (itemIndex != ItemIndex.None)
            {
                var itemDef = ItemCatalog.GetItemDef(itemIndex);
                if (itemDef != null)
                {
                    var name = Language.GetString(itemDef.nameToken);
                    // A result equal to the token itself is treated as untranslated and rejected.
                    if (!string.IsNullOrEmpty(name) && name != itemDef.nameToken)
                        label = name;
                }
            }

            // Equipment procs live in a different catalog.
            if (label == null)
            {
                // The equipment catalog is searched with the same name only when the item step
                // produced nothing.
                var eqIndex = EquipmentCatalog.FindEquipmentIndex(itemName);
                if (eqIndex != EquipmentIndex.None)
                {
                    var eqDef = EquipmentCatalog.GetEquipmentDef(eqIndex);
                    if (eqDef != null)
                    {
                        var name = Language.GetString(eqDef.nameToken);
                        if (!string.IsNullOrEmpty(name) && name != eqDef.nameToken)
                            label = name;
                    }
                }
            }

            // With no catalog match the label is the proc type's enum name, and that is cached
            // too.
            label = label ?? proc.ToString();
            ProcLabelCache[proc] = label;
            return label;
        }

        private static string SkillLabel(DamageSource slot, CharacterBody body)
        {
            // Combines body type and slot so different survivors keep separate labels for the same
            // slot; while the body's scene is invalid, only the cache or SlotName is used.
            int cacheKey = body != null ? ((int)body.bodyIndex * 16 + (int)slot) : -1;

            // While the body's scene is being torn down, reuse the cached label or fall
            // back to the slot name.
            if (body != null && !body.gameObject.scene.IsValid())
                return SkillLabelCache.TryGetValue(cacheKey, out var gone) ? gone : SlotName(slot);

            // With no body, skill stays null and the slot name is returned at the skillDef check
            // without caching.
            var skills = body != null ? body.skillLocator : null;
            GenericSkill skill = null;
            string slotName;

            switch (slot)
            {
                case DamageSource.Primary: slotName = "Primary"; skill = skills?.primary; break;
                case DamageSource.Secondary: slotName = "Secondary"; skill = skills?.secondary; break;
                case DamageSource.Utility: slotName = "Utility"; skill = skills?.utility; break;
                case DamageSource.Special: slotName = "Special"; skill = skills?.special; break;
                // Damage sources other than the four skill slots return "Skill" and are never
                // cached.
                default: return "Skill";
            }

            var skillDef = skill != null ? skill.skillDef : null;
            // A missing skill def returns the slot name uncached, so a later call with a loaded
            // body can still build and store the full label.
            if (skillDef == null) return slotName;

            // Prefer the localized name; fall back to the skill's internal name.
            var labelName = Language.GetString(skillDef.skillNameToken);
            // Falls back to the skill's internal name when the token is missing or untranslated.
            if (string.IsNullOrEmpty(labelName) || labelName == skillDef.skillNameToken)
                labelName = skillDef.skillName;

            // A name gives "Secondary (name)"; an empty one gives just "Secondary". Only this form
            // is cached.
            var label = string.IsNullOrEmpty(labelName) ? slotName : slotName + " (" + labelName + ")";
            SkillLabelCache[cacheKey] = label;
            return label;
        }

        /// <summary>
        /// Same slot names as SkillLabel, used when the body's scene is gone and nothing was
        /// cached.
        /// </summary>
        private static string SlotName(DamageSource slot)
        {
            switch (slot)
            {
                case DamageSource.Special: return "Special";
                case DamageSource.Utility: return "Utility";
                case DamageSource.Secondary: return "Secondary";
                case DamageSource.Primary: return "Primary";
                default: return "Skill";
            }
        }

        private static string ItemLabel(int id)
        {
            // Negative ids return the generic word without a catalog call.
            if (id < 0) return "Item";
            var def = ItemCatalog.GetItemDef((ItemIndex)id);
            if (def == null) return "Item";
            var name = Language.GetString(def.nameToken);
            // An empty or untranslated name also yields "Item".
            return !string.IsNullOrEmpty(name) && name != def.nameToken ? name : "Item";
        }

        private static string EquipmentLabel(int id)
        {
            if (id < 0) return "Equipment";
            var def = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)id);
            if (def == null) return "Equipment";
            var name = Language.GetString(def.nameToken);
            // Only an empty name falls back here; a name equal to its token is returned as given.
            return !string.IsNullOrEmpty(name) ? name : "Equipment";
        }

        private static string AttackerLabel(int bodyIndex)
        {
            // Negative body indexes return "Unknown".
            if (bodyIndex < 0) return "Unknown";
            // The body component of the catalog's prefab, not of a live instance.
            var body = BodyCatalog.GetBodyPrefabBodyComponent((BodyIndex)bodyIndex);
            if (body != null && !string.IsNullOrEmpty(body.baseNameToken))
            {
                var name = Language.GetString(body.baseNameToken);
                if (!string.IsNullOrEmpty(name) && name != body.baseNameToken) return name;
            }
            // When localization gives nothing usable, the catalog's internal body name is used,
            // then "Unknown".
            var fallback = BodyCatalog.GetBodyName((BodyIndex)bodyIndex);
            return !string.IsNullOrEmpty(fallback) ? fallback : "Unknown";
        }

        /// <summary>
        /// Fragments dropped from projectile prefab names before they are split into words.
        /// </summary>
        private static readonly string[] ProjectileJunk =
        {
            "Projectile", "DotZone", "Simple", "Ghost", "VFX", "Child",
        };

        /// <summary>
        /// Names a projectile from its prefab name; a few prefabs get fixed labels.
        /// </summary>
        private static string ProjectileLabel(int index)
        {
            // A negative index or a missing prefab both give "Attack".
            if (index < 0) return "Attack";
            var prefab = ProjectileCatalog.GetProjectilePrefab(index);
            if (prefab == null) return "Attack";

            var name = prefab.name;

            // The fixed labels are checked first because they match the raw prefab name, before
            // fragments are removed.
            if (name == "LightningStake") return "Overloading elite";

            if (name.StartsWith("AffixAurelionite", StringComparison.Ordinal))
                return "Gilded elite";

            // Replace removes every occurrence anywhere in the name, not only at the ends.
            foreach (var junk in ProjectileJunk)
                name = name.Replace(junk, "");

            // Split the camel-case prefab name into words.
            var sb = new System.Text.StringBuilder(name.Length + 6);
            for (int i = 0; i < name.Length; i++)
            {
                // A space goes in only where an uppercase letter follows a non-uppercase one, so
                // "BigFireBall" becomes "Big Fire Ball" while "AOEBlast" stays joined.
                if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1]))
                    sb.Append(' ');
                sb.Append(name[i]);
            }
            // A name made only of removed fragments ends empty and gets "Attack".
            return sb.Length > 0 ? sb.ToString() : "Attack";
        }

        private static string MinionLabel(int bodyIndex)
        {
            // Reuses the attacker naming and turns its "Unknown" into "Minion".
            var name = AttackerLabel(bodyIndex);
            return !string.IsNullOrEmpty(name) && name != "Unknown" ? name : "Minion";
        }
    }
}
