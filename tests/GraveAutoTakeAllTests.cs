/*
 * Loads the grave_auto_takeall plugin once, builds player and grave inventories with Put, opens
 * the grave through TombStone.Interact and compares each inventory as text from Stacks. Config
 * entries are shared by every test, so a test that changes one sets it back in a finally block.
 * The cases cover merging stacks, the carry-weight limit, a full player inventory, each option
 * turned off, an opener that is not a Player, a container not named Grave, and a grave with more
 * stacks than the player has slots.
 */
using System.Linq;
using System.Reflection;
using Xunit;

// The plugin's state is static and Awake patches once a run, so every test shares one loaded
// plugin and they stay in this one class, which xunit runs one test at a time.
public class GraveAutoTakeAllTests
{
    /// <summary>
    /// The static initializer calls Load once, when the class is first used, so Awake runs only
    /// once in a test run.
    /// </summary>
    private static readonly MelteVia.grave_auto_takeall Plugin = Load();

    private static MelteVia.grave_auto_takeall Load()
    {
        MelteVia.grave_auto_takeall plugin = new MelteVia.grave_auto_takeall();
        // Awake is a non-public instance method, so GetMethod needs both flags; it takes no
        // arguments, hence null.
        typeof(MelteVia.grave_auto_takeall).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
        return plugin;
    }

    // Lays a stack out in the next slot, row by row.
    private static void Put(Inventory inventory, string name, int stack, int max, float weight)
    {
        ItemDrop.ItemData item = new ItemDrop.ItemData { m_stack = stack };
        item.m_shared.m_name = name;
        item.m_shared.m_maxStackSize = max;
        item.m_shared.m_weight = weight;
        // The next slot is the current item count laid out on an 8-wide grid: the third item
        // (count 2) goes to 2,0 and the ninth (count 8) to 0,1.
        int slot = inventory.GetAllItems().Count;
        inventory.AddItem(item, slot % 8, slot / 8);
    }

    private static string Stacks(Inventory inventory)
    {
        // Each stack is written as its name followed by its count, such as Stone5, in list order
        // and separated by spaces.
        return string.Join(" ", inventory.GetAllItems().Select(item => item.m_shared.m_name + item.m_stack));
    }

    private static bool Open(Humanoid character, Inventory grave)
    {
        return new TombStone(new Container(grave)).Interact(character, false, false);
    }

    [Fact]
    public void Awake_BindsBothOptionsTrue_AndPatches_SoAPlayersGraveIsTaken()
    {
        // Bind gives back the entry that already exists for this key, so the false default is
        // ignored and the assertion only holds if the entry is already true.
        Assert.True(Plugin.Config.Bind("PREFS", "p_sort_player_inventory", false, "").Value);
        Assert.True(Plugin.Config.Bind("PREFS", "p_sort_grave_inventory", false, "").Value);
        Player player = new Player();
        Inventory grave = new Inventory("Grave", 8, 4);
        Put(grave, "Stone", 5, 50, 2);

        Open(player, grave);

        Assert.Equal("Stone5", Stacks(player.GetInventory()));
        Assert.Empty(grave.GetAllItems());
    }

    [Fact]
    public void TakeAll_MergesBothInventories_AndMovesWholeStacksThatStayUnderTheWeightLimit()
    {
        Player player = new Player { m_maxCarryWeight = 100 };
        Put(player.GetInventory(), "Wood", 10, 50, 1);
        Put(player.GetInventory(), "Wood", 20, 50, 1);
        Inventory grave = new Inventory("Grave", 8, 4);
        Put(grave, "Stone", 10, 50, 1);
        Put(grave, "Stone", 15, 50, 1);
        Put(grave, "Iron", 1, 50, 45);
        Put(grave, "Coins", 20, 999, 0);

        Assert.True(Open(player, grave));

        // Iron would bring 30 + 25 up to the limit of 100, so it stays.
        Assert.Equal("Wood30 Stone25 Coins20", Stacks(player.GetInventory()));
        Assert.Equal("Iron1", Stacks(grave));
        // Wood 30 plus Stone 25, each weighing 1, gives 55; Coins weigh 0.
        Assert.Equal(55, player.GetInventory().GetTotalWeight());
    }

