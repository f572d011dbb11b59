// Stand-in for the BepInEx loader: plug-in metadata, its logger and its settings file, under a
// game folder that the host sets.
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
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public BepInPlugin(string GUID, string Name, string Version)
		{
			this.GUID = GUID;
			this.Name = Name;
			this.Version = Version;
		}

		public string GUID { get; }
		public string Name { get; }
		public string Version { get; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class BepInDependency : Attribute
	{
		[Flags]
		public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

		/// <summary>
		/// The GUID and flags are dropped, so nothing here orders plug-ins or refuses one whose
		/// hard dependency is missing, as the BepInEx loader does.
		/// </summary>
		public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
	}

	public static class Paths
	{
		/// <summary>Set by the host before any plug-in loads.</summary>
		public static string GameRootPath { get; set; }
		public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
		public static string PluginPath => Path.Combine(GameRootPath, "BepInEx", "plugins");
	}

	/// <summary>
	/// Only Location is carried here; BepInEx's PluginInfo also holds the plug-in's metadata,
	/// dependencies and instance.
	/// </summary>
	public class PluginInfo
	{
		public string Location { get; internal set; }
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected BaseUnityPlugin()
		{
			var metadata = GetType().GetCustomAttribute<BepInPlugin>();
			Info = new PluginInfo { Location = GetType().Assembly.Location };
			Logger = new ManualLogSource(metadata.Name);
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
		}

		public PluginInfo Info { get; }
		protected ManualLogSource Logger { get; }
		public ConfigFile Config { get; }
	}
}

namespace BepInEx.Logging
{
	public class ManualLogSource
	{
		private readonly string _name;

		public ManualLogSource(string name) { _name = name; }

		public void LogInfo(object data) => Write("Info", data);
		public void LogWarning(object data) => Write("Warning", data);
		public void LogError(object data) => Write("Error", data);

		/// <summary>
		/// Prints straight to the console; in BepInEx the log event goes to every registered
		/// listener, such as the console and the disk log.
		/// </summary>
		private void Write(string level, object data) => Console.WriteLine($"[{level}:{_name}] {data}");
	}
}

namespace BepInEx.Configuration
{
	public class ConfigEntry<T>
	{
		/// <summary>
		/// Value cannot be set from outside here; in BepInEx setting it saves the file and raises
		/// SettingChanged.
		/// </summary>
		public T Value { get; internal set; }
	}

	/// <summary>
	/// A settings file of [Section] headers and "Key = value" lines. Values read from the file are
	/// kept before they are bound, so saving one entry never drops another.
	/// </summary>
	public class ConfigFile
	{
		private sealed class Item
		{
			internal string Section, Key, Value, Description, Default;
		}

		private readonly string _path;
		private readonly List<Item> _items = new List<Item>();

		public ConfigFile(string path)
		{
			_path = path;
			if (!File.Exists(path))
				return;
			string section = string.Empty;
			foreach (string raw in File.ReadAllLines(path))
			{
				string line = raw.Trim();
				int eq = line.IndexOf('=');
				if (line.StartsWith("[") && line.EndsWith("]"))
					section = line.Substring(1, line.Length - 2);
				else if (!line.StartsWith("#") && eq > 0)
					_items.Add(new Item { Section = section, Key = line.Substring(0, eq).Trim(), Value = line.Substring(eq + 1).Trim() });
			}
		}

		/// <summary>Writes the entry with its default the first time; after that the stored value wins.</summary>
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
		{
			string defaultText = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
			Item item = _items.FirstOrDefault(i => i.Section == section && i.Key == key);
			if (item == null)
				_items.Add(item = new Item { Section = section, Key = key, Value = defaultText });
			item.Description = description;
			item.Default = defaultText;
			Save();
			// A stored value that does not parse makes Convert.ChangeType throw here, where
			// BepInEx logs a warning and keeps the default.
			return new ConfigEntry<T> { Value = (T)Convert.ChangeType(item.Value, typeof(T), CultureInfo.InvariantCulture) };
		}

		private void Save()
		{
			var lines = new List<string>();
			foreach (var group in _items.GroupBy(i => i.Section))
			{
				lines.Add($"[{group.Key}]");
				foreach (Item i in group)
				{
					lines.Add(string.Empty);
					if (i.Description != null)
						lines.AddRange(new[] { "## " + i.Description, "# Default value: " + i.Default });
					lines.Add($"{i.Key} = {i.Value}");
				}
				lines.Add(string.Empty);
			}
			Directory.CreateDirectory(Path.GetDirectoryName(_path));
			File.WriteAllLines(_path, lines);
		}
	}
}
