// Stand-in for the game's (RoR2) definitions and catalogs: items, equipment, buffs, bodies,
// projectiles, scenes, skills, pickups, DoTs and language tokens. Empty until the host's part
// registers its content; the content statics (RoR2Content.Items.Behemoth, ...) are then filled
// from the catalogs by name.
using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public class ItemDef : UnityEngine.Object
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public string nameToken;
        public Sprite pickupIconSprite;
    }

    public class EquipmentDef : UnityEngine.Object
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public string nameToken;
        public Sprite pickupIconSprite;
    }

    public class BuffDef : UnityEngine.Object
    {
        public Sprite iconSprite;
    }

    public class SceneDef : UnityEngine.Object
    {
        public string cachedName;
        public string nameToken;
        public SceneType sceneType = SceneType.Stage;
    }

    public static class ItemCatalog
    {
        private static readonly List<ItemDef> Defs = new List<ItemDef>();

        public static int itemCount => Defs.Count;

        public static ItemDef Register(string name, string nameToken)
        {
            var def = new ItemDef { name = name, nameToken = nameToken, itemIndex = (ItemIndex)Defs.Count };
            Defs.Add(def);
            return def;
        }

        public static ItemDef GetItemDef(ItemIndex itemIndex)
            => itemIndex >= 0 && (int)itemIndex < Defs.Count ? Defs[(int)itemIndex] : null;

        public static ItemIndex FindItemIndex(string itemName)
        {
            foreach (ItemDef def in Defs)
                if (def.name == itemName) return def.itemIndex;
            return ItemIndex.None;
        }
    }

    public static class EquipmentCatalog
    {
        private static readonly List<EquipmentDef> Defs = new List<EquipmentDef>();

        public static EquipmentDef Register(string name, string nameToken)
        {
            var def = new EquipmentDef { name = name, nameToken = nameToken, equipmentIndex = (EquipmentIndex)Defs.Count };
            Defs.Add(def);
            return def;
        }

        public static EquipmentDef GetEquipmentDef(EquipmentIndex equipmentIndex)
            => equipmentIndex >= 0 && (int)equipmentIndex < Defs.Count ? Defs[(int)equipmentIndex] : null;

        public static EquipmentIndex FindEquipmentIndex(string equipmentName)
        {
            foreach (EquipmentDef def in Defs)
                if (def.name == equipmentName) return def.equipmentIndex;
            return EquipmentIndex.None;
        }
    }

    public static class BuffCatalog
    {
        private static readonly List<BuffDef> Defs = new List<BuffDef>();

        public static BuffDef Register(string name)
        {
            var def = new BuffDef { name = name };
            Defs.Add(def);
            return def;
        }

        public static BuffDef FindBuffDef(string name) => Defs.Find(d => d.name == name);
    }

    /// <summary>Body prefabs: inactive GameObjects outside any scene, each with its CharacterBody.</summary>
    public static class BodyCatalog
    {
        private static readonly List<GameObject> Prefabs = new List<GameObject>();

        public static CharacterBody Register(string name, string baseNameToken)
        {
            var prefab = new GameObject(name) { IsPrefab = true };
            var body = prefab.AddComponent<CharacterBody>();
            body.bodyIndex = (BodyIndex)Prefabs.Count;
            body.baseNameToken = baseNameToken;
            body.skillLocator = prefab.AddComponent<SkillLocator>();
            Prefabs.Add(prefab);
            return body;
        }

        public static GameObject GetBodyPrefab(BodyIndex bodyIndex)
            => bodyIndex >= 0 && (int)bodyIndex < Prefabs.Count ? Prefabs[(int)bodyIndex] : null;

        public static CharacterBody GetBodyPrefabBodyComponent(BodyIndex bodyIndex)
        {
            GameObject prefab = GetBodyPrefab(bodyIndex);
            return prefab != null ? prefab.GetComponent<CharacterBody>() : null;
        }

        public static string GetBodyName(BodyIndex bodyIndex)
        {
            GameObject prefab = GetBodyPrefab(bodyIndex);
            return prefab != null ? prefab.name : null;
        }

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            for (int i = 0; i < Prefabs.Count; i++)
                if (Prefabs[i].name == bodyName) return (BodyIndex)i;
            return BodyIndex.None;
        }

        public static GameObject FindBodyPrefab(string bodyName) => GetBodyPrefab(FindBodyIndex(bodyName));
    }

    public static class SceneCatalog
    {
        private static readonly List<SceneDef> Defs = new List<SceneDef>();

        public static SceneDef Register(string cachedName, string nameToken, SceneType sceneType)
        {
            var def = new SceneDef { name = cachedName, cachedName = cachedName, nameToken = nameToken, sceneType = sceneType };
            Defs.Add(def);
            return def;
        }

        public static SceneDef FindSceneDef(string name) => Defs.Find(d => d.cachedName == name);

        /// <summary>The scene the current Stage plays; null between stages.</summary>
        public static SceneDef GetSceneDefForCurrentScene() => Stage.instance != null ? Stage.instance.sceneDef : null;
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public Sprite iconSprite;

        /// <summary>The icon as a direct reference: the stand-in has no asset bundles to load from.</summary>
        public AssetOrDirectReference<Sprite> GetIconAODR(bool loadAsync, Action<Sprite> onLoaded, object onFailed)
            => new AssetOrDirectReference<Sprite> { directRef = iconSprite };
    }

    /// <summary>Items take the pickup indexes from 0, equipment follows them.</summary>
    public static class PickupCatalog
    {
        /// <summary>
        /// Pickup indexes here come from arithmetic on the catalog index: an item keeps its own
        /// index and equipment starts at this base. The game maps both through lookup tables it
        /// builds when its pickup catalog is set up, so values computed here need not match the
        /// game's.
        /// </summary>
        private const int EquipmentBase = 100000;

        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => new PickupIndex((int)itemIndex);

        public static PickupIndex FindPickupIndex(EquipmentIndex equipmentIndex) => new PickupIndex(EquipmentBase + (int)equipmentIndex);

        public static PickupDef GetPickupDef(PickupIndex pickupIndex)
        {
            if (pickupIndex.value < 0) return null;
            Sprite icon;
            if (pickupIndex.value < EquipmentBase)
            {
                ItemDef item = ItemCatalog.GetItemDef((ItemIndex)pickupIndex.value);
                if (item == null) return null;
                icon = item.pickupIconSprite;
            }
            else
            {
                EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)(pickupIndex.value - EquipmentBase));
                if (equipment == null) return null;
                icon = equipment.pickupIconSprite;
            }
            return new PickupDef { pickupIndex = pickupIndex, iconSprite = icon };
        }
    }

    public static class Language
    {
        private static readonly Dictionary<string, string> Strings = new Dictionary<string, string>();

        public static void Register(string token, string text) => Strings[token] = text;

        /// <summary>The registered text, else the token itself, as the game does for a missing string.</summary>
        public static string GetString(string token)
            => token != null && Strings.TryGetValue(token, out string text) ? text : token;
    }

    public class DotController : MonoBehaviour
    {
        public enum DotIndex
        {
            None = -1, Bleed, Burn, Helfire, PercentBurn, Poison, Blight, SuperBleed, StrongerBurn, Fracture, Count = 14,
        }

        public class DotDef
        {
            public BuffDef associatedBuff;
        }

        private static readonly Dictionary<DotIndex, DotDef> Defs = new Dictionary<DotIndex, DotDef>();

        public static void RegisterDotDef(DotIndex dotIndex, BuffDef associatedBuff) => Defs[dotIndex] = new DotDef { associatedBuff = associatedBuff };

        public static DotDef GetDotDef(DotIndex dotIndex) => Defs.TryGetValue(dotIndex, out DotDef def) ? def : null;
    }

    /// <summary>Projectile prefabs: inactive GameObjects outside any scene.</summary>
    public static class ProjectileCatalog
    {
        private static readonly List<GameObject> Prefabs = new List<GameObject>();

        public static GameObject Register(string name)
        {
            var prefab = new GameObject(name) { IsPrefab = true };
            prefab.AddComponent<RoR2.Projectile.ProjectileController>().catalogIndex = Prefabs.Count;
            Prefabs.Add(prefab);
            return prefab;
        }

        public static int FindProjectileIndex(string projectileName) => Prefabs.FindIndex(p => p.name == projectileName);

        public static GameObject GetProjectilePrefab(int projectileIndex)
            => projectileIndex >= 0 && projectileIndex < Prefabs.Count ? Prefabs[projectileIndex] : null;
    }

    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef Behemoth, GhostOnKill, Ghost, ShockNearby, SprintWisp, ExplodeOnDeath,
                BleedOnHitAndExplode, FallBoots, IgniteOnKill, NovaOnHeal;
        }

        public static class Equipment
        {
            public static EquipmentDef BFG, Lightning, CommandMissile;
        }
    }

    public static class DLC1Content
    {
        public static class Items
        {
            public static ItemDef GummyCloneIdentifier, ChainLightningVoid, MissileVoid, ElementalRingVoid,
                ExplodeOnDeathVoid, RandomEquipmentTrigger;
        }

        public static class Equipment
        {
            public static EquipmentDef GummyClone;
        }
    }

    public static class DLC2Content
    {
        public static class Items
        {
            public static ItemDef DelayedDamage, IncreasePrimaryDamage;
        }
    }

    public static class DLC3Content
    {
        public static class Items
        {
            public static ItemDef JumpDamageStrike, ShieldBooster;
        }
    }

    public static class DLC4Content
    {
        public static class Items
        {
            public static ItemDef CausticPheromones, VileCenser, HitOnJump, PassiveBigMan, PageWarpGate, HelpWake;
        }

        public static class Buffs
        {
            public static BuffDef MalignantAttractionActive;
        }

        public static class BodyPrefabs
        {
            public static CharacterBody Enforcer2Body;
        }
    }
}

