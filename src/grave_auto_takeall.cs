/*
 * Empties a grave into the player's inventory when the grave is opened, up to the player's carry
 * weight, using two Harmony patches. The TombStone.Interact prefix stores the interacting
 * character and its inventory in static fields when it is a Player, and clears the _ok flag
 * otherwise. The Container.Interact postfix reads those fields later, so it depends on that prefix
 * having run for the same player. For an opened container whose inventory is named "Grave", the
 * postfix can first merge partial stacks in both inventories, then picks grave stacks that fit
 * under the weight limit and moves them to the player.
 */
using BepInEx;
using HarmonyLib;
using BepInEx.Configuration;

namespace MelteVia
{
    /// <summary>
    /// modGUID is both the plugin identifier here and the Harmony instance id below, and
    /// BepInProcess limits loading to the valheim.exe process.
    /// </summary>
    [BepInPlugin(modGUID, modName, modVersion)]
    [BepInProcess("valheim.exe")]
    public class grave_auto_takeall : BaseUnityPlugin
    {
        private const string modGUID = "MelteVia.grave_auto_takeall";
        private const string modName = "Grave Auto TakeAll";
        private const string modVersion = "0.0.1.1";

        private readonly Harmony _harmony = new Harmony(modGUID);

        //Create configuration variables.
        private static ConfigEntry<bool> p_sort_player_inventory;
        /// <summary>
        /// These are static so the nested patch classes, which have no plugin instance, can read
        /// them. Awake assigns both before PatchAll, so they are set before any patched method
        /// runs.
        /// </summary>
        private static ConfigEntry<bool> p_sort_grave_inventory;

        /// <summary>
        /// Binds both options under the "PREFS" section with a default of true. It then applies
        /// every HarmonyPatch-attributed class in this assembly.
        /// </summary>
        private void Awake()
        {
            // bepinex - cfg
            p_sort_player_inventory = Config.Bind("PREFS", "p_sort_player_inventory", true, "Sort/group the player inventory, before grave transfer");
            p_sort_grave_inventory = Config.Bind("PREFS", "p_sort_grave_inventory", true, "Sort/group the grave inventory, before taking");

            _harmony.PatchAll();
        }

        /// <summary>
        /// Holds bookkeeping for one item name. stack is the count tracked for the target slot at
        /// (x, y), max is the maximum stack size, and weight is the weight of one unit, which is
        /// multiplied by a stack's count to get its total.
        /// </summary>
        public class StackInfo
        {
            public int stack = 0;
            public int max = 0;
            public int x = 0;
            public int y = 0;

            public float weight = 0;
        }

        // --------------------------------------
        private static bool _ok = true;
        /// <summary>
        /// The _ok flag above starts true and is rewritten on every tombstone interaction, and the
        /// container postfix acts only while it is true. __0 is the patched method's first
        /// argument, the interacting Humanoid.
        /// </summary>
        [HarmonyPatch(typeof(TombStone), "Interact")]
        class TombStone_Interact
        {
            static void Prefix(Humanoid __0)
            {
                UnityEngine.Debug.Log("---- TombStone_Interact");
                
                // The as cast gives null for a Humanoid that is not a Player, which takes the else
                // branch.
                _player = __0 as Player;
                if (_player != null)
                {
                    _ok = true;
                    _inventory = _player.GetInventory();
                }
                else
                {
                    UnityEngine.Debug.Log("---- Skipping -> grave_auto_takeall");
                    _ok = false;
                }
            }
        }

        /// <summary>
        /// Both patch classes share these fields. They keep the last player who interacted with a
        /// tombstone until the next such interaction overwrites them.
        /// </summary>
        static private Player _player;
        static private Inventory _inventory;

