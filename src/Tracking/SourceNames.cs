/*
 * Turns a packed source key into a display label and an icon for a damage source, by splitting the
 * key into a kind and an id and sending each kind to the game catalogs and the language table.
 * Labels step down from a localized name to an internal name to a generic word. Static
 * dictionaries keep results across calls: proc labels and item keys, found proc icons, portraits,
 * pickup icons, and the skill last seen in each body slot. NoteSkill and live reads in SkillDefFor
 * fill the skill memo, so a skill can still be named after its body is gone. Pickup icons load
 * asynchronously, so they may only appear on a later call.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace DpsMeter.Tracking
{
    // Label and art lookups behind a packed source key.
    public static class SourceNames
    {
        /// <summary>
        /// Gives the catalog name to search for these procs in place of the enum's own name.
        /// ProcLabel, ProcIcon and TryProcItem all consult it; any proc not listed is searched by
        /// proc.ToString().
        /// </summary>
        private static readonly Dictionary<ProcType, string> ProcItemOverrides = new Dictionary<ProcType, string>
        {
            { (ProcType)16, "FireballsOnHit" },
            { (ProcType)12, "IceRing" },
            { (ProcType)23, "StunAndPierce" },
            { (ProcType)10, "NovaOnHeal" },
        };
        /// <summary>
        /// Holds every finished proc label, fallbacks included, so each proc is resolved against
        /// the catalogs once.
        /// </summary>
        private static readonly Dictionary<ProcType, string> ProcLabelCache = new Dictionary<ProcType, string>();

        /// <summary>
        /// Dot ids with no entry here are labelled "Damage over time" by Label.
        /// </summary>
        private static readonly Dictionary<DotController.DotIndex, string> DotLabels = new Dictionary<DotController.DotIndex, string>
        {
            { DotController.DotIndex.Bleed, "Bleed" }, { DotController.DotIndex.SuperBleed, "Hemorrhage" },
            { DotController.DotIndex.Burn, "Burn" }, { DotController.DotIndex.StrongerBurn, "Burn (Ignition Tank)" },
            { DotController.DotIndex.PercentBurn, "Overheat" },
            { DotController.DotIndex.Helfire, "Helfire Tincture" },
            { DotController.DotIndex.Poison, "Poison" }, { DotController.DotIndex.Blight, "Blight" },
            { DotController.DotIndex.Fracture, "Collapse" }, { (DotController.DotIndex)9, "Lunar Ruin" },
            { (DotController.DotIndex)10, "Frost" }, { (DotController.DotIndex)11, "Electrocution (Faulty Conductor)" },
        };

        /// <summary>
        /// Keyed as body index times 16 plus the slot byte: body 3 with a slot byte of 2 gives key
        /// 50. Keys from different bodies stay apart only while the slot byte is below 16.
        /// </summary>
        private static readonly Dictionary<int, SkillDef> SkillSeen = new Dictionary<int, SkillDef>();

        /// <summary>
        /// Splits the key with SourceKey, then hands the id to the helper for its kind. Skill is
        /// the only kind that uses body, which may be null.
        /// </summary>
        public static string Label(int key, CharacterBody body)
        {
            SourceKind kind = SourceKey.KindOf(key);
            int id = SourceKey.IdOf(key);
            switch (kind)
            {
                case SourceKind.Skill: return SkillLabel(id, body);
                case SourceKind.Proc: return ProcLabel((ProcType)id);
                case SourceKind.Dot: return DotLabels.TryGetValue((DotController.DotIndex)id, out string dot) ? dot : "Damage over time";
                case SourceKind.Item: return ItemLabel(id);
                case SourceKind.Equipment: return EquipmentLabel(id);
                case SourceKind.Minion: return MinionLabel(id);
                case SourceKind.Attacker: return AttackerLabel(id);
                case SourceKind.Projectile: return ProjectileLabel(id);
                // Hazard ids not listed below fall through to the plain word "Hazard".
                case SourceKind.Hazard: switch (id)
                {
                    case (int)HazardId.Fall: return "Fall damage";
                    case (int)HazardId.Lava: return "Lava";
                    case (int)HazardId.Environment: return "Environment";
                    case (int)HazardId.Impact: return "Impact";
                    case (int)HazardId.WarpGate: return "Warp Gate";
                    case (int)HazardId.CompulsionMeteors: return "Meteor Shower (Compulsion)";
                    case (int)HazardId.NanoBug: return "Nano Bug";
                    case (int)HazardId.MimicEscape: return "Mimic Escape";
                    default: return "Hazard";
                }
                case SourceKind.GenericItem: return "Item (unspecified)";
                case SourceKind.ItemBlast: return "Item explosion (unidentified)";
                default: return "Unattributed";
            }
        }

        private static string ProcLabel(ProcType proc)
        {
            if (ProcLabelCache.TryGetValue(proc, out string cached)) return cached;
            // If the proc has no override, its enum name is searched in the item catalog first and
            // then in the equipment catalog.
            if (!ProcItemOverrides.TryGetValue(proc, out string name)) name = proc.ToString();
            string label = null;
            ItemIndex item = ItemCatalog.FindItemIndex(name);
            if (item != ItemIndex.None)
            {
                ItemDef def = ItemCatalog.GetItemDef(item);
                if (def)
                {
                    string text = Language.GetString(def.nameToken);
                    // Language.GetString hands back the token itself when no entry exists, so
                    // matching the token counts as no name found.
                    if (!string.IsNullOrEmpty(text) && text != def.nameToken) label = text;
                }
            }
            if (label == null)
            {
                EquipmentIndex equipment = EquipmentCatalog.FindEquipmentIndex(name);
                if (equipment != EquipmentIndex.None)
                {
                    EquipmentDef def = EquipmentCatalog.GetEquipmentDef(equipment);
                    if (def)
                    {
                        string text = Language.GetString(def.nameToken);
                        if (!string.IsNullOrEmpty(text) && text != def.nameToken) label = text;
                    }
                }
            }
            // With neither catalog matching, the enum name is the label, and it is cached like any
            // other result.
            if (label == null) label = proc.ToString();
            ProcLabelCache[proc] = label;
            return label;
        }

        /// <summary>
        /// Removed wherever they occur inside a prefab name, not only at its ends.
        /// </summary>
        private static readonly string[] ProjectileJunk = { "Projectile", "DotZone", "Simple", "Ghost", "VFX", "Child" };

        private static string ProjectileLabel(int index)
        {
            // A negative index or a missing prefab yields "Attack" rather than a catalog error.
            if (index < 0) return "Attack";
            GameObject prefab = ProjectileCatalog.GetProjectilePrefab(index);
            if (!prefab) return "Attack";
            string name = prefab.name;
            // These names are checked before stripping, because they map to an elite's label
            // rather than a spaced-out prefab name.
            if (name == "LightningStake") return "Overloading elite";
            if (name.StartsWith("AffixAurelionite", System.StringComparison.Ordinal)) return "Gilded elite";
            foreach (string junk in ProjectileJunk) name = name.Replace(junk, "");
            System.Text.StringBuilder sb = new System.Text.StringBuilder(name.Length + 6);
            for (int i = 0; i < name.Length; i++)
            {
                // A space goes only before an uppercase letter whose previous letter is not
                // uppercase. "BigRockProjectileGhost" loses "Projectile" and "Ghost" to become
                // "BigRock" and then "Big Rock". A run of capitals such as "EMPBlast" stays
                // unsplit.
                if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1])) sb.Append(' ');
                sb.Append(name[i]);
            }
            // A name made only of stripped parts ends empty and falls back to "Attack".
            return sb.Length == 0 ? "Attack" : sb.ToString();
        }

        private static string MinionLabel(int id)
        {
            // The minion id carries a body index that SourceKey.MinionBody pulls out. An
            // unresolved body gives "Minion".
            string label = AttackerLabel(SourceKey.MinionBody(id));
            if (string.IsNullOrEmpty(label) || label == "Unknown") label = "Minion";
            // The GummyClone bit in the id adds the equipment's name in brackets. If the def is
            // null, the IsNullOrEmpty check short-circuits before def.nameToken is read, and
            // "Goobo Jr." is used.
            if ((id & SourceKey.GummyClone) == 0) return label;
            EquipmentDef def = RoR2.DLC1Content.Equipment.GummyClone;
            string equipment = def ? Language.GetString(def.nameToken) : null;
            return label + " (" + ((string.IsNullOrEmpty(equipment) || equipment == def.nameToken) ? "Goobo Jr." : equipment) + ")";
        }

        private static SkillDef SkillDefFor(int id, CharacterBody body, out DamageSource slot)
        {
            slot = SourceKey.SkillSlot(id);
            BodyIndex index = SourceKey.SkillBody(id);
            // If the key holds no body, the caller's body supplies the index.
            if (index == BodyIndex.None && body) index = body.bodyIndex;
            // Uses the same key layout as SkillSeen and NoteSkill, so all three share entries.
            int slotKey = (int)index * 16 + (byte)slot;
            // A live read from the wearer beats the last one watched; the memo stays for labels read after the body is gone.
            if (body && body.bodyIndex == index && body.gameObject.scene.IsValid())
            {
                SkillDef live = SlotOf(body.skillLocator, slot)?.skillDef;
                // A live read also refreshes the memo. A body in an invalid scene, or a different
                // body, skips straight to the memo.
                if (live) { SkillSeen[slotKey] = live; return live; }
            }
            // Returns null when this body and slot were never recorded.
            return SkillSeen.TryGetValue(slotKey, out SkillDef def) ? def : null;
        }

        /// <summary>
        /// Records the skill in a slot while the body exists, so labels and icons can still be
        /// resolved after it is destroyed.
        /// </summary>
        internal static void NoteSkill(CharacterBody body, DamageSource slot)
        {
            if (!body) return;
            SkillDef def = SlotOf(body.skillLocator, slot)?.skillDef;
            if (def) SkillSeen[(int)body.bodyIndex * 16 + (byte)slot] = def;
        }

        private static GenericSkill SlotOf(SkillLocator loc, DamageSource slot)
        {
            if (!loc) return null;
            GenericSkill found = slot == DamageSource.Primary ? loc.primary
                : slot == DamageSource.Secondary ? loc.secondary
                : slot == DamageSource.Utility ? loc.utility
                : slot == DamageSource.Special ? loc.special : null;
            // Unity's overloaded truth test turns a destroyed component into a true null, so
            // callers' ?. checks also stop on destroyed slots.
            return found ? found : null;
        }

        private static string SkillLabel(int id, CharacterBody body)
        {
            SkillDef def = SkillDefFor(id, body, out DamageSource slot);
            string slotName = SlotName(slot);
            // Slots other than the four named ones give "Skill" with no skill name, even when a
            // def was found.
            if (!def || slotName == "Skill") return slotName;
            string skill = Language.GetString(def.skillNameToken);
            // When the skill token has no translation, the def's internal skillName is used, and
            // the bare slot name if that is also empty.
            if (string.IsNullOrEmpty(skill) || skill == def.skillNameToken) skill = def.skillName;
            return string.IsNullOrEmpty(skill) ? slotName : slotName + " (" + skill + ")";
        }

        private static string SlotName(DamageSource slot)
        {
            switch (slot)
            {
                case DamageSource.Primary: return "Primary";
                case DamageSource.Secondary: return "Secondary";
                case DamageSource.Utility: return "Utility";
                case DamageSource.Special: return "Special";
                default: return "Skill";
            }
        }

        private static string ItemLabel(int id)
        {
            if (id < 0) return "Item";
            ItemDef def = ItemCatalog.GetItemDef((ItemIndex)id);
            if (!def) return "Item";
            string name = Language.GetString(def.nameToken);
            // A missing locale entry comes back as the key itself.
            if (string.IsNullOrEmpty(name) || name == def.nameToken) name = string.IsNullOrEmpty(def.name) ? "Item" : def.name;
            // One item is shown as its effect with the item name in brackets, checked only when
            // that item def is loaded.
            if (RoR2.RoR2Content.Items.GhostOnKill && id == (int)RoR2.RoR2Content.Items.GhostOnKill.itemIndex) return "Ghosts (" + name + ")";
            // The item BigManPassive matches is relabelled with the passive skill's name, but only
            // if that name has a translation; otherwise the item name stays.
            if (BigManPassive(id, out SkillLocator.PassiveSkill passive))
            {
                string passiveName = Language.GetString(passive.skillNameToken);
                if (!string.IsNullOrEmpty(passiveName) && passiveName != passive.skillNameToken) return "Passive (" + passiveName + ")";
            }
            return name;
        }

        private static string EquipmentLabel(int id)
        {
            if (id < 0) return "Equipment";
            EquipmentDef def = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)id);
            if (!def) return "Equipment";
            string name = Language.GetString(def.nameToken);
            if (string.IsNullOrEmpty(name) || name == def.nameToken) name = string.IsNullOrEmpty(def.name) ? "Equipment" : def.name;
            return name;
        }

        private static string AttackerLabel(int bodyIndex)
        {
            // Negative indices mean no body and give "Unknown". MinionLabel relies on that exact
            // word to choose "Minion" instead.
            if (bodyIndex < 0) return "Unknown";
            CharacterBody body = BodyCatalog.GetBodyPrefabBodyComponent((BodyIndex)bodyIndex);
            if (body && !string.IsNullOrEmpty(body.baseNameToken))
            {
                string token = Language.GetString(body.baseNameToken);
                // A translation made only of question marks and spaces is rejected, and the body's
                // catalog name is used.
                if (!string.IsNullOrEmpty(token) && token != body.baseNameToken && token.Trim('?', ' ').Length > 0) return token;
            }
            string name = BodyCatalog.GetBodyName((BodyIndex)bodyIndex);
            return string.IsNullOrEmpty(name) ? "Unknown" : name;
        }

        private static bool BigManPassive(int id, out SkillLocator.PassiveSkill passive)
        {
            passive = default;
            // Matches only one item id, and only when that item def exists. The passive then comes
            // from the "Enforcer2Body" prefab's SkillLocator.
            if (!RoR2.DLC4Content.Items.PassiveBigMan || id != (int)RoR2.DLC4Content.Items.PassiveBigMan.itemIndex) return false;
            GameObject prefab = BodyCatalog.FindBodyPrefab("Enforcer2Body");
            SkillLocator loc = prefab ? prefab.GetComponent<SkillLocator>() : null;
            if (!loc) return false;
            passive = loc.passiveSkill;
            return true;
        }

        private static readonly Dictionary<ProcType, Sprite> ProcIconCache = new Dictionary<ProcType, Sprite>();

        private static Sprite ProcIcon(ProcType proc)
        {
            if (ProcIconCache.TryGetValue(proc, out Sprite cached)) return cached;
            if (!ProcItemOverrides.TryGetValue(proc, out string name)) name = proc.ToString();
            Sprite icon = null;
            ItemIndex item = ItemCatalog.FindItemIndex(name);
            if (item != ItemIndex.None) icon = ItemIcon((int)item);
            if (!icon)
            {
                EquipmentIndex equipment = EquipmentCatalog.FindEquipmentIndex(name);
                if (equipment != EquipmentIndex.None) icon = EquipmentIcon((int)equipment);
            }
            // Only found icons are cached, so a miss is searched again on the next call, unlike
            // ProcLabel, which caches every result.
            if (icon) ProcIconCache[proc] = icon;
            return icon;
        }

        private static Sprite DotIcon(DotController.DotIndex dot)
        {
            // Ids outside 0 to 13 return null without reaching GetDotDef. The icon is the sprite
            // of the dot's associated buff.
            if ((int)dot < 0 || (int)dot >= 14) return null;
            DotController.DotDef def = DotController.GetDotDef(dot);
            return def != null && def.associatedBuff ? def.associatedBuff.iconSprite : null;
        }

        private static readonly Dictionary<int, Sprite> PickupIconCache = new Dictionary<int, Sprite>();
        private static readonly Dictionary<int, RoR2.ContentManagement.AssetOrDirectReference<Sprite>> PickupIconLoading = new Dictionary<int, RoR2.ContentManagement.AssetOrDirectReference<Sprite>>();

        private static Sprite PickupIcon(PickupIndex pickup)
        {
            int key = pickup.value;
            // Null values are cached as well, so a pickup cached as null returns null from here on
            // without another lookup.
            if (PickupIconCache.TryGetValue(key, out Sprite ready)) return ready;
            // iconSprite is the inline sprite; the pickup's own icon asset arrives async.
            PickupDef def = PickupCatalog.GetPickupDef(pickup);
            if (def == null) { PickupIconCache[key] = null; return null; }
            // The inline sprite is used when present; the async path runs only when it is missing.
            if (def.iconSprite) { PickupIconCache[key] = def.iconSprite; return def.iconSprite; }
            if (PickupIconLoading.TryGetValue(key, out RoR2.ContentManagement.AssetOrDirectReference<Sprite> aodr))
            {
                Sprite loaded = aodr.Result;
                if (loaded) { PickupIconCache[key] = loaded; return loaded; }
                // While the asset is still loading, the call returns null. A load that stopped
                // without a result is started again.
                if (!aodr.IsLoading()) aodr.LoadAsync();
            }
            else
            {
                // The first call starts the load, and its callback writes the sprite into
                // PickupIconCache. Later calls then hit the cache at the top. A throw caches null,
                // so that pickup is not tried again.
                try { PickupIconLoading[key] = def.GetIconAODR(true, loaded => PickupIconCache[key] = loaded, null); }
                catch (System.Exception e) { PickupIconCache[key] = null; DpsMeterPlugin.Log?.LogDebug("icon load failed: " + e.Message); }
            }
            return null;
        }

        private static readonly Dictionary<ProcType, string> ProcVoidVariants = new Dictionary<ProcType, string>
        {
            { (ProcType)1, "MissileVoid" }, { (ProcType)3, "ChainLightningVoid" }, { (ProcType)12, "ElementalRingVoid" },
        };

        private static readonly Dictionary<int, int> ProcItemKeyCache = new Dictionary<int, int>();

        internal static bool TryProcItem(ProcType proc, bool corrupted, out int key)
        {
            // Each proc gets two memo slots, for plain and corrupted: proc 12 corrupted gives slot
            // 25.
            int slot = (int)proc * 2 + (corrupted ? 1 : 0);
            // A stored key of 0 means no item or equipment matched, so later calls return false
            // without searching.
            if (ProcItemKeyCache.TryGetValue(slot, out int memo)) { key = memo; return key != 0; }
            string name = null;
            // Corrupted procs search their void variant's name first, and fall back to the
            // override table or the enum name when none is listed.
            if (corrupted) ProcVoidVariants.TryGetValue(proc, out name);
            if (name == null && !ProcItemOverrides.TryGetValue(proc, out name)) name = proc.ToString();
            key = 0;
            ItemIndex item = ItemCatalog.FindItemIndex(name);
            if (item != ItemIndex.None) key = SourceKey.Pack(SourceKind.Item, (int)item);
            else
            {
                EquipmentIndex equipment = EquipmentCatalog.FindEquipmentIndex(name);
                if (equipment != EquipmentIndex.None) key = SourceKey.Pack(SourceKind.Equipment, (int)equipment);
            }
            // Stored even when zero, so a failed search is not repeated.
            ProcItemKeyCache[slot] = key;
            return key != 0;
        }

        /// <summary>
        /// Mirrors Label's dispatch. Kinds with no art, such as unattributed damage, return null,
        /// which callers must handle.
        /// </summary>
        public static Sprite Icon(int key, CharacterBody body)
        {
            SourceKind kind = SourceKey.KindOf(key);
            int id = SourceKey.IdOf(key);
            switch (kind)
            {
                case SourceKind.Item: return ItemIcon(id);
                case SourceKind.Equipment: return EquipmentIcon(id);
                case SourceKind.Proc: return ProcIcon((ProcType)id);
                case SourceKind.Dot: return DotIcon((DotController.DotIndex)id);
                // Goes through the same live-or-memo lookup as the label, so the icon and name
                // agree for a skill.
                case SourceKind.Skill: return SkillDefFor(id, body, out _)?.icon;
                case SourceKind.Minion: return Portrait(SourceKey.MinionBody(id));
                case SourceKind.Attacker: return Portrait(id);
                // The warp gate hazard borrows the PageWarpGate item icon when that item def is
                // loaded. Other hazards have no icon.
                case SourceKind.Hazard: return id == (int)HazardId.WarpGate && RoR2.DLC4Content.Items.PageWarpGate ? ItemIcon((int)RoR2.DLC4Content.Items.PageWarpGate.itemIndex) : null;
                default: return null;
            }
        }

        private static Sprite ItemIcon(int id)
        {
            if (id < 0) return null;
            // The passive's own icon takes priority for the item BigManPassive matches.
            if (BigManPassive(id, out SkillLocator.PassiveSkill passive) && passive.icon) return passive.icon;
            ItemDef def = ItemCatalog.GetItemDef((ItemIndex)id);
            if (!def) return null;
            // Falls back to the pickup icon, which may be null until its async load finishes.
            return def.pickupIconSprite ? def.pickupIconSprite : PickupIcon(PickupCatalog.FindPickupIndex((ItemIndex)id));
        }

        private static Sprite EquipmentIcon(int id)
        {
            if (id < 0) return null;
            EquipmentDef def = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)id);
            if (!def) return null;
            return def.pickupIconSprite ? def.pickupIconSprite : PickupIcon(PickupCatalog.FindPickupIndex((EquipmentIndex)id));
        }

        private static readonly Dictionary<int, Sprite> PortraitCache = new Dictionary<int, Sprite>();

        public static Sprite Portrait(int bodyIndex)
        {
            if (bodyIndex < 0) return null;
            // A null portrait is cached too, so bodies without a texture portrait are not looked
            // up again.
            if (PortraitCache.TryGetValue(bodyIndex, out Sprite cached)) return cached;
            CharacterBody body = BodyCatalog.GetBodyPrefabBodyComponent((BodyIndex)bodyIndex);
            Texture2D texture = body ? body.portraitIcon as Texture2D : null;
            // Builds a sprite over the whole texture with a centered pivot. Portraits that are not
            // a Texture2D give null.
            Sprite sprite = texture ? Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f)) : null;
            PortraitCache[bodyIndex] = sprite;
            return sprite;
        }
    }
}
