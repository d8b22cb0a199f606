// Stand-in for Valheim, the game: the classes that the plugin uses, doing the real inventory work,
// and the game's start, which puts the world in the scene and spawns the local player.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UnityEngine;
using Object = UnityEngine.Object;

public record struct Vector2i( int x, int y );

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1;
        public Vector2i m_gridPos;
        public bool m_equipped;

        public class SharedData
        {
            public string m_name = "";
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public int m_toolTier;
        }
    }

    /// <summary>
    /// DropItem builds a bare object named after the item in this stub, whereas the game
    /// instantiates the item's own drop prefab.
    /// </summary>
    public static ItemDrop DropItem( ItemData item, int amount, Vector3 position, Quaternion rotation )
    {
        ItemDrop drop = new GameObject( item.m_shared.m_name ).AddComponent<ItemDrop>();
        drop.transform.position = position;
        drop.transform.rotation = rotation;
        drop.m_itemData = item;
        item.m_stack = amount;
        return drop;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private int m_width;
    private int m_height;
    private float m_totalWeight;
    public Action? m_onChanged;

    public Inventory( string name, Sprite? bkg, int w, int h )
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int NrOfItems() => m_inventory.Count;

    public int GetWidth() => m_width;

    public int GetHeight() => m_height;

    public void SetHeight( int height ) => m_height = height;

    public float GetTotalWeight() => m_totalWeight;

    public ItemDrop.ItemData GetItemAt( int x, int y ) => m_inventory.Find( item => item.m_gridPos == new Vector2i( x, y ) )!;

    public bool AddItem( ItemDrop.ItemData item )
    {
        for ( int y = 0; y < m_height; ++y )
        {
            for ( int x = 0; x < m_width; ++x )
            {
                if ( AddItem( item, item.m_stack, x, y ) )
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// A taken cell makes this return false in this stub, whereas the game's AddItem stacks onto a
    /// matching item in that cell when the stack has room.
    /// </summary>
    public bool AddItem( ItemDrop.ItemData item, int amount, int x, int y )
    {
        if ( GetItemAt( x, y ) is not null )
        {
            return false;
        }

        item.m_stack = amount;
        item.m_gridPos = new Vector2i( x, y );
        m_inventory.Add( item );
        Changed();
        return true;
    }

    public void MoveItemToThis( Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y )
    {
        if ( AddItem( item, amount, x, y ) )
        {
            fromInventory.m_inventory.Remove( item );
            fromInventory.Changed();
        }
    }

    internal void Changed()
    {
        UpdateTotalWeight();
        m_onChanged?.Invoke();
    }

    [MethodImpl( MethodImplOptions.NoInlining )]
    private void UpdateTotalWeight() => m_totalWeight = m_inventory.Sum( item => item.m_shared.m_weight * item.m_stack );

    [MethodImpl( MethodImplOptions.NoInlining )]
    public bool IsTeleportable( bool allowAllItems ) => allowAllItems || m_inventory.TrueForAll( item => item.m_shared.m_teleportable );

    [MethodImpl( MethodImplOptions.NoInlining )]
    public void MoveInventoryToGrave( Inventory original )
    {
        m_width = original.m_width;
        m_height = original.m_height;
        m_inventory.AddRange( original.m_inventory );
        original.m_inventory.Clear();
        original.Changed();
        Changed();
    }

    /// <summary>
    /// Items are saved as one JSON string of their fields here, while the game writes a versioned
    /// binary layout of each item into the package.
    /// </summary>
    public void Save( ZPackage pkg ) => pkg.Write( JsonSerializer.Serialize( m_inventory, ZPackage.s_fields ) );

    public void Load( ZPackage pkg )
    {
        m_inventory.Clear();
        m_inventory.AddRange( JsonSerializer.Deserialize<List<ItemDrop.ItemData>>( pkg.ReadString(), ZPackage.s_fields )! );
        Changed();
    }
}

// Holds what is saved as strings; the items are written with all their fields.
public class ZPackage
{
    internal static readonly JsonSerializerOptions s_fields = new() { IncludeFields = true };
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter( m_stream );
        m_reader = new BinaryReader( m_stream );
    }

    public ZPackage( string base64 ) : this()
    {
        m_writer.Write( Convert.FromBase64String( base64 ) );
        m_stream.Position = 0;
    }

    public string GetBase64() => Convert.ToBase64String( m_stream.ToArray() );

    public void Write( string data ) => m_writer.Write( data );

    public string ReadString() => m_reader.ReadString();
}

public class Player : MonoBehaviour
{
    public static Player? m_localPlayer;
    public Dictionary<string, string> m_customData = new();
    public GameObject m_tombstone = null!;
    public bool m_inAttack;
    public readonly List<ItemDrop.ItemData> m_equipQueue = new();
    private readonly Inventory m_inventory = new( "Inventory", null, 8, 4 );
    private bool m_dead;

    public Inventory GetInventory() => m_inventory;

    public bool IsDead() => m_dead;

    public bool InAttack() => m_inAttack;

    public bool IsEquipActionQueued( ItemDrop.ItemData item ) => m_equipQueue.Contains( item );

    /// <summary>
    /// EquipItem only sets the flag in this stub; the game's also fills the player's equipment slot
    /// for the item's type and can refuse the item.
    /// </summary>
    public void EquipItem( ItemDrop.ItemData item ) => item.m_equipped = true;

    public void UnequipItem( ItemDrop.ItemData item, bool triggerEquipEffects ) => item.m_equipped = false;

    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    public void Save( ZPackage pkg )
    {
        m_inventory.Save( pkg );
        pkg.Write( JsonSerializer.Serialize( m_customData ) );
    }

    [MethodImpl( MethodImplOptions.NoInlining )]
    public void Load( ZPackage pkg )
    {
        m_inventory.Load( pkg );
        m_customData = JsonSerializer.Deserialize<Dictionary<string, string>>( pkg.ReadString() )!;
    }

    public void OnDeath()
    {
        m_dead = true;
        CreateTombStone();
    }

    public void OnRespawn() => m_dead = false;

    [MethodImpl( MethodImplOptions.NoInlining )]
    private void CreateTombStone()
    {
        ZoneSystem zone = ZoneSystem.instance;
        if ( zone.GetGlobalKey( GlobalKeys.KeepInventory ) )
        {
            return;
        }

        if ( zone.GetGlobalKey( GlobalKeys.DeathDestroysItems ) || zone.GetGlobalKey( GlobalKeys.BossItemDeathDestroysItems ) )
        {
            m_inventory.GetAllItems().Clear();
            m_inventory.Changed();
            return;
        }

        if ( m_inventory.NrOfItems() == 0 )
        {
            return;
        }

        GameObject grave = Object.Instantiate( m_tombstone, GetCenterPoint(), transform.rotation );
        grave.GetComponent<Container>().GetInventory().MoveInventoryToGrave( m_inventory );
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        grave.GetComponent<TombStone>().Setup( profile.GetName(), profile.GetPlayerID() );
    }
}

public enum GlobalKeys { PortalsAllowed, KeepInventory, DeathDestroysItems, BossItemDeathDestroysItems }

public class ZoneSystem
{
    public static readonly ZoneSystem instance = new();
    public readonly HashSet<GlobalKeys> m_globalKeys = new();

    public bool GetGlobalKey( GlobalKeys key ) => m_globalKeys.Contains( key );
}

public static class Console
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class TextInput
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class Menu
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class Chat
{
    public static readonly Chat instance = new();
    public bool m_hasFocus;

    public bool HasFocus() => m_hasFocus;
}

// Plays an effect; the move sound's plays are counted here, where a player would hear them.
public class EffectList
{
    public int m_plays;

    public void Create( Vector3 basePos, Quaternion baseRot ) => ++m_plays;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui? instance;
#pragma warning disable CS0169 // the item being dragged, reached by its name
    private GameObject? m_dragGo;
#pragma warning restore CS0169
    public EffectList m_moveItemEffects = new();
}

public class Hud : MonoBehaviour
{
    public static Hud? instance;
}

public class HotkeyBar : MonoBehaviour
{
    public GameObject m_elementPrefab = null!;
}

public class Container : MonoBehaviour
{
    private readonly Inventory m_inventory = new( "Grave", null, 8, 4 );

    public Inventory GetInventory() => m_inventory;
}

public class TombStone : MonoBehaviour
{
    public string m_ownerName = "";
    public long m_owner;

    public void Setup( string ownerName, long ownerUID )
    {
        m_ownerName = ownerName;
        m_owner = ownerUID;
    }
}

public class PlayerProfile
{
    public string m_playerName = "Stranger";
    public long m_playerID = Random.Shared.NextInt64();

    public string GetName() => m_playerName;

    public long GetPlayerID() => m_playerID;
}

public class Game
{
    public static Game instance = null!;
    private readonly PlayerProfile m_playerProfile = new();
    private readonly GameObject m_tombstone = new( "Player_tombstone", typeof( Container ), typeof( TombStone ) );

    // The game's start: the inventory screen, the HUD with its hotbar, and the local player.
    public static void Start()
    {
        instance = new Game();
        instance.m_tombstone.SetActive( false );
        InventoryGui.instance = new GameObject( "InventoryGui" ).AddComponent<InventoryGui>();
        Hud.instance = new GameObject( "Hud" ).AddComponent<Hud>();
        HotkeyBar bar = new GameObject( "HotKeyBar" ).AddComponent<HotkeyBar>();
        bar.transform.SetParent( Hud.instance.transform, false );
        bar.m_elementPrefab = new GameObject( "HotkeyElement", typeof( RectTransform ) );
        RectTransform cell = (RectTransform)bar.m_elementPrefab.transform;
        cell.pivot = new Vector2( 0.5f, 0.5f );
        cell.sizeDelta = new Vector2( 70f, 70f );
        bar.m_elementPrefab.SetActive( false );
        instance.SpawnPlayer();
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public Player SpawnPlayer()
    {
        Player player = new GameObject( "Player" ).AddComponent<Player>();
        player.m_tombstone = m_tombstone;
        return Player.m_localPlayer = player;
    }
}