        /// <summary>
        /// Merges partial stacks of the same item name in place. Within a round, the first stack of
        /// a name is the target, and each later stack of that name pours into it until it reaches
        /// max. For example, with max 50 and stacks of 30, 30 and 30, the second gives 20 to the
        /// first. Its 10 left over become the new target, and the third then adds 30 to it, so the
        /// tracked counts end at 50 and 40.
        /// </summary>
        static void sortInventory(Inventory _inventory)
        {
            // Holds, by name, the target slot and the count of the stack in it.
            System.Collections.Generic.Dictionary<string, StackInfo> _dic = new System.Collections.Generic.Dictionary<string, StackInfo>();

            // Five passes, each starting from a fresh item list and fresh targets. Moves made in one
            // pass change the grid, and later passes can merge what the earlier ones left over.
            for (var _round = 0; _round < 5; _round++)
            {
                _dic.Clear();
                System.Collections.Generic.List<ItemDrop.ItemData> _itemList = _inventory.GetAllItems();

                for (var i = 0; i < _itemList.Count; i++)
                {
                    string _name = _itemList[i].m_shared.m_name;
                    if (_dic.ContainsKey(_name))
                    {
                        // A stack at the target slot is the target itself, so it is skipped rather
                        // than moved onto itself.
                        if (_dic[_name].x == _itemList[i].m_gridPos.x && _dic[_name].y == _itemList[i].m_gridPos.y)
                        {
                            continue;
                        }
                        // This is the amount moved from this stack: the target's free room, at most
                        // the whole stack. For example, with max 50, the target at 40 and this stack
                        // at 20, _diff is 10.
                        int _diff = System.Math.Min(_dic[_name].max - _dic[_name].stack, _itemList[i].m_stack);
                        if (_diff > 0)
                        {
                            // The same inventory is both source and destination, so this only
                            // shifts units between two of its slots.
                            _inventory.MoveItemToThis(_inventory, _itemList[i], _diff, _dic[_name].x, _dic[_name].y);
                            _dic[_name].stack += _diff;
                        }

                        // Once the target is full, this item's slot, with what is left in it, becomes
                        // the new target for any further stacks of the same name.
                        if (_dic[_name].stack >= _dic[_name].max && _itemList[i].m_stack > 0)
                        {
                            // If this stack was emptied instead, the full target is kept. The next
                            // stack of the name that still has units then becomes the target
                            // through this branch, with _diff at 0.
                            _dic[_name].stack = _itemList[i].m_stack;
                            _dic[_name].x = _itemList[i].m_gridPos.x;
                            _dic[_name].y = _itemList[i].m_gridPos.y;
                        }
                    }
                    else
                    {
                        _dic[_name] = new StackInfo()
                        {
                            stack = _itemList[i].m_stack,
                            max = _itemList[i].m_shared.m_maxStackSize,
                            weight = _itemList[i].m_shared.m_weight,
                            x = _itemList[i].m_gridPos.x,
                            y = _itemList[i].m_gridPos.y
                        };
                    }
                } // loop : item 

            } // loop : rounds
        }