namespace RoR2.ContentManagement
{
    public class AssetOrDirectReference<T> where T : UnityEngine.Object
    {
        public T directRef;

        public T Result => directRef;
        /// <summary>
        /// In this stub IsLoading is always false and LoadAsync does nothing, so Result is only
        /// ever the direct reference. The game's type can also load the asset by address, and then
        /// reports loading until that finishes.
        /// </summary>
        public bool IsLoading() => false;
        public void LoadAsync() { }
    }

    public static class ContentManager
    {
        /// <summary>Stand-in for content loading: points every content static at the definition
        /// registered under the field's name (null when none is).</summary>
        public static void PopulateStatics()
        {
            foreach (Type pack in new[] { typeof(RoR2Content), typeof(DLC1Content), typeof(DLC2Content), typeof(DLC3Content), typeof(DLC4Content) })
                foreach (Type group in pack.GetNestedTypes())
                    foreach (FieldInfo field in group.GetFields(BindingFlags.Public | BindingFlags.Static))
                        field.SetValue(null, Find(field.FieldType, field.Name));
        }

        private static object Find(Type type, string name)
        {
            if (type == typeof(ItemDef)) return ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(name));
            if (type == typeof(EquipmentDef)) return EquipmentCatalog.GetEquipmentDef(EquipmentCatalog.FindEquipmentIndex(name));
            if (type == typeof(BuffDef)) return BuffCatalog.FindBuffDef(name);
            return BodyCatalog.GetBodyPrefabBodyComponent(BodyCatalog.FindBodyIndex(name));
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : UnityEngine.Object
    {
        public string skillName;
        public string skillNameToken;
        public Sprite icon;
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public int catalogIndex = -1;
    }
}
