using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace DpsMeter.Tracking
{
    /// <summary>
    /// Inflictor prefab -> the item or equipment that fires it, read from the embedded inflictors.txt
    /// resource (one "prefab=owner" pair per line).
    /// </summary>
    public static class InflictorMap
    {
        /// <summary>
        /// Built once by Load and never cleared; null means Load has not run, and every lookup then
        /// fails.
        /// </summary>
        private static Dictionary<string, string> _prefabToOwner;

        // Projectiles are cached by catalog index: every projectile of one prefab shares it.
        private static readonly Dictionary<int, int> _byProjectile = new Dictionary<int, int>(128);

        private static readonly Dictionary<string, int> _byName = new Dictionary<string, int>(128);

        // InstanceID -> family, so a non-pooled inflictor is resolved once, not on every hit.
        private static readonly Dictionary<int, int> _byInstance = new Dictionary<int, int>(128);

        // Non-pooled instances are nearly all distinct over a run, so the instance cache is
        // cleared at this cap instead of growing; the per-name cache survives the clear.
        private const int MaxInstances = 4096;

        /// <summary>
        /// Cached for misses too, so a prefab with no owner is looked up only once; no packed key
        /// equals it, since Pack never sets the sign bit.
        /// </summary>
        private const int Unresolved = int.MinValue;

        public static int Count => _prefabToOwner?.Count ?? 0;

        public static void Load()
        {
            // Runs once; a missing resource still leaves an empty map, so later calls stay no-ops.
            if (_prefabToOwner != null) return;
            _prefabToOwner = new Dictionary<string, string>(2048, StringComparer.Ordinal);

            var asm  = Assembly.GetExecutingAssembly();
            string  name = null;
            foreach (var n in asm.GetManifestResourceNames())
                if (n.EndsWith("inflictors.txt", StringComparison.Ordinal)) { name = n; break; }
            if (name == null) return;

            using var stream = asm.GetManifestResourceStream(name);
            using var reader = new StreamReader(stream);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                var eq = line.IndexOf('=');
                // Needs a non-empty prefab and a non-empty owner; a later line for the same prefab
                // overwrites an earlier one.
                if (eq > 0 && eq != line.Length - 1)
                    _prefabToOwner[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
        }

        /// <summary>
        /// Packed family the hit is attributed to. An inflictor that is not the attacker but has a body of
        /// its own is a minion, keyed by its body index. Otherwise the inflictor's prefab name is looked up
        /// in the map and resolved to an item or an equipment.
        /// </summary>
        public static bool TryResolve(GameObject inflictor, GameObject attacker, out int key)
        {
            key = 0;
            if (inflictor == null) return false;

            // The attacker hitting with its own body is not a minion, so it falls through to the
            // prefab lookup.
            if ((object)inflictor != attacker)
            {
                var body = inflictor.GetComponent<CharacterBody>();
                // A negative index marks a body that is not in the catalog, which cannot be used
                // as a minion id.
                if (body != null && (int)body.bodyIndex >= 0)
                {
                    key = SourceKey.Pack(SourceKind.Minion, (int)body.bodyIndex);
                    return true;
                }
            }
            if (_prefabToOwner == null) return false;
            var projectile = inflictor.GetComponent<ProjectileController>();
            if (projectile != null)
            {
                int index      = projectile.catalogIndex;
                int byCatalog;
                if (_byProjectile.TryGetValue(index, out byCatalog))
                {
                    key = byCatalog;
                    return byCatalog != Unresolved;
                }

                int resolved = ResolveByName(inflictor.name);
                // Misses are stored as well, so an unknown projectile is never looked up again.
                _byProjectile[index] = resolved;
                key = resolved;
                return resolved != Unresolved;
            }

            // Other inflictors are cached per instance, with the name lookup cached per prefab.
            int instanceId = inflictor.GetInstanceID();
            int byInstance;
            if (!_byInstance.TryGetValue(instanceId, out byInstance))
            {
                var name = StripClone(inflictor.name);
                if (!_byName.TryGetValue(name, out byInstance))
                {
                    byInstance = ResolveOwner(name);
                    _byName[name] = byInstance;
                }
                // Clearing drops only the id-to-family entries; a re-seen instance is rebuilt from
                // _byName without another map lookup.
                if (_byInstance.Count >= MaxInstances) _byInstance.Clear();
                _byInstance[instanceId] = byInstance;
            }
            key = byInstance;
            return byInstance != Unresolved;
        }

        private static int ResolveByName(string rawName) => ResolveOwner(StripClone(rawName));

        private static int ResolveOwner(string prefabName)
        {
            string owner;
            if (!_prefabToOwner.TryGetValue(prefabName, out owner))
                return Unresolved;

            // Items are tried first, so an owner name that is both an item and an equipment counts
            // as the item.
            var item = ItemCatalog.FindItemIndex(owner);
            if (item != ItemIndex.None)
                return SourceKey.Pack(SourceKind.Item, (int)item);

            var equipment = EquipmentCatalog.FindEquipmentIndex(owner);
            if (equipment != EquipmentIndex.None)
                return SourceKey.Pack(SourceKind.Equipment, (int)equipment);

            // Names content that is not loaded here.
            return Unresolved;
        }

        private static string StripClone(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
            // i > 0 keeps a name that starts with "(Clone)" whole instead of reducing it to an
            // empty string.
            return i > 0 ? name.Substring(0, i) : name;
        }
    }
}
