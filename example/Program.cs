// The host's part: loads the plugin as BepInEx does, starts the game's world, then plays one command a line,
// each followed by a frame of the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using SecondHotbarSwap;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

// AddComponent sends Awake before it returns, so whatever the plugin sets up there is in place
// before Game.Start builds the HUD and spawns the player.
new GameObject( "BepInEx" ).AddComponent<Plugin>();
Game.Start();

// ReadLine gives null at the end of input, which ends the loop; each line read is one command
// followed by one frame.
for ( string? line; ( line = System.Console.ReadLine() ) != null; )
{
    string[] word = line.Split( ' ', StringSplitOptions.RemoveEmptyEntries );
    // Read again for every line, since relog spawns a new player that takes over as the local one.
    Player player = Player.m_localPlayer!;
    Inventory inventory = player.GetInventory();
    KeyCode[] keys = [];
    bool show = false;
    try
    {
        // An empty or blank line leaves word empty, so word[0] throws IndexOutOfRangeException and
        // the line gets the usage text.
        switch ( word[0] )
        {
            case "add":
                ItemDrop.ItemData item = new() { m_shared = { m_name = word[1], m_teleportable = !word.Contains( "noportal" ) } };
                // The word noportal may sit anywhere, so places 4 and 5 count as stack and weight
                // only when they hold something else: "add Ore 1 0 noportal" gives stack 1, weight
                // 1 and no teleport, while "add Stone 0 0 5 4" gives 5 stones of weight 4.
                int stack = word.Length > 4 && word[4] != "noportal" ? int.Parse( word[4] ) : 1;
                item.m_shared.m_weight = word.Length > 5 && word[5] != "noportal" ? float.Parse( word[5] ) : 1f;
                // AddItem returns false when the cell is taken, and nothing here reports it, so
                // such a line changes nothing.
                inventory.AddItem( item, stack, int.Parse( word[2] ), int.Parse( word[3] ) );
                break;
            case "equip":
                // GetItemAt gives null for an empty cell, which the throw turns into the usage
                // text.
                player.EquipItem( inventory.GetItemAt( int.Parse( word[1] ), int.Parse( word[2] ) ) ?? throw new FormatException() );
                break;
            case "press":
                keys = [Enum.Parse<KeyCode>( word[1] )];
                break;
            case "chat":
                Chat.instance.m_hasFocus = !Chat.instance.m_hasFocus;
                break;
            case "die":
                player.OnDeath();
                break;
            case "respawn":
                player.OnRespawn();
                break;
            case "world":
                GlobalKeys key = Enum.Parse<GlobalKeys>( word[1] );
                // Remove returns false when the key is absent, so the same command sets a key and
                // then clears it.
                if ( !ZoneSystem.instance.m_globalKeys.Remove( key ) )
                {
                    ZoneSystem.instance.m_globalKeys.Add( key );
                }

                break;
            case "relog":
                ZPackage pkg = new();
                player.Save( pkg );
                // The save goes to base64 text and back before it loads into the new player; the
                // old player object is left in the scene.
                Game.instance.SpawnPlayer().Load( new ZPackage( pkg.GetBase64() ) );
                break;
            case "portal":
                System.Console.WriteLine( inventory.IsTeleportable( false ) ? "the portal lets you through" : "the portal refuses you" );
                break;
            case "show":
                show = true;
                break;
            default:
                throw new FormatException();
        }
    }
    catch ( Exception error ) when ( error is FormatException or ArgumentException or IndexOutOfRangeException or OverflowException )
    {
        System.Console.WriteLine( "usage: add NAME X Y [STACK] [WEIGHT] [noportal] | equip X Y | press KEY | chat | die | respawn | world KEY | relog | portal | show" );
    }

    // The frame runs after every line, failed ones too, and a pressed key is down only during this
    // frame.
    Input.Frame( keys );
    if ( show )
    {
        Show( Player.m_localPlayer! );
    }
}

static string Items( IEnumerable<ItemDrop.ItemData> items ) => string.Join( ", ", items.Select( item =>
    $"{item.m_shared.m_name} x{item.m_stack} at {item.m_gridPos.x},{item.m_gridPos.y}{( item.m_equipped ? " (equipped)" : "" )}" ) );

static void Show( Player player )
{
    Inventory inventory = player.GetInventory();
    for ( int row = 0; row < inventory.GetHeight(); ++row )
    {
        System.Console.WriteLine( $"row {row}: {Items( inventory.GetAllItems().Where( item => item.m_gridPos.y == row ).OrderBy( item => item.m_gridPos.x ) )}" );
    }

    // Decodes the stored bar from the player's custom data into an 8 by 1 inventory; with no entry
    // the bar prints empty.
    Inventory stored = new( "Stored", null, 8, 1 );
    if ( player.m_customData.TryGetValue( Plugin.PluginGuid + ".StoredBar", out string? data ) )
    {
        stored.Load( new ZPackage( data ) );
    }

    System.Console.WriteLine( $"stored bar: {Items( stored.GetAllItems() )}" );
    System.Console.WriteLine( $"active bar: {player.m_customData.GetValueOrDefault( Plugin.PluginGuid + ".ActiveBar", "1" )}" );
    System.Console.WriteLine( $"weight: {inventory.GetTotalWeight()}" );
    Image[] dots = Object.FindObjectsOfType<Image>();
    // FindObjectsOfType skips inactive objects, so inactive dots don't print; the cast to Color32
    // prints each colour as bytes.
    System.Console.WriteLine( dots.Length == 0 ? "dots: hidden" : "dots, top and bottom: " + string.Join( " and ", dots.Select( dot => (Color32)dot.color ) ) );
    System.Console.WriteLine( $"move sound played: {InventoryGui.instance!.m_moveItemEffects.m_plays}" );
    // The tombstone prefab is inactive and skipped, while Instantiate's copies start active, so
    // only graves made by deaths print.
    foreach ( TombStone grave in Object.FindObjectsOfType<TombStone>() )
    {
        System.Console.WriteLine( $"tombstone of {grave.m_ownerName} ({grave.m_owner}): {Items( grave.GetComponent<Container>().GetInventory().GetAllItems() )}" );
    }

    foreach ( ItemDrop drop in Object.FindObjectsOfType<ItemDrop>() )
    {
        System.Console.WriteLine( $"on the ground: {Items( [drop.m_itemData] )}" );
    }
}
