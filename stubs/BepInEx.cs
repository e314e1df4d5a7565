/*
 * Stand-in for the parts of BepInEx that the plugin calls; BepInEx itself is not on this machine.
 * A plugin gets its config file BepInEx/config/<GUID>.cfg and a log source named after it. The
 * config reads sections and "Key = Value" lines, writes defaults that are missing and clamps
 * values to their AcceptableValueRange; the log writes each line to the console and to
 * BepInEx/LogOutput.log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx {
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class BepInPlugin : Attribute {
    public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
  }

  public class PluginInfo {
    public BepInPlugin Metadata { get; set; }
  }

  public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour {
    protected BaseUnityPlugin() {
      var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
      Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
      Logger = new ManualLogSource(metadata.Name);
    }
    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
  }
}

namespace BepInEx.Bootstrap {
  public static class Chainloader {
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
  }
}

namespace BepInEx.Configuration {
  public sealed class ConfigFile {
    private readonly string path;
    // Section -> key -> text, in file order; bound entries add their defaults here.
    private readonly Dictionary<string, Dictionary<string, string>> values = new();
    private readonly Dictionary<string, string> descriptions = new();

    public ConfigFile(string path) {
      this.path = path;
      if (!File.Exists(path)) return;
      var section = values[""] = new Dictionary<string, string>();
      foreach (string raw in File.ReadAllLines(path)) {
        string line = raw.Trim();
        int equals = line.IndexOf('=');
        if (line.StartsWith("[") && line.EndsWith("]")) {
          string name = line.Substring(1, line.Length - 2).Trim();
          if (!values.TryGetValue(name, out section)) section = values[name] = new Dictionary<string, string>();
        } else if (line.Length > 0 && !line.StartsWith("#") && equals > 0) {
          section[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
        }
      }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
      return Bind(section, key, defaultValue, new ConfigDescription(description));
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description) {
      if (!values.TryGetValue(section, out var keys)) keys = values[section] = new Dictionary<string, string>();
      descriptions[section + "\n" + key] = description.Description;
      var entry = new ConfigEntry<T>(description) { Value = defaultValue };
      if (keys.TryGetValue(key, out string text)) {
        try {
          entry.Value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
        } catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException) {
          // An unreadable value keeps the default.
        }
      } else {
        keys[key] = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
        Save();
      }
      return entry;
    }

    private void Save() {
      var lines = new List<string>();
      foreach (var section in values.Where(pair => pair.Key.Length > 0 && pair.Value.Count > 0)) {
        lines.Add("[" + section.Key + "]");
        foreach (var pair in section.Value) {
          lines.Add("");
          if (descriptions.TryGetValue(section.Key + "\n" + pair.Key, out string description)) lines.Add("## " + description);
          lines.Add(pair.Key + " = " + pair.Value);
        }
        lines.Add("");
      }
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllLines(path, lines);
    }
  }

  public sealed class ConfigEntry<T> {
    private readonly ConfigDescription description;
    private T value;
    internal ConfigEntry(ConfigDescription description) { this.description = description; }
    /// <summary>
    /// Setting Value here only clamps and stores the value. In BepInEx the setter also raises
    /// SettingChanged when the value changes, and with SaveOnConfigSet on by default it writes the
    /// file; neither happens here.
    /// </summary>
    public T Value {
      get { return value; }
      set { this.value = description.AcceptableValues == null ? value : (T)description.AcceptableValues.Clamp(value); }
    }
  }

  public sealed class ConfigDescription {
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
  }

  public abstract class AcceptableValueBase {
    public abstract object Clamp(object value);
  }

  public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
    /// <summary>
    /// This constructor accepts any pair of bounds, while the BepInEx constructor throws an
    /// ArgumentException unless minValue is lower than maxValue.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
    public T MinValue { get; }
    public T MaxValue { get; }
    public override object Clamp(object value) {
      return MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
  }
}

namespace BepInEx.Logging {
  public sealed class ManualLogSource {
    private readonly string name;
    public ManualLogSource(string name) { this.name = name; }
    public void LogInfo(object data) { Write("Info   ", data); }
    public void LogWarning(object data) { Write("Warning", data); }
    public void LogError(object data) { Write("Error  ", data); }

    private void Write(string level, object data) {
      string line = "[" + level + ":" + name + "] " + data;
      Console.WriteLine(line);
      Directory.CreateDirectory("BepInEx");
      File.AppendAllText(Path.Combine("BepInEx", "LogOutput.log"), line + Environment.NewLine);
    }
  }
}
