/*
 * Drives the plugin through the stubbed game and checks what a player sees: the swap key is
 * pressed by running one engine frame with BackQuote down, after which the tests read the
 * inventory, the stored bar decoded from the character's custom data, the HUD dots, the weight,
 * portal checks, tombstones and the debug log. The plugin and the world are static and shared, so
 * state a test changes is put back in Dispose: config entries changed through Set get their old
 * values and the world keys are cleared. Items, custom data and tombstones of earlier tests stay,
 * which is why graves are read from the newest one.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Xunit;

namespace SecondHotbarSwap.Tests;

// The plugin is loaded once, as BepInEx loads it, into the world that the game's start makes;
// each test plays a newly spawned local player.
public sealed class PluginTests : System.IDisposable
{
    private static readonly Plugin plugin;
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own player, which becomes
    /// the local one the plugin acts on.
    /// </summary>
    private readonly Player player = Game.instance.SpawnPlayer();
    /// <summary>
    /// Each entry changed through Set, with the value it had before, for Dispose to put back.
    /// </summary>
    private readonly List<(ConfigEntry<bool> Entry, bool Value)> changed = new();

    static PluginTests()
    {
        // The cfg has to exist before the plugin is created, because the BaseUnityPlugin
        // constructor reads it; DebugLogging is on so the log test has messages to read.
        Directory.CreateDirectory( "BepInEx/config" );
        File.WriteAllText( "BepInEx/config/" + Plugin.PluginGuid + ".cfg", "[Debug]\n# on for the log's test\nDebugLogging = true\n" );
        plugin = new GameObject( "BepInEx" ).AddComponent<Plugin>();
        Game.Start();
    }

    private Inventory Inventory => player.GetInventory();

    public void Dispose()
    {
        foreach ( (ConfigEntry<bool> entry, bool value) in changed )
        {
            entry.Value = value;
        }

        ZoneSystem.instance.m_globalKeys.Clear();
    }

    private void Set( string section, string key, bool value )
    {
        // Bind hands back the plugin's entry when it already bound this key, so the default passed
        // here matters only for a key it never bound; the old value is recorded before it is
        // overwritten.
        ConfigEntry<bool> entry = plugin.Config.Bind( section, key, value, "" );
        changed.Add( ( entry, entry.Value ) );
        entry.Value = value;
    }

    private ItemDrop.ItemData Add( string name, int x, int y, float weight = 1f, bool teleportable = true )
    {
        ItemDrop.ItemData item = new() { m_shared = { m_name = name, m_weight = weight, m_teleportable = teleportable } };
        Assert.True( Inventory.AddItem( item, 1, x, y ) );
        return item;
    }

    private static void Swap() => Input.Frame( KeyCode.BackQuote );

    // The stored bar as the character's custom data holds it.
    private Inventory Stored()
    {
        Inventory stored = new( "Stored", null, 8, 1 );
        if ( player.m_customData.TryGetValue( Plugin.PluginGuid + ".StoredBar", out string? data ) )
        {
            stored.Load( new ZPackage( data ) );
        }

        return stored;
    }

    private static string Names( Inventory inventory ) =>
        string.Join( " ", inventory.GetAllItems().Select( item => $"{item.m_shared.m_name}@{item.m_gridPos.x},{item.m_gridPos.y}" ).Order() );

    /// <summary>
    /// The scene keeps objects in creation order and the prefab is inactive, so the last tombstone
    /// found is the newest death's grave.
    /// </summary>
    private static Inventory Grave() => Object.FindObjectsOfType<TombStone>()[^1].GetComponent<Container>().GetInventory();

    [Fact]
    public void LoadBindsTheCfgFileAndPatchesTheGame()
    {
        Assert.True( plugin.Config.Bind( "Debug", "DebugLogging", false, "" ).Value );
        // Names of all methods patched through Harmony, sorted, so the check doesn't depend on
        // patch order.
        Assert.Equal( "CreateTombStone IsTeleportable Load MoveInventoryToGrave UpdateTotalWeight", string.Join( " ", Harmony.GetAllPatchedMethods().Select( method => method.Name ).Order() ) );
    }

    [Fact]
    public void SwapTradesRowZeroWithTheStoredBar()
    {
        player.EquipItem( Add( "Sword", 2, 0 ) );
        Add( "Axe", 5, 0 );
        Add( "Wood", 3, 1 );
        int plays = InventoryGui.instance!.m_moveItemEffects.m_plays;
        Swap();
        // The first swap moves both row 0 items into the stored bar, unequipped, and leaves row 1
        // alone.
        Assert.Equal( "Axe@5,0 Sword@2,0", Names( Stored() ) );
        Assert.Equal( "Wood@3,1", Names( Inventory ) );
        Assert.False( Stored().GetItemAt( 2, 0 ).m_equipped );
        Set( "Controls", "PlaySwapSound", false );
        Swap();
        Assert.Equal( "Axe@5,0 Sword@2,0 Wood@3,1", Names( Inventory ) );
        // Swapping back with the sound off restores row 0 and removes the empty stored bar's
        // entry, and the move sound counts just the first swap.
        Assert.False( player.m_customData.ContainsKey( Plugin.PluginGuid + ".StoredBar" ) );
        Assert.Equal( plays + 1, InventoryGui.instance.m_moveItemEffects.m_plays );
    }

    [Fact]
    public void NothingSwapsWhileThePlayerCantSwap()
    {
        ItemDrop.ItemData sword = Add( "Sword", 0, 0 );
        Chat.instance.m_hasFocus = true;
        Swap();
        Chat.instance.m_hasFocus = false;
        // FieldRefAccess gives a ref to the private drag field, so writing through it makes the
        // GUI look as if an item is being dragged.
        ref GameObject dragged = ref AccessTools.FieldRefAccess<InventoryGui, GameObject>( "m_dragGo" )( InventoryGui.instance! );
        dragged = new GameObject( "Dragged" );
        Swap();
        dragged = null!;
        player.m_equipQueue.Add( sword );
        Swap();
        player.m_equipQueue.Clear();
        player.OnDeath();
        Swap();
        // No ActiveBar entry means none of the four swaps happened: chat focus, a dragged item, a
        // queued equip and death each block it.
        Assert.False( player.m_customData.ContainsKey( Plugin.PluginGuid + ".ActiveBar" ) );
    }

    [Fact]
    public void DotsLightTheActiveBar()
    {
        // One frame first, so the plugin's Update has made the dots before they are looked up.
        Input.Frame();
        Image[] dots = Object.FindObjectsOfType<Image>();
        Assert.Equal( Hud.instance!.GetComponentInChildren<HotkeyBar>( true )!.transform, dots[1].transform.parent!.parent );
        // Bar 1 is active at the start, so the top dot is the greener one; after the swap the
        // bottom dot is.
        Assert.True( dots[0].color.g > dots[1].color.g );
        Swap();
        Input.Frame();
        Assert.True( dots[1].color.g > dots[0].color.g );
        Set( "Display", "ShowActiveHotbarDots", false );
        Input.Frame();
        Assert.Empty( Object.FindObjectsOfType<Image>() );
        Set( "Display", "ShowActiveHotbarDots", true );
        player.OnDeath();
        Input.Frame();
        // Dots are hidden while the player is dead, even with the setting on.
        Assert.Empty( Object.FindObjectsOfType<Image>() );
    }

    [Fact]
    public void StoredBarCountsInTheWeight()
    {
        Add( "Stone", 0, 0, 4f );
        Add( "Wood", 0, 1, 2f );
        Swap();
        // 4 for the stored stone plus 2 for the wood left in the inventory gives 6, so the stored
        // bar's weight still counts.
        Assert.Equal( 6f, Inventory.GetTotalWeight() );
    }

    [Fact]
    public void StoredOreBlocksThePortal()
    {
        Add( "Ore", 0, 0, teleportable: false );
        Swap();
        Assert.False( Inventory.IsTeleportable( false ) );
        // Ore in the stored bar blocks the portal unless all items are allowed or the world key
        // allows portals.
        Assert.True( Inventory.IsTeleportable( true ) );
        ZoneSystem.instance.m_globalKeys.Add( GlobalKeys.PortalsAllowed );
        Assert.True( Inventory.IsTeleportable( false ) );
    }

    [Fact]
    public void LoadedCharacterReadsItsStoredBar()
    {
        Add( "Stone", 0, 0, 4f );
        Swap();
        ZPackage saved = new();
        player.Save( saved );
        Player loaded = Game.instance.SpawnPlayer();
        loaded.Load( new ZPackage( saved.GetBase64() ) );
        Assert.Equal( 4f, loaded.GetInventory().GetTotalWeight() );
        // The weight is right straight after Load, and one swap brings the stone back from the
        // loaded stored bar.
        Swap();
        Assert.Equal( "Stone@0,0", Names( loaded.GetInventory() ) );
    }

    [Fact]
    public void DeathDropsTheStoredBarIntoTheSameTombstone()
    {
        Add( "Axe", 0, 0 );
        Swap();
        Add( "Wood", 0, 2 );
        player.OnDeath();
        // The stored Axe and the Wood in the inventory land in one grave, and the stored bar is
        // left empty.
        Assert.Equal( "Axe@0,0 Wood@0,2", Names( Grave() ) );
        Assert.Empty( Stored().GetAllItems() );
    }

    [Theory]
    [InlineData( false, "Copper@1,0 Ore@0,0 Wood@0,2", "Sword@0,0", "Axe@0,0" )]
    [InlineData( true, "Wood@0,2", "Copper@1,0 Sword@0,0", "Axe@0,0 Ore@1,0" )]
    public void KeepHotbarsOnDeathKeepsWhatMayGoThroughPortals( bool keepNonTeleportable, string dropped, string kept, string stored )
    {
        Set( "Death", "KeepHotbarsOnDeath", true );
        Set( "Death", "KeepNonTeleportableHotbarItemsOnDeath", keepNonTeleportable );
        Add( "Axe", 0, 0 );
        Add( "Ore", 1, 0, teleportable: false );
        Swap();
        Add( "Sword", 0, 0 );
        Add( "Copper", 1, 0, teleportable: false );
        Add( "Wood", 0, 2 );
        player.OnDeath();
        Assert.Equal( dropped, Names( Grave() ) );
        Assert.Equal( kept, Names( Inventory ) );
        Assert.Equal( stored, Names( Stored() ) );
    }

    [Fact]
    public void KeepEquippedItemsOnDeathKeepsThem()
    {
        Set( "Death", "KeepEquippedItemsOnDeath", true );
        player.EquipItem( Add( "Shield", 0, 3 ) );
        Add( "Wood", 0, 2 );
        player.OnDeath();
        // The equipped Shield in row 3 stays in the inventory while the Wood in row 2 drops.
        Assert.Equal( "Shield@0,3", Names( Inventory ) );
    }

    [Fact]
    public void WithOnlyStoredItemsThePluginMakesTheTombstone()
    {
        Add( "Axe", 0, 0 );
        Swap();
        player.OnDeath();
        TombStone grave = Object.FindObjectsOfType<TombStone>()[^1];
        Assert.Equal( "Axe@0,0", Names( Grave() ) );
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        // With an empty inventory the game makes no grave, so this one is the plugin's, and it
        // must carry the profile's name and ID.
        Assert.Equal( ( profile.GetName(), profile.GetPlayerID() ), ( grave.m_ownerName, grave.m_owner ) );
    }

    [Fact]
    public void WorldKeysKeepOrDeleteTheStoredBar()
    {
        Add( "Axe", 0, 0 );
        Swap();
        int graves = Object.FindObjectsOfType<TombStone>().Length;
        ZoneSystem.instance.m_globalKeys.Add( GlobalKeys.KeepInventory );
        player.OnDeath();
        Assert.Equal( "Axe@0,0", Names( Stored() ) );
        player.OnRespawn();
        ZoneSystem.instance.m_globalKeys.Clear();
        ZoneSystem.instance.m_globalKeys.Add( GlobalKeys.DeathDestroysItems );
        player.OnDeath();
        Assert.Empty( Stored().GetAllItems() );
        // KeepInventory leaves the stored bar as it was; DeathDestroysItems empties it and makes
        // no new grave.
        Assert.Equal( graves, Object.FindObjectsOfType<TombStone>().Length );
    }

    [Fact]
    public void DebugLoggingTellsWhatEachDeathKeepsAndDrops()
    {
        Add( "Axe", 0, 0 );
        Swap();
        Add( "Wood", 0, 2 );
        StringWriter log = new();
        TextWriter console = System.Console.Out;
        // The logger writes to the console, so the death's log is caught by swapping Console.Out
        // around OnDeath.
        System.Console.SetOut( log );
        player.OnDeath();
        System.Console.SetOut( console );
        Assert.Contains( "keeping nothing; stored bar items dropping Axe [0,0], keeping nothing.", log.ToString() );
        Assert.Contains( "put Axe [0,0] into the tombstone.", log.ToString() );
    }
}
