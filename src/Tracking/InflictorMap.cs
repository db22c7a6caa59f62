/*
 * Maps the GameObject that inflicted a hit to a packed key from SourceKey. Load fills a
 * prefab-name to owner-name table once from an embedded resource. TryResolve treats an inflictor
 * other than the attacker that has a CharacterBody as a minion. Otherwise it looks up the prefab
 * name and turns the owner name into an item or equipment key through ItemCatalog and
 * EquipmentCatalog. Results, failures included, are cached per projectile catalog index, per
 * prefab name and per instance id, so repeat hits skip the string work. Until Load has run, only
 * minions resolve.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace DpsMeter.Tracking
{
    public static class InflictorMap
    {
        /// <summary>
        /// Stays null until Load runs; TryResolve treats null as meaning that only minions can be
        /// resolved.
        /// </summary>
        private static Dictionary<string, string> _prefabToOwner;
        private static readonly Dictionary<int, int> _byProjectile = new Dictionary<int, int>(128);
        private static readonly Dictionary<string, int> _byName = new Dictionary<string, int>(128);
        /// <summary>
        /// Keyed by GetInstanceID; cleared wholesale once it reaches MaxInstances entries, so it
        /// cannot grow without bound.
        /// </summary>
        private static readonly Dictionary<int, int> _byInstance = new Dictionary<int, int>(128);
        private const int MaxInstances = 4096;
        /// <summary>
        /// Cached for lookups that failed, so a miss is remembered and not retried.
        /// </summary>
        private const int Unresolved = int.MinValue;

        public static int Count => _prefabToOwner?.Count ?? 0;

        public static void Load()
        {
            // Runs at most once: after the table exists, even left empty because no resource
            // matched, later calls return at once.
            if (_prefabToOwner != null) return;
            _prefabToOwner = new Dictionary<string, string>(2048, StringComparer.Ordinal);
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resource = null;
            foreach (var name in assembly.GetManifestResourceNames())
                if (name.EndsWith("inflictors.txt", StringComparison.Ordinal)) { resource = name; break; }
            if (resource == null) return;
            using (Stream stream = assembly.GetManifestResourceStream(resource))
            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int sep = line.IndexOf('=');
                    // Skips lines with no '=', with nothing before it, or with nothing after it;
                    // for 'Foo=Bar' the key is Foo and the value Bar, and a later line with the
                    // same key overwrites the earlier one.
                    if (sep <= 0 || sep == line.Length - 1) continue;
                    _prefabToOwner[line.Substring(0, sep)] = line.Substring(sep + 1);
                }
            }
        }

        public static bool TryResolve(GameObject inflictor, GameObject attacker, out int key)
        {
            key = 0;
            if (inflictor == null) return false;
            // An inflictor that is the attacker itself is never counted as a minion and falls
            // through to the table lookup.
            if (!ReferenceEquals(inflictor, attacker))
            {
                CharacterBody body = inflictor.GetComponent<CharacterBody>();
                if (body != null && body.bodyIndex >= 0)
                {
                    key = SourceKey.Pack(SourceKind.Minion, (int)body.bodyIndex);
                    return true;
                }
            }
            if (_prefabToOwner == null) return false;

            ProjectileController projectile = inflictor.GetComponent<ProjectileController>();
            if (projectile != null)
            {
                int catalog = projectile.catalogIndex;
                // A cached Unresolved still sets key, but the false return tells callers not to
                // use it.
                if (_byProjectile.TryGetValue(catalog, out int cached)) { key = cached; return cached != Unresolved; }
                int resolved = ResolveByName(inflictor.name);
                _byProjectile[catalog] = resolved;
                key = resolved;
                return resolved != Unresolved;
            }
            int instance = inflictor.GetInstanceID();
            if (!_byInstance.TryGetValue(instance, out int resolvedInstance))
            {
                string prefab = StripClone(inflictor.name);
                if (!_byName.TryGetValue(prefab, out resolvedInstance))
                {
                    resolvedInstance = ResolveOwner(prefab);
                    _byName[prefab] = resolvedInstance;
                }
                // Clearing everything at once keeps this cheap; _byName still holds the per-prefab
                // answers, so refilling costs only dictionary lookups.
                if (_byInstance.Count >= MaxInstances) _byInstance.Clear();
                _byInstance[instance] = resolvedInstance;
            }
            key = resolvedInstance;
            return resolvedInstance != Unresolved;
        }

        private static int ResolveByName(string rawName) => ResolveOwner(StripClone(rawName));

        /// <summary>
        /// Item names are tried before equipment names, so an owner name found in both catalogs
        /// resolves as an item.
        /// </summary>
        private static int ResolveOwner(string prefabName)
        {
            if (!_prefabToOwner.TryGetValue(prefabName, out string ownerName)) return Unresolved;
            ItemIndex item = ItemCatalog.FindItemIndex(ownerName);
            if (item != ItemIndex.None) return SourceKey.Pack(SourceKind.Item, (int)item);
            EquipmentIndex equipment = EquipmentCatalog.FindEquipmentIndex(ownerName);
            if (equipment != EquipmentIndex.None) return SourceKey.Pack(SourceKind.Equipment, (int)equipment);
            return Unresolved;
        }

        private static string StripClone(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            // Example: 'Foo(Clone)' becomes 'Foo'; a name without '(Clone)', or one that starts
            // with it, is returned unchanged.
            int suffix = name.IndexOf("(Clone)", StringComparison.Ordinal);
            return suffix > 0 ? name.Substring(0, suffix) : name;
        }
    }
}