        /// <summary>
        /// Picks grave stacks greedily in list order and never splits them. A stack is taken only
        /// when the running weight plus the stack's weight stays strictly below _max_weight. For
        /// example, with a limit of 300 and a player at 250, a stack of 20 at weight 1 is taken
        /// (270), a stack of 40 is skipped (310), and a later stack of 10 at weight 0.5 is taken
        /// (275).
        /// </summary>
        static void moveGraveInventory(Inventory _inventoryG, Inventory _inventoryP, float _max_weight)
        {
            // Each grave stack is selected at most once, so the grave's stack count bounds the list.
            var _maybe_items = new ItemDrop.ItemData[_inventoryG.GetAllItems().Count];
            int _maybe_items_count = 0;

            float _inv_player_weight = _inventoryP.GetTotalWeight();

            // Keyed by item name and filled from the first stack of each name. Of its fields, only
            // the unit weight is read back later.
            System.Collections.Generic.Dictionary<string, StackInfo> _dic = new System.Collections.Generic.Dictionary<string, StackInfo>();
            System.Collections.Generic.List<ItemDrop.ItemData> _itemListG = _inventoryG.GetAllItems();
            for (var i = 0; i < _itemListG.Count; i++)
            {
                string _name = _itemListG[i].m_shared.m_name;

                if (!_dic.ContainsKey(_name))
                {
                    _dic[_name] = new StackInfo();
                    _dic[_name].stack = _itemListG[i].m_stack;
                    _dic[_name].max = _itemListG[i].m_shared.m_maxStackSize;
                    _dic[_name].x = _itemListG[i].m_gridPos.x;
                    _dic[_name].y = _itemListG[i].m_gridPos.y;
                    _dic[_name].weight = _itemListG[i].m_shared.m_weight;
                }
            }

            _inv_player_weight = _inventoryP.GetTotalWeight();

            // scan inventory, find nonselected items
            for (var _round = 0; _round < 2; _round++)
            {
                // Once the running weight reaches the limit, no stack of non-negative weight can
                // pass the strict check below.
                if (_inv_player_weight >= _max_weight)
                {
                    break;
                }
                System.Collections.Generic.List<ItemDrop.ItemData> _itemList = _inventoryG.GetAllItems();

                for (var i = 0; i < _itemList.Count; i++)
                {
                    // Skips a stack that an earlier round already selected.
                    if (System.Array.IndexOf(_maybe_items, _itemList[i], 0, _maybe_items_count) >= 0)
                    {
                        continue;
                    }
                    string _name = _itemList[i].m_shared.m_name;
                    _dic[_name].stack = _itemList[i].m_stack;

                    int _item_count = _itemList[i].m_stack;
                    float _item_weight = _item_count * _dic[_name].weight;

                    // Equality counts as over the limit, so a stack that would bring the total
                    // exactly to _max_weight stays in the grave.
                    if (_item_weight + _inv_player_weight >= _max_weight)
                    {
                        _item_count = 0;
                    }
                    else if (_item_count > 0)
                    {
                        // Stacks with a count of zero never get here. Each chosen stack is
                        // recorded by reference, and its weight reduces the capacity left for
                        // later stacks.
                        _maybe_items[_maybe_items_count] = _itemList[i];
                        _maybe_items_count += 1;
                        _inv_player_weight += _item_weight;
                    }

                    // dic
                    _dic[_name].x = _itemList[i].m_gridPos.x;
                    _dic[_name].y = _itemList[i].m_gridPos.y;
                    _dic[_name].stack = 0;
                } // loop : item 
            } // loop : round


            // The total is read again before the transfer, where the decision to move each stack
            // rests on CanAddItem.
            _inv_player_weight = _inventoryP.GetTotalWeight();

            for (var i = 0; i < _maybe_items_count; i++)
            {
                string _name = _maybe_items[i].m_shared.m_name;
                _inv_player_weight += _maybe_items[i].m_stack * _dic[_name].weight;

                // The weight check does not cover free slots or stacking room, so each chosen
                // stack is also checked against the player inventory. A stack that cannot be added
                // stays in the grave.
                bool player_can_add_item = _inventoryP.CanAddItem(_maybe_items[i], -1);
                if (player_can_add_item)
                {
                    _inventoryP.AddItem(_maybe_items[i]);
                    // Removes the item from the grave only when it is still there.
                    if (_inventoryG.ContainsItem(_maybe_items[i]))
                    {
                        _inventoryG.RemoveItem(_maybe_items[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Chooses stacks the same way as moveGraveInventory, iterating with foreach over freshly
        /// fetched lists. It then moves each chosen stack without the CanAddItem and ContainsItem
        /// checks.
        /// </summary>
        static void moveGraveInventoryUnchecked(Inventory _inventoryG, Inventory _inventoryP, float _max_weight)
        {
            // Each grave stack is selected at most once, so the grave's stack count bounds the list.
            var _maybe_items = new ItemDrop.ItemData[_inventoryG.GetAllItems().Count];
            int _maybe_items_count = 0;

            float _inv_player_weight = _inventoryP.GetTotalWeight();

            System.Collections.Generic.Dictionary<string, StackInfo> _dic = new System.Collections.Generic.Dictionary<string, StackInfo>();
            foreach (var _item in _inventoryG.GetAllItems())
            {
                string _name = _item.m_shared.m_name;

                if (!_dic.ContainsKey(_name))
                {
                    _dic[_name] = new StackInfo();
                    _dic[_name].stack = _item.m_stack;
                    _dic[_name].max = _item.m_shared.m_maxStackSize;
                    _dic[_name].x = _item.m_gridPos.x;
                    _dic[_name].y = _item.m_gridPos.y;
                    _dic[_name].weight = _item.m_shared.m_weight;
                }
            }

            _inv_player_weight = _inventoryP.GetTotalWeight();

            // scan inventory, find nonselected items
            for (var _round = 0; _round < 2; _round++)
            {
                if (_inv_player_weight >= _max_weight)
                {
                    break;
                }
                foreach (var _item in _inventoryG.GetAllItems())
                {
                    // The search covers only the filled part of the array, indices 0 to
                    // _maybe_items_count - 1.
                    if (System.Array.IndexOf(_maybe_items, _item, 0, _maybe_items_count) >= 0)
                    {
                        continue;
                    }
                    string _name = _item.m_shared.m_name;
                    _dic[_name].stack = _item.m_stack;

                    int _item_count = _item.m_stack;
                    float _item_weight = _item_count * _dic[_name].weight;

                    if (_item_weight + _inv_player_weight >= _max_weight)
                    {
                        _item_count = 0;
                    }
                    else if (_item_count > 0)
                    {
                        _maybe_items[_maybe_items_count] = _item;
                        _maybe_items_count += 1;
                        _inv_player_weight += _item_weight;
                    }

                    // dic
                    _dic[_name].x = _item.m_gridPos.x;
                    _dic[_name].y = _item.m_gridPos.y;
                    _dic[_name].stack = 0;
                } // loop : item 
            } // loop : round


            _inv_player_weight = _inventoryP.GetTotalWeight();

            for (var i = 0; i < _maybe_items_count; i++)
            {
                string _name = _maybe_items[i].m_shared.m_name;
                _inv_player_weight += _maybe_items[i].m_stack * _dic[_name].weight;

                // AddItem and RemoveItem are called in that order for every selected stack, with
                // no check between them.
                _inventoryP.AddItem(_maybe_items[i]);
                _inventoryG.RemoveItem(_maybe_items[i]);
            }
        }

        /// <summary>
        /// Logs three lines per item: a separator, the crafter and item name, then count / max
        /// stack size and the grid position as XxY.
        /// </summary>
        static void consolePrintInventory(Inventory _inventory)
        {
            foreach (var _item in _inventory.GetAllItems())
            {
                UnityEngine.Debug.Log("----");
                UnityEngine.Debug.Log("-- " + _item.m_crafterName + " : " + _item.m_shared.m_name);
                UnityEngine.Debug.Log(string.Format("-- {0} / {1} :: {2}x{3}", _item.m_stack, _item.m_shared.m_maxStackSize, _item.m_gridPos.x, _item.m_gridPos.y));
            }
        }


        /// <summary>
        /// ___m_inventory is Harmony's injection of the container's m_inventory field. The postfix
        /// relies on the _ok, _player and _inventory values left by the tombstone prefix.
        /// </summary>
        [HarmonyPatch(typeof(Container), "Interact")]
        class Container_Interact
        {
            /// <summary>
            /// Runs after every container interaction and returns the original result unchanged.
            /// Only containers whose inventory is named "Grave", and that the interaction opened,
            /// are processed.
            /// </summary>
            static bool Postfix(bool __result, ref Inventory ___m_inventory)
            {
                UnityEngine.Debug.Log(" ");
                UnityEngine.Debug.Log(" ");
                UnityEngine.Debug.Log("-------------- Container_Interact");
                UnityEngine.Debug.Log(___m_inventory.GetName() ?? "");
                // Only an inventory named exactly "Grave" is handled. Other containers are just
                // logged and passed through.
                if (___m_inventory.GetName() == "Grave")
                {
                    // A false __result means the interaction did not open the container. A false
                    // _ok means the last tombstone interaction was not by a player. Either one
                    // skips all work.
                    if (_ok && __result)
                    {
                        if (p_sort_player_inventory.Value == true)
                        {
                            // Sorting runs before the move, so the weight selection and CanAddItem
                            // see the merged stacks.
                            sortInventory(_inventory);
                        }
                        if (p_sort_grave_inventory.Value == true)
                        {
                            sortInventory(___m_inventory);
                        }
                        // The player's m_maxCarryWeight is the limit that the selection must stay
                        // strictly below.
                        moveGraveInventory(___m_inventory, _inventory, _player.m_maxCarryWeight);
                    }
                }
                return __result;
            }
        }
    } // class :: Mod


}
