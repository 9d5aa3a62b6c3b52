// Stand-in for the BepInEx mod loader: plugin attributes, a chainloader that creates the plugins
// in dependency order, config files read and written as `key = value` under their section, and
// log sources that print each entry and hand it to the listeners.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class BepInPlugin : Attribute {
    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }
    public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
  }

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public sealed class BepInDependency : Attribute {
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
    public string DependencyGUID { get; }
    public DependencyFlags Flags { get; }
    public BepInDependency(string DependencyGUID, DependencyFlags Flags) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
  }

  public static class Paths {
    public static string ConfigPath = Path.Combine("BepInEx", "config");
  }

  public sealed class PluginInfo {
    public BepInPlugin Metadata;
    public BaseUnityPlugin Instance;
  }

  public abstract class BaseUnityPlugin : MonoBehaviour {
    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }

    protected BaseUnityPlugin() {
      BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
      Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
      Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
    }
  }
}

namespace BepInEx.Bootstrap {
  public static class Chainloader {
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

    /// <summary>Creates each type with [BepInPlugin] on a GameObject of its own, after the plugins among these that it depends on.</summary>
    public static void Start(IEnumerable<Type> plugins) {
      PluginInfos.Clear();
      List<Type> waiting = plugins.Where(t => t.GetCustomAttribute<BepInPlugin>() != null).ToList();
      while (waiting.Count > 0) {
        Type next = waiting.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>().All(d => waiting.All(w => w.GetCustomAttribute<BepInPlugin>().GUID != d.DependencyGUID))) ?? waiting[0];
        waiting.Remove(next);
        var info = new PluginInfo { Metadata = next.GetCustomAttribute<BepInPlugin>() };
        PluginInfos[info.Metadata.GUID] = info;
        info.Instance = (BaseUnityPlugin)new GameObject(info.Metadata.Name).AddComponent(next);
      }
    }
  }
}

namespace BepInEx.Configuration {
  public abstract class ConfigEntryBase {
    public string Section, Key, Description;
    public abstract object BoxedValue { get; }
  }

  public sealed class ConfigEntry<T> : ConfigEntryBase {
    private readonly ConfigFile file;
    private T value;

    internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }

    public T Value {
      get => value;
      set { if (Equals(this.value, value)) return; this.value = value; file.Save(); }
    }

    public override object BoxedValue => value;
  }

  public sealed class ConfigFile {
    private readonly string path;
    private readonly Dictionary<string, string> stored = new();
    private readonly List<ConfigEntryBase> entries = new();

    public ConfigFile(string path) {
      this.path = path;
      string section = "";
      if (!File.Exists(path)) return;
      foreach (string raw in File.ReadAllLines(path)) {
        string line = raw.Trim();
        int equals = line.IndexOf('=');
        if (line.StartsWith("[")) section = line.Trim('[', ']');
        else if (!line.StartsWith("#") && equals > 0) stored[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
      }
    }

    /// <summary>Takes the stored value where it parses, else the default, and writes the file back.</summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
      T value = defaultValue;
      if (stored.TryGetValue(section + "." + key, out string text))
        try { value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); } catch (FormatException) { } catch (ArgumentException) { }
      var entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = description };
      entries.Add(entry);
      Save();
      return entry;
    }

    internal void Save() {
      var text = new StringBuilder();
      foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section)) {
        text.Append("[" + section.Key + "]\n\n");
        foreach (ConfigEntryBase e in section)
          text.Append("## " + e.Description + "\n" + e.Key + " = " + (e.BoxedValue is bool b ? (b ? "true" : "false") : e.BoxedValue) + "\n\n");
      }
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
      File.WriteAllText(path, text.ToString());
    }
  }
}

namespace BepInEx.Logging {
  public enum LogLevel { Error, Warning, Info }

  public interface ILogListener : IDisposable {
    void LogEvent(object sender, LogEventArgs eventArgs);
  }

  public sealed class LogEventArgs : EventArgs {
    public object Data { get; }
    public LogLevel Level { get; }
    public ManualLogSource Source { get; }
    public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
    public override string ToString() => "[" + Level + ": " + Source.SourceName + "] " + Data;
  }

  public sealed class ManualLogSource {
    public string SourceName { get; }
    public ManualLogSource(string sourceName) { SourceName = sourceName; }
    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogError(object data) => Log(LogLevel.Error, data);

    public void Log(LogLevel level, object data) {
      var entry = new LogEventArgs(data, level, this);
      Console.WriteLine(entry);
      foreach (ILogListener listener in Logger.Listeners.ToArray()) listener.LogEvent(this, entry);
    }
  }

  public static class Logger {
    public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
    public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
  }
}
