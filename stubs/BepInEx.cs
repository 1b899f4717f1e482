// Stand-in of the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging, BepInEx.Bootstrap),
// written from the plug-in's calls: a plug-in's config file is read on load and written with every bound entry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public readonly string GUID;

		/// <summary>
		/// The name and version are dropped here, while BepInEx keeps both and parses the version.
		/// </summary>
		public BepInPlugin(string guid, string name, string version)
		{
			GUID = guid;
		}
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class BepInDependency : Attribute
	{
		public enum DependencyFlags
		{
			SoftDependency = 2,
		}

		/// <summary>
		/// Keeps neither argument, while BepInEx records the dependency's GUID and flags.
		/// </summary>
		public BepInDependency(string guid, DependencyFlags flags)
		{
		}
	}

	public class PluginInfo
	{
	}

	public class BaseUnityPlugin : MonoBehaviour
	{
		public ManualLogSource Logger { get; } = new();
		public ConfigFile Config { get; }

		protected BaseUnityPlugin()
		{
			var plugin = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
			Config = new ConfigFile(Path.Combine("BepInEx", "config", plugin.GUID + ".cfg"));
		}
	}
}

namespace BepInEx.Bootstrap
{
	public static class Chainloader
	{
		public static readonly Dictionary<string, PluginInfo> PluginInfos = new();
	}
}

namespace BepInEx.Logging
{
	public class ManualLogSource
	{
	}
}

namespace BepInEx.Configuration
{
	public class ConfigFile
	{
		public readonly string ConfigFilePath;
		private readonly Dictionary<(string, string), string> savedValues = new();
		private readonly List<ConfigEntryBase> entries = new();

		public ConfigFile(string path)
		{
			ConfigFilePath = path;
			if (!File.Exists(path)) return;
			string section = "";
			foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
			{
				int split = line.IndexOf('=');
				if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
				else if (!line.StartsWith("#") && split > 0) savedValues[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
			}
		}

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

		/// <summary>
		/// Binding the same section and key again adds a second entry here, while BepInEx returns
		/// the entry already bound.
		/// </summary>
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
		{
			var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
			if (savedValues.TryGetValue((section, key), out string text)) entry.SetSerializedValue(text);
			entries.Add(entry);
			Save();
			return entry;
		}

		// Laid out as BepInEx writes it: a block per section, each entry with its description and default
		private void Save()
		{
			var lines = new List<string>();
			foreach (var section in entries.GroupBy(e => e.Section))
			{
				lines.Add($"[{section.Key}]");
				foreach (var entry in section)
				{
					lines.AddRange(entry.Description.Description.Split('\n').Select(l => "## " + l));
					lines.Add($"# Default value: {ConfigEntryBase.Serialize(entry.DefaultValue)}");
					lines.Add($"{entry.Key} = {ConfigEntryBase.Serialize(entry.BoxedValue)}");
					lines.Add("");
				}
			}
			Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
			File.WriteAllLines(ConfigFilePath, lines);
		}
	}

	public class ConfigDescription
	{
		public readonly string Description;
		public readonly AcceptableValueBase AcceptableValues;

		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
		{
			Description = description;
			AcceptableValues = acceptableValues;
		}
	}

	public abstract class AcceptableValueBase
	{
		public abstract object Clamp(object value);
	}

	public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		public readonly T MinValue;
		public readonly T MaxValue;

		/// <summary>
		/// There is no check that minValue is below maxValue, which BepInEx throws on.
		/// </summary>
		public AcceptableValueRange(T minValue, T maxValue)
		{
			MinValue = minValue;
			MaxValue = maxValue;
		}

		public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
	}

	public abstract class ConfigEntryBase
	{
		public readonly string Section;
		public readonly string Key;
		public readonly ConfigDescription Description;
		public readonly object DefaultValue;

		protected ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
		{
			Section = section;
			Key = key;
			DefaultValue = defaultValue;
			Description = description;
		}

		public Type SettingType => DefaultValue.GetType();

		public abstract object BoxedValue { get; set; }

		// A value that does not parse keeps the default, as BepInEx does
		public void SetSerializedValue(string text)
		{
			try
			{
				BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, text, true) : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
			}
			catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
			{
			}
		}

		internal static string Serialize(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
	}

	public class ConfigEntry<T> : ConfigEntryBase
	{
		private T value;

		internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description) : base(section, key, defaultValue, description)
		{
			value = defaultValue;
		}

		// Kept inside the range the entry was bound with
		public T Value
		{
			get => value;
			// Setting a value here neither saves the file nor raises an event. BepInEx by default
			// saves on every change and raises SettingChanged.
			set => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
		}

		public override object BoxedValue { get => Value; set => Value = (T)value; }
	}
}