    [Fact]
    public void TakeAll_LeavesAStackWithNoFreeRoomInTheGrave()
    {
        Player player = new Player();
        // Thirty-two single-unit stacks fill every slot of the 8x4 grid, leaving no room for the
        // grave's Stone.
        for (int i = 0; i < 32; i++)
        {
            Put(player.GetInventory(), "Rock", 1, 1, 0);
        }
        Inventory grave = new Inventory("Grave", 8, 4);
        Put(grave, "Stone", 5, 50, 2);

        Open(player, grave);

        Assert.Equal("Stone5", Stacks(grave));
        Assert.Equal(32, player.GetInventory().GetAllItems().Count);
    }

    [Theory]
    [InlineData("p_sort_player_inventory", "Wood10 Wood20", "Stone25")]
    [InlineData("p_sort_grave_inventory", "Wood30", "Stone10 Stone15")]
    public void Options_WhenFalse_LeaveThatInventoryUnmerged(string option, string playerStacks, string graveStacks)
    {
        // Binding again returns the same entry object, so setting its Value to false is seen by
        // every later Bind of this key until the finally block restores it.
        BepInEx.Configuration.ConfigEntry<bool> entry = Plugin.Config.Bind("PREFS", option, true, "");
        entry.Value = false;
        try
        {
            // The grave's stone is too heavy to take, so it stays where it can be seen.
            Player player = new Player { m_maxCarryWeight = 10 };
            Put(player.GetInventory(), "Wood", 10, 50, 0);
            Put(player.GetInventory(), "Wood", 20, 50, 0);
            Inventory grave = new Inventory("Grave", 8, 4);
            Put(grave, "Stone", 10, 50, 1);
            Put(grave, "Stone", 15, 50, 1);

            Open(player, grave);

            Assert.Equal(playerStacks, Stacks(player.GetInventory()));
            Assert.Equal(graveStacks, Stacks(grave));
        }
        finally
        {
            entry.Value = true;
        }
    }

    [Fact]
    public void NonPlayer_MovesNothing_AndAPlayerOpeningAGraveAfterItStillGetsItsItems()
    {
        Inventory grave = new Inventory("Grave", 8, 4);
        Put(grave, "Stone", 5, 50, 2);

        // A plain Humanoid is not a Player, so the grave is left as it was.
        Open(new Humanoid(), grave);
        Assert.Equal("Stone5", Stacks(grave));

        Player player = new Player();
        Open(player, grave);
        Assert.Equal("Stone5", Stacks(player.GetInventory()));
        Assert.Empty(grave.GetAllItems());
    }

    [Fact]
    public void ContainerNotNamedGrave_MovesNothing()
    {
        Player player = new Player();
        // An empty grave is opened first, so the chest is opened after a grave interaction.
        Open(player, new Inventory("Grave", 8, 4));
        Inventory chest = new Inventory("Chest", 8, 4);
        Put(chest, "Stone", 10, 50, 1);
        Put(chest, "Stone", 15, 50, 1);

        Assert.True(new Container(chest).Interact(player, false, false));

        Assert.Equal("Stone10 Stone15", Stacks(chest));
        Assert.Empty(player.GetInventory().GetAllItems());
    }

    [Fact]
    public void TakeAll_TakesEachGraveStackOnce()
    {
        Player player = new Player();
        Put(player.GetInventory(), "Wood", 10, 50, 2);
        Put(player.GetInventory(), "Wood", 20, 50, 2);
        Inventory grave = new Inventory("Grave", 8, 4);
        Put(grave, "Stone", 5, 50, 2);
        Put(grave, "Wood", 30, 50, 2);
        Put(grave, "Coins", 7, 999, 0);
        Put(grave, "Sword", 1, 1, 150);

        Open(player, grave);

        // The player's Wood 10 and 20 merge into 30; the grave's Wood 30 then fills that stack to
        // 50 and the other 10 goes to a new slot; weight is (50+5+10)×2 + 150 = 280, within the
        // default 300.
        Assert.Equal("Wood50 Stone5 Wood10 Coins7 Sword1", Stacks(player.GetInventory()));
        Assert.Equal(280, player.GetInventory().GetTotalWeight());
        Assert.Empty(grave.GetAllItems());
    }

    [Fact]
    public void TakeAll_SelectsMoreThanFiftyGraveStacks_AndTakesWhatThePlayerHasRoomFor()
    {
        Player player = new Player();
        Inventory grave = new Inventory("Grave", 8, 8);
        for (int i = 0; i < 60; i++)
        {
            Put(grave, "Rock", 1, 1, 0);
        }

        Open(player, grave);

        // The 8x4 player grid holds 32 single-unit stacks, so 60 − 32 = 28 stay in the grave.
        Assert.Equal(32, player.GetInventory().GetAllItems().Count);
        Assert.Equal(28, grave.GetAllItems().Count);
    }
}
