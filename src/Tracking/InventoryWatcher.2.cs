using System.Collections.Generic;
using System.Text;
using RoR2;
using UnityEngine;

namespace DpsMeter.Tracking
{
    /// <summary>
    /// Logs players' inventory changes as they happen, and can list every player's full inventory.
    /// Subscribes the global Inventory callback rather than patching Inventory.
    /// </summary>
    public static class InventoryWatcher
    {
        // Keyed by Inventory.GetInstanceID, not the reference.
        private static readonly Dictionary<int, int[]> _lastStacks = new Dictionary<int, int[]>(8);

        /// <summary>
        /// Keyed the same way as _lastStacks, by inventory instance id.
        /// </summary>
        private static readonly Dictionary<int, EquipmentIndex> _lastEquipment = new Dictionary<int, EquipmentIndex>(8);

        /// <summary>
        /// Scratch buffer shared by every call, so AppendInventories must not run on two threads at
        /// once.
        /// </summary>
        private static readonly StringBuilder Sb = new StringBuilder(128);

        public static void Subscribe() => Inventory.onInventoryChangedGlobal += OnChanged;
        public static void Unsubscribe() => Inventory.onInventoryChangedGlobal -= OnChanged;
        public static void Clear() { _lastStacks.Clear(); _lastEquipment.Clear(); }

        private static void OnChanged(Inventory inventory)
        {
            if (inventory == null) return;
            var master = inventory.GetComponent<CharacterMaster>();
            // Only players are tracked; monster inventories change too often and would flood the
            // log.
            if (master == null || master.playerCharacterMasterController == null) return;

            int    id = inventory.GetInstanceID();
            int    itemCount = ItemCatalog.itemCount;
            int[]  last;
            // The first sight of an inventory, or a change in catalog size, only takes a baseline.
            // Nothing is logged, so a late join or a reload does not dump the whole inventory as
            // pickups.
            if (!_lastStacks.TryGetValue(id, out last) || last.Length != itemCount)
            {
                last = new int[itemCount];
                for (int i = 0; i < itemCount; i++)
                    last[i] = inventory.GetItemCount((ItemIndex)i);
                _lastStacks[id] = last;
                _lastEquipment[id] = inventory.currentEquipmentIndex;
                return;
            }

            string who = NameOf(master);
            for (int i = 0; i < itemCount; i++)
            {
                int now  = inventory.GetItemCount((ItemIndex)i);
                if (now == last[i]) continue;

                int before = last[i];
                // Updated in place, so the next event compares against this one.
                last[i] = now;
                string item = ItemName((ItemIndex)i);
                if (now > before)
                    DpsMeterPlugin.Log?.LogInfo($"[items] {who} +{now - before} {item} (now {now})  stage {DamageTracker.CurrentStage()}");
                else
                    DpsMeterPlugin.Log?.LogInfo($"[items] {who} -{before - now} {item} (now {now})  stage {DamageTracker.CurrentStage()}");
            }

            var equipment = inventory.currentEquipmentIndex;
            EquipmentIndex lastEquip;
            if (!_lastEquipment.TryGetValue(id, out lastEquip) || lastEquip != equipment)
            {
                _lastEquipment[id] = equipment;
                // Losing equipment updates the record but logs nothing.
                if (equipment != EquipmentIndex.None)
                    DpsMeterPlugin.Log?.LogInfo($"[items] {who} equipped {EquipmentName(equipment)}");
            }
        }

        /// <summary>
        /// What each player holds, all of it: one line of items with stack sizes per player, plus a line for
        /// the equipment when one is held.
        /// </summary>
        public static void AppendInventories(StringBuilder sb)
        {
            var masters = PlayerCharacterMasterController.instances;
            if (masters == null) return;
            foreach (var pcmc in masters)
            {
                var master    = pcmc != null ? pcmc.master : null;
                var inventory = master != null ? master.inventory : null;
                if (inventory == null) continue;

                Sb.Length = 0;
                int    count = ItemCatalog.itemCount;
                int    held  = 0;
                for (int i = 0; i < count; i++)
                {
                    int c = inventory.GetItemCount((ItemIndex)i);
                    if (c <= 0) continue;
                    // held++ > 0 puts a separator before every entry but the first.
                    if (held++ > 0) Sb.Append(", ");
                    Sb.Append(ItemName((ItemIndex)i));
                    if (c > 1) Sb.Append(" x").Append(c);
                }

                var equipment = inventory.currentEquipmentIndex;
                // Every player gets an items line even with no items, so an empty inventory is
                // reported rather than silently left out.
                sb.AppendLine($"[items] {NameOf(master)}: {(held == 0 ? "(none)" : Sb.ToString())}");
                if (equipment != EquipmentIndex.None)
                    sb.AppendLine($"[items] {NameOf(master)} equipment: {EquipmentName(equipment)}");
            }
        }

        private static string NameOf(CharacterMaster master)
        {
            var pcmc = master.playerCharacterMasterController;
            var nu   = pcmc != null ? pcmc.networkUser : null;
            return nu != null && !string.IsNullOrEmpty(nu.userName) ? nu.userName : "Player";
        }

        /// <summary>
        /// The localized name, followed by the internal name in parentheses when the two differ; the internal
        /// name alone when there is no translation.
        /// </summary>
        private static string ItemName(ItemIndex index)
        {
            var def = ItemCatalog.GetItemDef(index);
            if (def == null) return index.ToString();
            string display = Language.GetString(def.nameToken);
            string code    = def.name;
            // Language.GetString returns the token itself when there is no translation, which is
            // taken as "no display name".
            if (string.IsNullOrEmpty(display) || display == def.nameToken)
                return string.IsNullOrEmpty(code) ? index.ToString() : code;
            return string.IsNullOrEmpty(code) || code == display ? display : display + " (" + code + ")";
        }

        private static string EquipmentName(EquipmentIndex index)
        {
            var def = EquipmentCatalog.GetEquipmentDef(index);
            if (def == null) return index.ToString();
            string display = Language.GetString(def.nameToken);
            if (!string.IsNullOrEmpty(display) && display != def.nameToken) return display;
            return def.name;
        }
    }
}
