// Does the host's part and no more: creates the plugin as the loader does, calls its Awake as the
// engine does, then lets the player of the scenario file interact with the grave's TombStone.
using System;
using System.IO;
using System.Reflection;

Player player = new Player();
Inventory grave = new Inventory("Grave", 8, 4);
foreach (string line in File.ReadAllLines(args[0]))
{
    string[] f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (f.Length == 0 || f[0].StartsWith("#"))
    {
        continue;
    }
    if (f[0] == "carry")
    {
        player.m_maxCarryWeight = float.Parse(f[1]);
        continue;
    }
    ItemDrop.ItemData item = new ItemDrop.ItemData { m_stack = int.Parse(f[2]) };
    item.m_shared.m_name = f[1];
    item.m_shared.m_maxStackSize = int.Parse(f[3]);
    item.m_shared.m_weight = float.Parse(f[4]);
    (f[0] == "grave" ? grave : player.GetInventory()).AddItem(item, int.Parse(f[5]), int.Parse(f[6]));
}

MelteVia.grave_auto_takeall plugin = new MelteVia.grave_auto_takeall();
typeof(MelteVia.grave_auto_takeall).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

Print("before", player, grave);
new TombStone(new Container(grave)).Interact(player, false, false);
Print("after", player, grave);

static void Print(string when, Player player, Inventory grave)
{
    Console.WriteLine($"== {when}: player weight {player.GetInventory().GetTotalWeight()} of {player.m_maxCarryWeight}");
    foreach (Inventory inventory in new[] { player.GetInventory(), grave })
    {
        Console.WriteLine(inventory.GetName() + ":");
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            Console.WriteLine($"  {item.m_shared.m_name} {item.m_stack}/{item.m_shared.m_maxStackSize} at {item.m_gridPos.x},{item.m_gridPos.y}");
        }
    }
}
