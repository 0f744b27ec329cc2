// Stand-in for the BepInEx mod loader: the plugin attribute, the plugin base with its log
// and its config file, which is real: BepInEx/config/<guid>.cfg under the working directory.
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

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected BaseUnityPlugin()
		{
			var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
			Logger = new ManualLogSource(info.Name);
			Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
		}

		protected ManualLogSource Logger { get; }
		public ConfigFile Config { get; }
	}
}

namespace BepInEx.Logging
{
	public class ManualLogSource
	{
		public ManualLogSource(string sourceName) { SourceName = sourceName; }

		public string SourceName { get; }
		public void LogInfo(object data) => Log("Info", data);
		public void LogWarning(object data) => Log("Warning", data);
		public void LogDebug(object data) => Log("Debug", data);
		void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
	}
}

namespace BepInEx.Configuration
{
	public class ConfigFile
	{
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
		readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
		Dictionary<string, string> saved = new Dictionary<string, string>();

		public ConfigFile(string configPath)
		{
			ConfigFilePath = configPath;
			Read();
		}

		public string ConfigFilePath { get; }

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
			Bind(section, key, defaultValue, new ConfigDescription(description));

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
		{
			var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
			entries.Add(entry);
			Load(entry);
			Save();
			return entry;
		}

		/// <summary>Reads the file again, as the game's next start would.</summary>
		public void Reload()
		{
			Read();
			foreach (var entry in entries) Load(entry);
			Save();
		}

		void Read()
		{
			saved = new Dictionary<string, string>();
			string section = "";
			if (File.Exists(ConfigFilePath))
				foreach (var line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
				{
					int eq = line.IndexOf('=');
					if (line.StartsWith("[")) section = line.Trim('[', ']');
					else if (eq > 0 && !line.StartsWith("#")) saved[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
				}
		}

		void Load(ConfigEntryBase entry)
		{
			object value = entry.DefaultValue;
			if (saved.TryGetValue(entry.Section + "." + entry.Key, out var text))
				try { value = Parse(text, entry.SettingType); } catch { }
			entry.Set(value, false);
		}

		internal void Save()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
			var lines = new List<string>();
			// Sections are written in the order they were first bound, and no header naming the
			// plugin is written. BepInEx sorts sections by name and starts the file with the
			// plugin's name, version and GUID.
			foreach (var section in entries.GroupBy(e => e.Section))
			{
				lines.Add("[" + section.Key + "]");
				foreach (var e in section)
				{
					lines.Add("");
					lines.Add("## " + e.Description.Description);
					lines.Add("# Setting type: " + e.SettingType.Name);
					lines.Add("# Default value: " + Write(e.DefaultValue));
					if (e.Description.AcceptableValues != null) lines.Add("# " + e.Description.AcceptableValues.ToDescriptionString());
					lines.Add(e.Key + " = " + Write(e.BoxedValue));
				}
				lines.Add("");
			}
			File.WriteAllLines(ConfigFilePath, lines);
		}

		internal static string Write(object value)
		{
			// A colour is written and parsed as four comma-separated floats, where BepInEx uses a
			// hex RGBA string.
			if (value is Color c) return string.Join(", ", new[] { c.r, c.g, c.b, c.a }.Select(f => f.ToString(Inv)));
			if (value is bool b) return b ? "true" : "false";
			return Convert.ToString(value, Inv);
		}

		static object Parse(string text, Type type)
		{
			if (type == typeof(Color))
			{
				var f = text.Split(',').Select(s => float.Parse(s, Inv)).ToArray();
				return new Color(f[0], f[1], f[2], f[3]);
			}
			if (type.IsEnum) return Enum.Parse(type, text, true);
			return Convert.ChangeType(text, type, Inv);
		}
	}

	public abstract class ConfigEntryBase
	{
		readonly ConfigFile file;

		protected ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, object defaultValue, ConfigDescription description)
		{
			this.file = file;
			Section = section;
			Key = key;
			SettingType = settingType;
			DefaultValue = defaultValue;
			Description = description;
		}

		public string Section { get; }
		public string Key { get; }
		public Type SettingType { get; }
		public object DefaultValue { get; }
		public ConfigDescription Description { get; }
		public object BoxedValue { get; private set; }

		/// <summary>Keeps the value within its range and saves the file, unless the file is being read.</summary>
		internal void Set(object value, bool save = true)
		{
			// Saves on every set, even when the value is unchanged, and raises no SettingChanged
			// event. BepInEx returns early on an equal value and raises that event otherwise.
			BoxedValue = Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
			if (save) file.Save();
		}
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase
	{
		internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
			: base(file, section, key, typeof(T), defaultValue, description) { }

		public T Value
		{
			get => (T)BoxedValue;
			set => Set(value);
		}
	}

	public class ConfigDescription
	{
		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
		{
			Description = description;
			AcceptableValues = acceptableValues;
		}

		public string Description { get; }
		public AcceptableValueBase AcceptableValues { get; }
	}

	public abstract class AcceptableValueBase
	{
		public abstract object Clamp(object value);
		public abstract string ToDescriptionString();
	}

	public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		public AcceptableValueRange(T minValue, T maxValue)
		{
			MinValue = minValue;
			MaxValue = maxValue;
		}

		public T MinValue { get; }
		public T MaxValue { get; }

		public override object Clamp(object value)
		{
			if (MinValue.CompareTo(value) > 0) return MinValue;
			if (MaxValue.CompareTo(value) < 0) return MaxValue;
			return value;
		}

		public override string ToDescriptionString() => $"Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
	}
}
