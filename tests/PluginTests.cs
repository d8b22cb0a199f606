using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace SecondHotbarSwap.Tests;

// The plugin is loaded once, as BepInEx loads it, into the world that the game's start makes;
// each test plays a newly spawned local player.
public sealed class PluginTests : System.IDisposable
{
    private static readonly Plugin plugin;
    private readonly Player player = Game.instance.SpawnPlayer();
    private readonly List<(ConfigEntry<bool> Entry, bool Value)> changed = new();

    static PluginTests()
    {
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

    [Fact]
    public void SwapTradesRowZeroWithTheStoredBar()
    {
        Add( "Sword", 2, 0 );
        Add( "Axe", 5, 0 );
        Add( "Wood", 3, 1 );
        Swap();
        Assert.Equal( "Axe@5,0 Sword@2,0", Names( Stored() ) );
        Assert.Equal( "Wood@3,1", Names( Inventory ) );
        Swap();
        Assert.Equal( "Axe@5,0 Sword@2,0 Wood@3,1", Names( Inventory ) );
    }
}
