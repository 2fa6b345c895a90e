// Stand-in for the BepInEx mod loader: the plug-in base class with its config file, config entries
// with value ranges, and keyboard shortcuts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => this.GUID = GUID;

        public string GUID { get; }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Opens the config file named after the plug-in's GUID.</summary>
        protected BaseUnityPlugin() =>
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>()!.GUID + ".cfg"));

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Reads an INI-style file: "[Section]" lines, then "Key = Value" lines; "#" starts a comment.
    /// A missing file leaves every entry at its default.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> values = new();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(text => text.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and int split)
                    values[section + "." + line[..split].Trim()] = line[(split + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            object value = defaultValue!;
            if (values.TryGetValue(section + "." + key, out string? text))
                value = typeof(T) == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            if (description.AcceptableValues is not null) value = description.AcceptableValues.Clamp(value);
            return new ConfigEntry<T>((T)value);
        }
    }

    public sealed class ConfigEntry<T>(T value)
    {
        public T Value { get; set; } = value;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null) =>
            AcceptableValues = acceptableValues;

        public AcceptableValueBase? AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }

    /// <summary>A main key with modifiers, written "F + LeftAlt" in the config file.</summary>
    public readonly struct KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        public KeyCode MainKey { get; } = mainKey;
        public KeyCode[] Modifiers { get; } = modifiers;

        /// <summary>True in the frame the main key is pressed with every modifier.</summary>
        public bool IsDown() => Input.keysDown.Contains(MainKey) && Modifiers.All(Input.keysDown.Contains);

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(key => Enum.Parse<KeyCode>(key.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys[1..]);
        }
    }
}
