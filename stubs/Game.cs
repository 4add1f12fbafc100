// Stand-in for the game that the plugin is loaded into: only the classes and members that the
// plugin calls, and what the example needs to lay items out in a slot. An inventory is a named
// width x height grid of item stacks.
using System;
using System.Collections.Generic;

public struct Vector2i
{
    public int x;
    public int y;
}

public class ItemDrop
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public float m_weight;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public Vector2i m_gridPos;
        public string m_crafterName = "";
    }
}

public class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, int width, int height)
    {
        m_name = name;
        m_width = width;
        m_height = height;
    }

    public string GetName()
    {
        return m_name;
    }

    /// <summary>A fresh list on each call.</summary>
    public List<ItemDrop.ItemData> GetAllItems()
    {
        return new List<ItemDrop.ItemData>(m_inventory);
    }

    public float GetTotalWeight()
    {
        float weight = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            weight += item.m_stack * item.m_shared.m_weight;
        }
        return weight;
    }

    /// <summary>Whether stack units of item (its whole stack for -1) fit in partial stacks and free slots.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0)
        {
            stack = item.m_stack;
        }
        int room = (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (other.m_shared.m_name == item.m_shared.m_name)
            {
                room += Math.Max(0, other.m_shared.m_maxStackSize - other.m_stack);
            }
        }
        return stack <= room;
    }

    /// <summary>Tops up partial stacks of the same name, then puts what is left in a free slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item))
        {
            return false;
        }
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (other.m_shared.m_name == item.m_shared.m_name && item.m_stack > 0)
            {
                int amount = Math.Min(item.m_stack, other.m_shared.m_maxStackSize - other.m_stack);
                if (amount > 0)
                {
                    other.m_stack += amount;
                    item.m_stack -= amount;
                }
            }
        }
        for (int y = 0; y < m_height && item.m_stack > 0; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    AddItem(item, x, y);
                    return true;
                }
            }
        }
        return true;
    }

    /// <summary>Lays item out in slot x,y.</summary>
    public void AddItem(ItemDrop.ItemData item, int x, int y)
    {
        item.m_gridPos.x = x;
        item.m_gridPos.y = y;
        m_inventory.Add(item);
    }

    private ItemDrop.ItemData GetItemAt(int x, int y)
    {
        return m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        return m_inventory.Remove(item);
    }

    /// <summary>
    /// Moves at most amount of item onto the stack at slot x,y: never more than item holds nor
    /// past that stack's maximum. An emptied item leaves fromInventory.
    /// </summary>
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        ItemDrop.ItemData target = GetItemAt(x, y);
        if (target == null || target == item || target.m_shared.m_name != item.m_shared.m_name)
        {
            return;
        }
        amount = Math.Min(amount, Math.Min(item.m_stack, target.m_shared.m_maxStackSize - target.m_stack));
        if (amount <= 0)
        {
            return;
        }
        target.m_stack += amount;
        item.m_stack -= amount;
        if (item.m_stack == 0)
        {
            fromInventory.RemoveItem(item);
        }
    }
}

public class Humanoid
{
}

public class Player : Humanoid
{
    private readonly Inventory m_inventory = new Inventory("Inventory", 8, 4);
    public float m_maxCarryWeight = 300;

    public Inventory GetInventory()
    {
        return m_inventory;
    }
}

public class Container
{
    private Inventory m_inventory;

    public Container(Inventory inventory)
    {
        m_inventory = inventory;
    }

    /// <summary>Opens the container for character.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        return true;
    }
}

public class TombStone
{
    private readonly Container m_container;

    public TombStone(Container container)
    {
        m_container = container;
    }

    /// <summary>Opens the grave's container.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        return m_container.Interact(character, hold, alt);
    }
}
