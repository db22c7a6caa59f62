/*
 * Logs item and equipment changes for player-controlled characters and writes out their current
 * inventories on request. Once Subscribe has run, OnChanged is driven by the global
 * inventory-changed event. It keeps a per-inventory snapshot of item stacks and equipment and logs
 * only differences against it, tagged with the stage from DamageTracker. AppendInventories reads
 * live inventories directly and never touches the snapshots. ItemName and EquipmentName turn
 * catalog entries into localized display names, with fallbacks.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using RoR2;
using UnityEngine;

namespace DpsMeter.Tracking
{
    public static class InventoryWatcher
    {
        public static void Subscribe() => Inventory.onInventoryChangedGlobal += OnChanged;

        public static void Unsubscribe() => Inventory.onInventoryChangedGlobal -= OnChanged;

        /// <summary>
        /// Keyed by Inventory instance id; each array holds one stack count per ItemIndex and is
        /// updated in place as changes are logged.
        /// </summary>
        private static readonly Dictionary<int, int[]> _lastStacks = new Dictionary<int, int[]>(8);
        private static readonly Dictionary<int, EquipmentIndex> _lastEquipment = new Dictionary<int, EquipmentIndex>(8);
        /// <summary>
        /// After Clear, the next change for each inventory only takes a fresh snapshot and logs
        /// nothing.
        /// </summary>
        public static void Clear() { _lastStacks.Clear(); _lastEquipment.Clear(); }

        private static void OnChanged(Inventory inventory)
        {
            if (inventory == null) return;
            CharacterMaster master = inventory.GetComponent<CharacterMaster>();
            // Masters without a player controller, such as monsters, are ignored.
            if (master == null || master.playerCharacterMasterController == null) return;

            int id = inventory.GetInstanceID();
            int itemCount = ItemCatalog.itemCount;
            // The first event for an inventory, or the first after the item catalog changed size,
            // only records a baseline and returns, so items held at that point are never logged as
            // gains.
            if (!_lastStacks.TryGetValue(id, out int[] stacks) || stacks.Length != itemCount)
            {
                stacks = new int[itemCount];
                for (int i = 0; i < itemCount; i++) stacks[i] = inventory.GetItemCount((ItemIndex)i);
                _lastStacks[id] = stacks;
                _lastEquipment[id] = inventory.currentEquipmentIndex;
                return;
            }

            string owner = null;
            for (int i = 0; i < itemCount; i++)
            {
                int current = inventory.GetItemCount((ItemIndex)i);
                int previous = stacks[i];
                if (current == previous) continue;
                stacks[i] = current;
                // The owner name is looked up lazily, at most once per event and only if something
                // changed.
                owner = owner ?? NameOf(master);
                string item = ItemName((ItemIndex)i);
                // Example: previous 2 and current 5 logs '+3 ... (now 5)'; previous 5 and current
                // 4 logs '-1 ... (now 4)'.
                if (current > previous)
                    DpsMeterPlugin.Log?.LogInfo($"[items] {owner} +{current - previous} {item} (now {current})  stage {DamageTracker.CurrentStage()}");
                else
                    DpsMeterPlugin.Log?.LogInfo($"[items] {owner} -{previous - current} {item} (now {current})  stage {DamageTracker.CurrentStage()}");
            }

            EquipmentIndex equipment = inventory.currentEquipmentIndex;
            if (!_lastEquipment.TryGetValue(id, out EquipmentIndex lastEquip) || lastEquip != equipment)
            {
                _lastEquipment[id] = equipment;
                // Losing equipment updates the snapshot but writes no log line.
                if (equipment != EquipmentIndex.None)
                    DpsMeterPlugin.Log?.LogInfo($"[items] {owner ?? NameOf(master)} equipped {EquipmentName(equipment)}");
            }
        }

        public static void AppendInventories(StringBuilder sb)
        {
            ReadOnlyCollection<PlayerCharacterMasterController> players = PlayerCharacterMasterController.instances;
            if (players == null) return;
            foreach (PlayerCharacterMasterController pcmc in players)
            {
                CharacterMaster master = pcmc != null ? pcmc.master : null;
                Inventory inventory = master != null ? master.inventory : null;
                if (inventory == null) continue;

                // Sb is a shared scratch buffer reused for each player's item list, so it is
                // emptied first.
                Sb.Length = 0;
                int itemCount = ItemCatalog.itemCount;
                int drawn = 0;
                for (int i = 0; i < itemCount; i++)
                {
                    int count = inventory.GetItemCount((ItemIndex)i);
                    if (count <= 0) continue;
                    // The post-increment puts a separator before every entry but the first.
                    if (drawn++ > 0) Sb.Append(", ");
                    Sb.Append(ItemName((ItemIndex)i));
                    if (count > 1) Sb.Append(" x").Append(count);
                }
                EquipmentIndex equipment = inventory.currentEquipmentIndex;
                // A player with no items gets '(none)'; equipment gets its own line only when
                // something is equipped.
                sb.AppendLine($"[items] {NameOf(master)}: {(drawn == 0 ? "(none)" : Sb.ToString())}");
                if (equipment != EquipmentIndex.None)
                    sb.AppendLine($"[items] {NameOf(master)} equipment: {EquipmentName(equipment)}");
            }
        }

        private static readonly StringBuilder Sb = new StringBuilder(128);

        private static string NameOf(CharacterMaster master)
        {
            PlayerCharacterMasterController pcmc = master.playerCharacterMasterController;
            NetworkUser nu = pcmc != null ? pcmc.networkUser : null;
            return nu != null && !string.IsNullOrEmpty(nu.userName) ? nu.userName : "Player";
        }

        private static string ItemName(ItemIndex index)
        {
            ItemDef def = ItemCatalog.GetItemDef(index);
            if (def == null) return index.ToString();
            string token = Language.GetString(def.nameToken);
            string code = def.name;
            // Language.GetString returning the token itself is taken as no translation, so the
            // internal name is used, or the index if that is empty too.
            if (string.IsNullOrEmpty(token) || token == def.nameToken) return string.IsNullOrEmpty(code) ? index.ToString() : code;
            // Example: token 'Foo' with internal name 'Bar' gives 'Foo (Bar)'; when the two are
            // equal only one is shown.
            return string.IsNullOrEmpty(code) || code == token ? token : $"{token} ({code})";
        }

        private static string EquipmentName(EquipmentIndex index)
        {
            EquipmentDef def = EquipmentCatalog.GetEquipmentDef(index);
            if (def == null) return index.ToString();
            string token = Language.GetString(def.nameToken);
            // Falls back to the internal name when no translation is found.
            return string.IsNullOrEmpty(token) || token == def.nameToken ? def.name : token;
        }
    }
}
