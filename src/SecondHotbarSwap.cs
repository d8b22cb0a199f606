/*
 * Adds a second eight-slot hotbar: a key press swaps the inventory's top row with an off-screen
 * eight-by-one inventory, and two dots beside the hotkey bar show which bar is active. The
 * off-screen bar is serialized into the player's custom data and cached per player object; every
 * change goes through SetStoredBar, which saves it and refreshes weights. Harmony patches add its
 * weight to the carried weight and its items to the portal check. A death patch pair decides which
 * items are held out of the drop, where the stored items that drop end up, and then returns the
 * held items to the inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SecondHotbarSwap;

/// <summary>
/// Passed as the tag of a ConfigDescription; a configuration manager that reads a field named Order
/// uses it to sort entries within a section.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    public int? Order;
}

[BepInPlugin( PluginGuid, PluginName, PluginVersion )]
public partial class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "Zenverel.SecondHotbarSwap";
    public const string PluginName = "SecondHotbarSwap";
    public const string PluginVersion = "1.0.0";

    /// <summary>
    /// Reads the inventory GUI's private drag object; Update treats a non-null value as an item
    /// being dragged and skips the swap.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, GameObject> DragGo =
        AccessTools.FieldRefAccess<InventoryGui, GameObject>( "m_dragGo" );
    /// <summary>
    /// Delegate to the inventory's private weight recalculation. For the local player's inventory,
    /// the postfix at the end of the file also adds the stored bar's weight.
    /// </summary>
    private static readonly Action<Inventory> UpdateTotalWeight =
        AccessTools.MethodDelegate<Action<Inventory>>( AccessTools.Method( typeof( Inventory ), "UpdateTotalWeight" ) );

    /// <summary>
    /// Keys in Player.m_customData: the serialized stored bar, and "1" or "2" for the active bar.
    /// </summary>
    private const string StoredBarKey = PluginGuid + ".StoredBar";
    private const string ActiveBarKey = PluginGuid + ".ActiveBar";
    /// <summary>
    /// Columns of row 0 that make up a hotbar; the stored inventory is created with this width and
    /// one row.
    /// </summary>
    private const int HotbarWidth = 8;

    private static ConfigEntry<KeyboardShortcut>? swapKey;
    private static ConfigEntry<bool>? showIndicator;
    private static ConfigEntry<bool>? playSwapSound;
    private static ConfigEntry<bool>? keepHotbars;
    private static ConfigEntry<bool>? keepNonTeleportable;
    private static ConfigEntry<bool>? keepEquipped;
    private static ConfigEntry<bool>? debugLogging;

    /// <summary>
    /// Set in Awake before any patch can run.
    /// </summary>
    private static ManualLogSource Log = null!;

    /// <summary>
    /// Cache of the stored bar, valid only while cachedOwner is the same player object.
    /// OnPlayerLoaded clears the owner so the next read reloads from custom data.
    /// </summary>
    private static Player? cachedOwner;
    private static Inventory? cachedBar;

    /// <summary>
    /// Created lazily by UpdateHud once the hotkey bar exists, then reused every frame.
    /// </summary>
    private RectTransform? indicator;
    private Image? topDot;
    private Image? bottomDot;

    /// <summary>
    /// An item kept out of the death drop together with its equipped flag at the moment of death,
    /// which RestoreAfterDeath writes back.
    /// </summary>
    internal sealed class HeldItem
    {
        public ItemDrop.ItemData Item = null!;
        public bool WasEquipped;
    }

    /// <summary>
    /// Data shared between the death patches for one death. Held lists kept inventory items, and
    /// Dropping lists stored-bar items that leave. Dropped becomes true once those items are in a
    /// grave, so they are not placed twice.
    /// </summary>
    internal sealed class DeathState
    {
        public bool Dropped;
        public readonly List<HeldItem> Held = new();
        public readonly List<ItemDrop.ItemData> Dropping = new();
    }

    /// <summary>
    /// Set by PrepareDeath and cleared by RestoreAfterDeath, so OnMoveInventoryToGrave only acts
    /// inside a death of the local player.
    /// </summary>
    private static DeathState? currentDeath;
    private static Sprite? circleSprite;

    private void Awake()
    {
        Log = Logger;
        swapKey = Config.Bind( "Controls", "SwapHotbarKey", new KeyboardShortcut( KeyCode.BackQuote ), "Swaps your hotbar with your second hotbar. [Not synced with Server]" );
        playSwapSound = Config.Bind( "Controls", "PlaySwapSound", true, "Plays the inventory's item-move sound when you swap hotbars. [Not synced with Server]" );
        showIndicator = Config.Bind( "Display", "ShowActiveHotbarDots", true, "Shows two dots left of the hotbar; the lit one is the active hotbar (top for 1, bottom for 2). [Not synced with Server]" );

        keepHotbars = Config.Bind( "Death", "KeepHotbarsOnDeath", false, new ConfigDescription( "Keeps the items on both hotbars when you die. Items that can't go through portals still drop. Vanilla: everything drops. [Not synced with Server]", null, new ConfigurationManagerAttributes { Order = 3 } ) );
        keepNonTeleportable = Config.Bind( "Death", "KeepNonTeleportableHotbarItemsOnDeath", false, new ConfigDescription( "Also keeps hotbar items that can't go through portals, like ore. Only works with KeepHotbarsOnDeath enabled. [Not synced with Server]", null, new ConfigurationManagerAttributes { Order = 2 } ) );
        keepEquipped = Config.Bind( "Death", "KeepEquippedItemsOnDeath", false, new ConfigDescription( "Keeps the items you have equipped when you die. Vanilla: everything drops. [Not synced with Server]", null, new ConfigurationManagerAttributes { Order = 1 } ) );
        debugLogging = Config.Bind( "Debug", "DebugLogging", false, "Logs what each death keeps and drops. [Not synced with Server]" );

        // PatchAll applies every HarmonyPatch class in this assembly, including the patch classes
        // below.
        new Harmony( PluginGuid ).PatchAll();
    }

    private void Update()
    {
        // Runs before the key check so the dots stay current on every frame.
        UpdateHud();

        if ( !SwapKeyDown() )
        {
            return;
        }

        Player? player = Player.m_localPlayer;
        // No swap while dead, mid-attack or while a text field, console, menu or chat has focus.
        if ( player == null || player.IsDead() || player.InAttack() || IsTyping() )
        {
            return;
        }

        if ( InventoryGui.instance != null && DragGo( InventoryGui.instance ) != null )
        {
            return;
        }

        Swap( player );
    }

    /// <summary>
    /// True while keyboard input belongs to a UI element, so the backquote key typed into chat does
    /// not swap bars.
    /// </summary>
    private static bool IsTyping()
    {
        return Console.IsVisible()
               || TextInput.IsVisible()
               || Menu.IsVisible()
               || ( Chat.instance != null && Chat.instance.HasFocus() );
    }

    /// <summary>
    /// Moves the eight top-row items into a fresh stored inventory and the old stored items into
    /// the top row, keeping each item's column. For example, an item in column 3 of either bar ends
    /// up in column 3 of the other bar.
    /// </summary>
    private static void Swap( Player player )
    {
        Inventory active = player.GetInventory();
        Inventory stored = GetStoredBar( player );

        List<ItemDrop.ItemData> leaving = new();
        for ( int col = 0; col < HotbarWidth; ++col )
        {
            ItemDrop.ItemData item = active.GetItemAt( col, 0 );
            if ( item is null )
            {
                continue;
            }

            // Leaves before anything has moved if an equip or unequip is still queued for a hotbar
            // item, so the swap never splits that action.
            if ( player.IsEquipActionQueued( item ) )
            {
                return;
            }

            leaving.Add( item );
        }

        Inventory newStored = new( PluginName, null, HotbarWidth, 1 );
        foreach ( ItemDrop.ItemData item in leaving )
        {
            if ( item.m_equipped )
            {
                // Equipped items are unequipped before they leave the inventory.
                player.UnequipItem( item, true );
            }

            newStored.MoveItemToThis( active, item, item.m_stack, item.m_gridPos.x, 0 );
        }

        // ToList takes a snapshot, because each move removes the item from the stored bar while it
        // is being enumerated.
        foreach ( ItemDrop.ItemData item in stored.GetAllItems().ToList() )
        {
            active.MoveItemToThis( stored, item, item.m_stack, item.m_gridPos.x, 0 );
        }

        // Whatever is still in the old stored bar could not be placed in its column. It goes into
        // any free inventory slot, or is dropped above the player if the inventory is full.
        foreach ( ItemDrop.ItemData item in stored.GetAllItems().ToList() )
        {
            Log.LogWarning( $"Couldn't place {item.m_shared.m_name} on the hotbar; adding it to the inventory instead." );
            if ( !active.AddItem( item ) )
            {
                ItemDrop.DropItem( item, item.m_stack, player.transform.position + Vector3.up, Quaternion.identity );
            }
        }

        SetStoredBar( player, newStored );
        // GetActiveBar still reads the old value here, so the flag flips between "1" and "2" on
        // every completed swap.
        player.m_customData[ActiveBarKey] = GetActiveBar( player ) == 1 ? "2" : "1";

        if ( playSwapSound!.Value && InventoryGui.instance != null )
        {
            InventoryGui.instance.m_moveItemEffects.Create( InventoryGui.instance.transform.position, Quaternion.identity );
        }
    }

    /// <summary>
    /// Returns the cached bar for this player, or loads it from custom data when the cache is empty
    /// or belongs to another player object.
    /// </summary>
    internal static Inventory GetStoredBar( Player player )
    {
        if ( cachedBar is null || cachedOwner != player )
        {
            cachedBar = LoadStoredBar( player );
            cachedOwner = player;
        }

        return cachedBar;
    }

    /// <summary>
    /// Replaces the cache and persists the bar. An empty bar removes the custom data key instead of
    /// saving an empty package.
    /// </summary>
    private static void SetStoredBar( Player player, Inventory bar )
    {
        cachedOwner = player;
        cachedBar = bar;

        // The bar's own weight is recalculated first, because the player inventory recalculation
        // at the end adds it through the weight postfix.
        UpdateTotalWeight( bar );

        if ( bar.NrOfItems() == 0 )
        {
            player.m_customData.Remove( StoredBarKey );
        }
        else
        {
            ZPackage pkg = new();
            bar.Save( pkg );
            player.m_customData[StoredBarKey] = pkg.GetBase64();
        }

        UpdateTotalWeight( player.GetInventory() );
    }

    /// <summary>
    /// With no key or an empty string, this returns an empty eight-by-one inventory.
    /// </summary>
    private static Inventory LoadStoredBar( Player player )
    {
        Inventory bar = new( PluginName, null, HotbarWidth, 1 );
        if ( player.m_customData.TryGetValue( StoredBarKey, out string? data ) && !string.IsNullOrEmpty( data ) )
        {
            bar.Load( new ZPackage( data ) );
        }

        return bar;
    }

    /// <summary>
    /// After a load, the stored bar must be re-read from the freshly loaded custom data, and the
    /// carried weight must include it.
    /// </summary>
    internal static void OnPlayerLoaded( Player player )
    {
        cachedOwner = null;
        UpdateTotalWeight( player.GetInventory() );
    }

    /// <summary>
    /// Compares by reference with the local player's inventory; false when there is no local
    /// player.
    /// </summary>
    internal static bool IsLocalInventory( Inventory inventory )
    {
        Player? player = Player.m_localPlayer;
        return player != null && inventory == player.GetInventory();
    }

    /// <summary>
    /// Items with a tool tier of 1000 or more never pass. Any other item passes if all items are
    /// allowed, if the world's portal key is set, or if the item itself is teleportable.
    /// </summary>
    private static bool CanTeleport( ItemDrop.ItemData item, bool allowAllItems )
    {
        if ( item.m_shared.m_toolTier >= 1000 )
        {
            return false;
        }

        return allowAllItems || ZoneSystem.instance.GetGlobalKey( GlobalKeys.PortalsAllowed ) || item.m_shared.m_teleportable;
    }

    internal static bool StoredBarCanTeleport( Player player, bool allowAllItems )
    {
        return GetStoredBar( player ).GetAllItems().All( item => CanTeleport( item, allowAllItems ) );
    }

    /// <summary>
    /// False whenever KeepHotbarsOnDeath is off. With it on, non-teleportable items are kept only
    /// when the extra option is also on.
    /// </summary>
    private static bool KeepsOnDeath( ItemDrop.ItemData item )
    {
        return keepHotbars!.Value && ( keepNonTeleportable!.Value || CanTeleport( item, false ) );
    }

    /// <summary>
    /// Runs before the tombstone is created. It takes kept items out of the list GetAllItems
    /// returns, so they are not part of the drop, and records which stored-bar items will drop.
    /// </summary>
    internal static DeathState PrepareDeath( Player player )
    {
        DeathState state = new();
        Inventory inventory = player.GetInventory();
        List<ItemDrop.ItemData> drop = inventory.GetAllItems();

        foreach ( ItemDrop.ItemData item in drop.ToList() )
        {
            // The && binds tighter, so an equipped item is kept on KeepEquippedItemsOnDeath alone.
            // A row-0 item is kept only when KeepsOnDeath allows it.
            if ( ( keepEquipped!.Value && item.m_equipped ) || item.m_gridPos.y == 0 && KeepsOnDeath( item ) )
            {
                state.Held.Add( new HeldItem { Item = item, WasEquipped = item.m_equipped } );
                drop.Remove( item );
            }
        }

        Inventory stored = GetStoredBar( player );
        // The stored bar itself is not changed here. Its dropping items leave later, in PutInGrave
        // or in RestoreAfterDeath.
        state.Dropping.AddRange( stored.GetAllItems().Where( item => !KeepsOnDeath( item ) ) );
        UpdateTotalWeight( inventory );

        if ( debugLogging!.Value )
        {
            Log.LogInfo( $"Death: keeping {Describe( state.Held.Select( held => held.Item ) )}; stored bar items dropping {Describe( state.Dropping )}, keeping {Describe( stored.GetAllItems().Except( state.Dropping ) )}." );
        }

        currentDeath = state;
        return state;
    }

    private static string Describe( IEnumerable<ItemDrop.ItemData> items )
    {
        // Each item is shown as its name plus grid position, such as "name [2,0]".
        List<string> names = items.Select( item => $"{item.m_shared.m_name} [{item.m_gridPos.x},{item.m_gridPos.y}]" ).ToList();
        return names.Count == 0 ? "nothing" : string.Join( ", ", names );
    }

    /// <summary>
    /// Acts only once per death and only for the local player's inventory, since other inventories
    /// also move into graves.
    /// </summary>
    internal static void OnMoveInventoryToGrave( Inventory grave, Inventory original )
    {
        DeathState? state = currentDeath;
        if ( state is not null && !state.Dropped && IsLocalInventory( original ) )
        {
            PutInGrave( Player.m_localPlayer!, grave, state );
        }
    }

    /// <summary>
    /// Moves each dropping stored item into the grave's item list at a free cell, then saves the
    /// smaller stored bar and refreshes the grave's weight and listeners.
    /// </summary>
    private static void PutInGrave( Player player, Inventory grave, DeathState state )
    {
        Inventory stored = GetStoredBar( player );

        foreach ( ItemDrop.ItemData item in state.Dropping )
        {
            stored.GetAllItems().Remove( item );
            // Each item is appended before the next FindFreeCell call, so successive items are
            // given successive empty cells.
            item.m_gridPos = FindFreeCell( grave );
            grave.GetAllItems().Add( item );
        }

        state.Dropped = true;
        SetStoredBar( player, stored );
        UpdateTotalWeight( grave );
        grave.m_onChanged?.Invoke();

        if ( debugLogging!.Value )
        {
            Log.LogInfo( $"Death: put {Describe( state.Dropping )} into the tombstone." );
        }
    }

    /// <summary>
    /// Scans row by row for the first empty cell. If every cell is filled, the inventory grows by
    /// one row. For example, a full 8×4 grave becomes 8×5 and returns (0,4).
    /// </summary>
    private static Vector2i FindFreeCell( Inventory inventory )
    {
        for ( int row = 0; row < inventory.GetHeight(); ++row )
        {
            for ( int col = 0; col < inventory.GetWidth(); ++col )
            {
                if ( inventory.GetItemAt( col, row ) is null )
                {
                    return new Vector2i( col, row );
                }
            }
        }

        inventory.SetHeight( inventory.GetHeight() + 1 );
        return new Vector2i( 0, inventory.GetHeight() - 1 );
    }

    /// <summary>
    /// Runs from the finalizer whether or not the tombstone code threw. A null state means the
    /// death was not the local player's.
    /// </summary>
    internal static void RestoreAfterDeath( Player player, DeathState? state )
    {
        if ( state is null )
        {
            return;
        }

        currentDeath = null;
        Inventory inventory = player.GetInventory();

        // The dropping items have not reached a grave, so world modifiers decide: keep them,
        // delete them, or spawn a tombstone for them here.
        if ( !state.Dropped && state.Dropping.Count > 0 )
        {
            ZoneSystem zone = ZoneSystem.instance;
            if ( zone.GetGlobalKey( GlobalKeys.KeepInventory ) )
            {
                if ( debugLogging!.Value )
                {
                    Log.LogInfo( "Death: keep-inventory world modifier, the stored bar stays." );
                }
            }
            else if ( zone.GetGlobalKey( GlobalKeys.DeathDestroysItems ) || zone.GetGlobalKey( GlobalKeys.BossItemDeathDestroysItems ) )
            {
                Inventory stored = GetStoredBar( player );
                foreach ( ItemDrop.ItemData item in state.Dropping )
                {
                    stored.GetAllItems().Remove( item );
                }

                SetStoredBar( player, stored );

                if ( debugLogging!.Value )
                {
                    Log.LogInfo( $"Death: delete-items world modifier, deleted {Describe( state.Dropping )}." );
                }
            }
            else
            {
                // A tombstone object is spawned at the player, the items are put into its
                // container, and it is given the profile's name and ID.
                GameObject grave = Object.Instantiate( player.m_tombstone, player.GetCenterPoint(), player.transform.rotation );
                PutInGrave( player, grave.GetComponent<Container>().GetInventory(), state );
                PlayerProfile profile = Game.instance.GetPlayerProfile();
                grave.GetComponent<TombStone>().Setup( profile.GetName(), profile.GetPlayerID() );
            }
        }

        // Held items go back into the list they were removed from, with their recorded equipped
        // flag. The Contains check avoids adding an item twice.
        List<ItemDrop.ItemData> items = inventory.GetAllItems();
        foreach ( HeldItem held in state.Held )
        {
            held.Item.m_equipped = held.WasEquipped;
            if ( !items.Contains( held.Item ) )
            {
                items.Add( held.Item );
            }
        }

        UpdateTotalWeight( inventory );
    }

    /// <summary>
    /// Only the exact value "2" means bar 2; a missing key or any other value reads as bar 1.
    /// </summary>
    private static int GetActiveBar( Player player )
    {
        return player.m_customData.TryGetValue( ActiveBarKey, out string? value ) && value == "2" ? 2 : 1;
    }

    /// <summary>
    /// The lit green dot marks the active bar; the unlit color is dark and semi-transparent.
    /// </summary>
    private static readonly Color DotLit = new Color32( 32, 180, 30, 255 );
    private static readonly Color DotUnlit = new Color32( 40, 40, 48, 170 );

    /// <summary>
    /// Builds the indicator on the first frame where the player, the HUD and a hotkey bar with an
    /// element prefab all exist. Afterwards it only toggles visibility and colors.
    /// </summary>
    private void UpdateHud()
    {
        Player? player = Player.m_localPlayer;

        if ( indicator == null )
        {
            if ( player == null || Hud.instance == null )
            {
                return;
            }

            HotkeyBar? bar = Hud.instance.GetComponentInChildren<HotkeyBar>( true );
            if ( bar == null || bar.m_elementPrefab == null )
            {
                return;
            }

            CreateIndicator( bar );
            if ( indicator == null )
            {
                return;
            }
        }

        // Hidden when the option is off, there is no player, or the player is dead. SetActive is
        // called only when the state changes.
        bool visible = showIndicator!.Value && player != null && !player.IsDead();
        if ( indicator!.gameObject.activeSelf != visible )
        {
            indicator.gameObject.SetActive( visible );
        }

        if ( !visible )
        {
            return;
        }

        bool first = GetActiveBar( player! ) == 1;
        SetDot( topDot!, first );
        SetDot( bottomDot!, !first );
    }

    /// <summary>
    /// The color is only assigned when it differs, so an unchanged dot is not rewritten every
    /// frame.
    /// </summary>
    private static void SetDot( Image dot, bool lit )
    {
        Color target = lit ? DotLit : DotUnlit;
        if ( dot.color != target )
        {
            dot.color = target;
        }
    }

    /// <summary>
    /// Sizes the dots from the hotbar cell prefab. With a 70-unit-wide cell, the diameter is 16.8,
    /// the gap is 5.6, and the indicator is 16.8 × 39.2.
    /// </summary>
    private void CreateIndicator(HotkeyBar bar)
    {
        RectTransform? cellRect = bar.m_elementPrefab.transform as RectTransform;
        if ( cellRect == null )
        {
            return;
        }

        Vector2 cell = cellRect.rect.size;
        float diameter = cell.x * 0.24f;
        float gap = cell.x * 0.08f;

        GameObject indicatorGo = new( "SecondHotbarSwapIndicator", typeof( RectTransform ) );
        indicator = (RectTransform)indicatorGo.transform;
        indicator.SetParent( bar.transform, false );
        indicator.anchorMin = cellRect.anchorMin;
        indicator.anchorMax = cellRect.anchorMax;
        indicator.pivot = new Vector2( 0.5f, 0.5f );
        indicator.sizeDelta = new Vector2( diameter, diameter * 2f + gap );

        // These are the cell's left edge and vertical middle relative to its pivot. The indicator
        // sits 0.42 cell widths further left, which is 29.4 units for a 70-unit cell.
        float cellLeft = -cellRect.pivot.x * cell.x;
        float cellMiddle = ( 0.5f - cellRect.pivot.y ) * cell.y;
        indicator.localPosition = new Vector3(
            cellLeft - cell.x * 0.42f,
            cellMiddle,
            0f
        );

        Sprite circle = CircleSprite();
        // The dot centers are half a diameter plus half the gap from the middle, so the two dots
        // are separated by exactly the gap.
        float half = ( diameter + gap ) / 2f;
        topDot = CreateDot( indicator, circle, diameter, half );
        bottomDot = CreateDot( indicator, circle, diameter, -half );
    }

    private static Image CreateDot( Transform parent, Sprite circle, float diameter, float y )
    {
        GameObject go = new( "Dot", typeof( RectTransform ), typeof( Image ) );
        go.transform.SetParent( parent, false );

        Image image = go.GetComponent<Image>();
        image.sprite = circle;
        image.color = DotUnlit;
        // The dots ignore raycasts, so they never block clicks on the hotbar.
        image.raycastTarget = false;

        RectTransform rect = image.rectTransform;
        rect.sizeDelta = new Vector2( diameter, diameter );
        rect.localPosition = new Vector3( 0f, y, 0f );

        return image;
    }

    /// <summary>
    /// Builds a 128×128 circle texture once and shares the sprite among all dots.
    /// </summary>
    private static Sprite CircleSprite()
    {
        if ( circleSprite != null )
        {
            return circleSprite;
        }

        Texture2D texture = new( 128, 128, TextureFormat.RGBA32, true )
        {
            filterMode = FilterMode.Trilinear,
            wrapMode = TextureWrapMode.Clamp
        };

        Color32[] pixels = new Color32[128 * 128];
        const float centerCoordinate = 64f;
        // The white fill ends at radius 52.48, and the band out to 64 takes the dark edge color.
        const float radius = centerCoordinate * 0.82f;
        Color edge = new( 0.16f, 0.16f, 0.18f, 1f );
        for ( int y = 0; y < 128; ++y )
        {
            for ( int x = 0; x < 128; ++x )
            {
                float distance = Vector2.Distance( new Vector2( x + 0.5f, y + 0.5f ), new Vector2( centerCoordinate, centerCoordinate ) );
                // Alpha falls from 1 to 0 over the last pixel before radius 64, which smooths the
                // outline. A pixel at distance 63.7 gets alpha 0.3.
                float coverage = Mathf.Clamp01( centerCoordinate - distance );
                // The blend to the edge color spans one pixel around the fill radius. Distance
                // 52.0 gives a factor of 0.02, which is still almost white.
                Color color = Color.Lerp( Color.white, edge, Mathf.Clamp01( distance - radius + 0.5f ) );
                color.a = coverage;
                pixels[y * 128 + x] = color;
            }
        }

        texture.SetPixels32( pixels );
        // Mipmaps are built here, and the pixel copy is then released from memory.
        texture.Apply( updateMipmaps: true, makeNoLongerReadable: true );

        circleSprite = Sprite.Create( texture, new Rect( 0, 0, 128, 128 ), new Vector2( 0.5f, 0.5f ) );
        return circleSprite;
    }
}

// The stored bar's items count toward the local player's carried weight.
[HarmonyPatch( typeof( Inventory ), "UpdateTotalWeight" )]
internal static class InventoryUpdateTotalWeightPatch
{
    /// <summary>
    /// Runs after every recalculation and adds the stored bar's weight only for the local player's
    /// inventory.
    /// </summary>
    private static void Postfix( Inventory __instance, ref float ___m_totalWeight )
    {
        if ( Plugin.IsLocalInventory( __instance ) )
        {
            ___m_totalWeight += Plugin.GetStoredBar( Player.m_localPlayer! ).GetTotalWeight();
        }
    }
}

// The stored bar's items also have to pass the portal check of the local player's inventory.
[HarmonyPatch( typeof( Inventory ), nameof( Inventory.IsTeleportable ) )]
internal static class InventoryIsTeleportablePatch
{
    private static void Postfix( Inventory __instance, bool allowAllItems, ref bool __result )
    {
        // Only a passing result is narrowed: it stays true only if every stored-bar item also
        // passes CanTeleport.
        if ( __result && Plugin.IsLocalInventory( __instance ) )
        {
            __result = Plugin.StoredBarCanTeleport( Player.m_localPlayer!, allowAllItems );
        }
    }
}

/// <summary>
/// After a character loads, the stored-bar cache is dropped and the weight is recalculated.
/// </summary>
[HarmonyPatch( typeof( Player ), nameof( Player.Load ) )]
internal static class PlayerLoadPatch
{
    private static void Postfix( Player __instance )
    {
        Plugin.OnPlayerLoaded( __instance );
    }
}

/// <summary>
/// These two methods bracket tombstone creation. The prefix runs first so items are held out before
/// the drop is built. The finalizer runs last so held items return after everything else.
/// </summary>
[HarmonyPatch( typeof( Player ), "CreateTombStone" )]
internal static class PlayerCreateTombStonePatch
{
    [HarmonyPriority( Priority.First )]
    private static void Prefix( Player __instance, out Plugin.DeathState? __state )
    {
        __state = __instance == Player.m_localPlayer ? Plugin.PrepareDeath( __instance ) : null;
    }

    /// <summary>
    /// The exception is returned unchanged, so a failure still propagates after the restore has
    /// run.
    /// </summary>
    [HarmonyPriority( Priority.Last )]
    private static Exception? Finalizer( Player __instance, Plugin.DeathState? __state, Exception? __exception )
    {
        Plugin.RestoreAfterDeath( __instance, __state );
        return __exception;
    }
}

// When the local player's inventory is moved into a grave, the stored bar items
// that drop on this death follow into that grave.
[HarmonyPatch( typeof( Inventory ), nameof( Inventory.MoveInventoryToGrave ) )]
internal static class InventoryMoveInventoryToGravePatch
{
    /// <summary>
    /// Runs after other postfixes so the grave already holds the inventory when the stored items
    /// are added.
    /// </summary>
    [HarmonyPriority( Priority.Last )]
    private static void Postfix( Inventory __instance, Inventory original )
    {
        Plugin.OnMoveInventoryToGrave( __instance, original );
    }
}
