// Stand-in for Unity, the engine: a plain scene of GameObjects and components, values, textures,
// keyboard input and the frame loop, enough for the plugin's code to run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    public string name = "";

    public static GameObject Instantiate( GameObject original, Vector3 position, Quaternion rotation )
    {
        // Instantiate copies only the component types here, with fresh field values and no
        // children, while Unity clones the fields and the whole hierarchy.
        GameObject copy = new( original.name, original.m_components.Select( component => component.GetType() ).ToArray() );
        copy.transform.position = position;
        copy.transform.rotation = rotation;
        return copy;
    }

    // Like the engine's, it finds only the objects that are active in the scene.
    public static T[] FindObjectsOfType<T>() where T : Component =>
        GameObject.s_scene.Where( go => go.activeInHierarchy ).SelectMany( go => go.m_components.OfType<T>() ).ToArray();

    // Sends an engine message such as Awake or Update to a component that has it.
    internal static void Send( Component component, string message ) =>
        component.GetType().GetMethod( message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic )?.Invoke( component, null );
}

public class GameObject : Object
{
    internal static readonly List<GameObject> s_scene = new();
    internal readonly List<Component> m_components = new();
    public readonly Transform transform;
    public bool activeSelf = true;

    public GameObject( string name, params Type[] components )
    {
        this.name = name;
        s_scene.Add( this );
        transform = (Transform)AddComponent( components.Contains( typeof( RectTransform ) ) ? typeof( RectTransform ) : typeof( Transform ) );
        foreach ( Type type in components.Where( type => !typeof( Transform ).IsAssignableFrom( type ) ) )
        {
            AddComponent( type );
        }
    }

    public bool activeInHierarchy => activeSelf && ( transform.parent?.gameObject.activeInHierarchy ?? true );

    /// <summary>
    /// SetActive only sets the flag here; Unity also sends OnEnable or OnDisable to the object's
    /// behaviours.
    /// </summary>
    public void SetActive( bool value ) => activeSelf = value;

    public T AddComponent<T>() where T : Component => (T)AddComponent( typeof( T ) );

    public Component AddComponent( Type type )
    {
        Component component = (Component)Activator.CreateInstance( type )!;
        component.gameObject = this;
        m_components.Add( component );
        Send( component, "Awake" );
        return component;
    }

    public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault()!;
}

public class Component : Object
{
    public GameObject gameObject = null!;

    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    /// <summary>
    /// includeInactive is ignored here and inactive children are searched too, while Unity skips
    /// inactive ones when it is false.
    /// </summary>
    public T? GetComponentInChildren<T>( bool includeInactive ) where T : Component =>
        GetComponent<T>() ?? transform.m_children.Select( child => child.GetComponentInChildren<T>( includeInactive ) ).FirstOrDefault( found => found != null );
}

public class MonoBehaviour : Component
{
}

public class Transform : Component
{
    internal readonly List<Transform> m_children = new();
    public Transform? parent;
    public Vector3 position;
    public Vector3 localPosition;
    public Quaternion rotation;

    /// <summary>
    /// worldPositionStays is ignored and localPosition is left as it was here, unlike Unity, which
    /// recomputes the local values.
    /// </summary>
    public void SetParent( Transform parent, bool worldPositionStays )
    {
        this.parent?.m_children.Remove( this );
        this.parent = parent;
        parent.m_children.Add( this );
    }
}

public class RectTransform : Transform
{
    public Vector2 anchorMin;
    public Vector2 anchorMax;
    public Vector2 pivot;
    public Vector2 sizeDelta;

    public Rect rect => new( -pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y );
}

public record struct Vector2( float x, float y )
{
    public static float Distance( Vector2 a, Vector2 b ) => MathF.Sqrt( ( a.x - b.x ) * ( a.x - b.x ) + ( a.y - b.y ) * ( a.y - b.y ) );
}

public record struct Vector3( float x, float y, float z )
{
    public static Vector3 up => new( 0f, 1f, 0f );

    public static Vector3 operator +( Vector3 a, Vector3 b ) => new( a.x + b.x, a.y + b.y, a.z + b.z );
}

public record struct Quaternion( float x, float y, float z, float w )
{
    public static Quaternion identity => new( 0f, 0f, 0f, 1f );
}

public record struct Rect( float x, float y, float width, float height )
{
    public Vector2 size => new( width, height );
}

public record struct Color( float r, float g, float b, float a )
{
    public static Color white => new( 1f, 1f, 1f, 1f );

    public static Color Lerp( Color a, Color b, float t )
    {
        t = Mathf.Clamp01( t );
        return new Color( a.r + ( b.r - a.r ) * t, a.g + ( b.g - a.g ) * t, a.b + ( b.b - a.b ) * t, a.a + ( b.a - a.a ) * t );
    }
}

public record struct Color32( byte r, byte g, byte b, byte a )
{
    public static implicit operator Color( Color32 c ) => new( c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f );

    public static implicit operator Color32( Color c ) => new( ToByte( c.r ), ToByte( c.g ), ToByte( c.b ), ToByte( c.a ) );

    private static byte ToByte( float value ) => (byte)MathF.Round( Mathf.Clamp01( value ) * 255f );
}

public static class Mathf
{
    public static float Clamp01( float value ) => Math.Clamp( value, 0f, 1f );
}

public enum TextureFormat { RGBA32 }

public enum FilterMode { Trilinear }

public enum TextureWrapMode { Clamp }

public enum KeyCode { BackQuote }

public class Texture2D
{
    public FilterMode filterMode;
    public TextureWrapMode wrapMode;
    public Color32[]? pixels;

    public Texture2D( int width, int height, TextureFormat textureFormat, bool mipChain )
    {
    }

    public void SetPixels32( Color32[] colors ) => pixels = colors;

    public void Apply( bool updateMipmaps, bool makeNoLongerReadable )
    {
    }
}

public class Sprite
{
    /// <summary>
    /// The texture, rect and pivot are ignored here and an empty sprite comes back, unlike Unity,
    /// whose sprite keeps them.
    /// </summary>
    public static Sprite Create( Texture2D texture, Rect rect, Vector2 pivot ) => new();
}

public static class Input
{
    private static KeyCode[] s_keysDown = Array.Empty<KeyCode>();

    public static bool GetKeyDown( KeyCode key ) => s_keysDown.Contains( key );

    // The keys of this frame are held while it runs.
    public static bool GetKey( KeyCode key ) => s_keysDown.Contains( key );

    // Runs one frame of the engine's loop: the keys go down, then every active MonoBehaviour gets its Update.
    public static void Frame( params KeyCode[] keysDown )
    {
        s_keysDown = keysDown;
        foreach ( MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>() )
        {
            Object.Send( behaviour, "Update" );
        }

        s_keysDown = Array.Empty<KeyCode>();
    }
}
