// Stand-in for BepInEx, the mod loader: the plugin attribute, the plugin's base class,
// config file binding, keyboard shortcuts and the logger.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        public readonly string GUID;
        public readonly string Name;

        /// <summary>
        /// Version is dropped in this stub, while BepInEx keeps it on the attribute.
        /// </summary>
        public BepInPlugin( string GUID, string Name, string Version )
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public readonly ConfigFile Config;
        protected readonly ManualLogSource Logger;

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Config = new ConfigFile( Path.Combine( "BepInEx", "config", info.GUID + ".cfg" ) );
            Logger = new ManualLogSource( info.Name );
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> m_values = new();
        private readonly Dictionary<(string, string), object> m_entries = new();

        /// <summary>
        /// This stub only reads the cfg file and never writes it, while BepInEx saves bound entries
        /// with their defaults to it.
        /// </summary>
        public ConfigFile( string path )
        {
            string section = "";
            foreach ( string line in File.Exists( path ) ? File.ReadAllLines( path ) : Array.Empty<string>() )
            {
                string text = line.Trim();
                if ( text.StartsWith( '[' ) )
                {
                    section = text.Trim( '[', ']' );
                }
                else if ( !text.StartsWith( '#' ) && text.Contains( '=' ) )
                {
                    string[] pair = text.Split( '=', 2 );
                    m_values[( section, pair[0].Trim() )] = pair[1].Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>( string section, string key, T defaultValue, string description ) =>
            Bind( section, key, defaultValue, new ConfigDescription( description ) );

        public ConfigEntry<T> Bind<T>( string section, string key, T defaultValue, ConfigDescription configDescription )
        {
            if ( !m_entries.TryGetValue( ( section, key ), out object? entry ) )
            {
                T value = m_values.TryGetValue( ( section, key ), out string? text ) ? Parse<T>( text ) : defaultValue;
                m_entries[( section, key )] = entry = new ConfigEntry<T> { Value = value };
            }

            return (ConfigEntry<T>)entry;
        }

        private static T Parse<T>( string text ) => typeof( T ) == typeof( KeyboardShortcut )
            ? (T)(object)KeyboardShortcut.Parse( text )
            : (T)Convert.ChangeType( text, typeof( T ), CultureInfo.InvariantCulture );
    }

    public class ConfigEntry<T>
    {
        public T Value = default!;
    }

    public class ConfigDescription
    {
        /// <summary>
        /// Description and acceptable values are dropped here; BepInEx keeps them and clamps what
        /// is set to the acceptable values.
        /// </summary>
        public ConfigDescription( string description, AcceptableValueBase? acceptableValues = null, params object[] tags )
        {
        }
    }

    public abstract class AcceptableValueBase
    {
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] m_keys;

        public KeyboardShortcut( KeyCode mainKey, params KeyCode[] modifiers ) => m_keys = modifiers.Prepend( mainKey ).ToArray();

        // The cfg file's form: key names joined by " + ", the main key first.
        internal static KeyboardShortcut Parse( string text )
        {
            KeyCode[] keys = text.Split( '+' ).Select( name => Enum.Parse<KeyCode>( name.Trim() ) ).ToArray();
            return new KeyboardShortcut( keys[0], keys[1..] );
        }

        public bool IsDown() => Input.GetKeyDown( m_keys[0] ) && m_keys.Skip( 1 ).All( Input.GetKey );
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_sourceName;

        public ManualLogSource( string sourceName ) => m_sourceName = sourceName;

        public void LogInfo( object data ) => Log( "Info", data );

        public void LogWarning( object data ) => Log( "Warning", data );

        private void Log( string level, object data ) => System.Console.WriteLine( $"[{level,-7}:{m_sourceName}] {data}" );
    }
}
