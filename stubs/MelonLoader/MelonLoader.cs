// Stand-in for MelonLoader, the host's mod loader: the mod base type and its registration, the
// logger, the preferences file, and the host's part of loading a mod and running its frames.
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    /// <summary>The loader reads the mod's type and name; the version and author are for people.</summary>
    public MelonInfoAttribute(Type type, string name, string version, string author) { SystemType = type; Name = name; }
    public Type SystemType { get; }
    public string Name { get; }
}

public abstract class MelonMod
{
    public MelonLogger.Instance LoggerInstance { get; internal set; }
    public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
    public virtual void OnInitializeMelon() { }
    public virtual void OnLateInitializeMelon() { }
    public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
    public virtual void OnUpdate() { }
    public virtual void OnDeinitializeMelon() { }
}

/// <summary>
/// The host's part: it loads the mod an assembly registers, hands scene loads on to it, runs its
/// frames with the frame times set, and shuts it down.
/// </summary>
public static class MelonHost
{
    static readonly List<MelonMod> mods = [];

    static MelonHost() => SceneManager.sceneLoaded += scene => mods.ForEach(mod => mod.OnSceneWasLoaded(scene.buildIndex, scene.name));

    public static MelonMod Load(Assembly assembly)
    {
        MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>() ?? throw new InvalidOperationException(assembly.GetName().Name + " registers no mod.");
        MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        mod.LoggerInstance = new(info.Name);
        mod.HarmonyInstance = new(info.Name);
        mods.Add(mod);
        mod.OnInitializeMelon();
        mod.OnLateInitializeMelon();
        return mod;
    }

    public static void RunFrame(float deltaTime = 1 / 60f)
    {
        Time.deltaTime = deltaTime;
        Time.unscaledTime += deltaTime;
        Time.realtimeSinceStartup += deltaTime;
        mods.ForEach(mod => mod.OnUpdate());
    }

    public static void Quit()
    {
        mods.ForEach(mod => mod.OnDeinitializeMelon());
        mods.Clear();
    }
}

public static class MelonLogger
{
    /// <summary>Writes each line to the console with the mod's name and the level.</summary>
    public sealed class Instance(string name)
    {
        public void Msg(string text) => Console.WriteLine($"[{name}] {text}");
        public void Warning(string text) => Console.WriteLine($"[{name}] [Warning] {text}");
        public void Error(string text) => Console.WriteLine($"[{name}] [Error] {text}");
    }
}

public static class MelonPreferences
{
    /// <summary>The folder of the preferences file; the host may set it.</summary>
    public static string Folder { get; set; } = Path.Combine(Environment.CurrentDirectory, "UserData");
    internal static string FilePath => Path.Combine(Folder, "MelonPreferences.cfg");
    public static MelonPreferences_Category CreateCategory(string identifier) => new(identifier);
}

/// <summary>
/// The file holds a "[category]" line, then one "name = value" line an entry. Entries start from
/// the saved values; a value that does not parse keeps the default.
/// </summary>
public sealed class MelonPreferences_Category
{
    readonly string identifier;
    readonly Dictionary<string, string> saved = [];
    readonly List<(string Name, Func<object> Value)> entries = [];

    internal MelonPreferences_Category(string identifier)
    {
        this.identifier = identifier;
        if (!File.Exists(MelonPreferences.FilePath)) return;
        string section = null;
        foreach (string line in File.ReadAllLines(MelonPreferences.FilePath).Select(l => l.Trim()))
        {
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
            else if (section == identifier && line.IndexOf('=') is int at and > 0) saved[line[..at].Trim()] = line[(at + 1)..].Trim();
        }
    }

    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
    {
        MelonPreferences_Entry<T> entry = new() { Value = default_value };
        if (saved.TryGetValue(identifier, out string text) && Parse(typeof(T), text) is T value) entry.Value = value;
        entries.Add((identifier, () => entry.Value));
        return entry;
    }

    static object Parse(Type type, string text) =>
        type == typeof(bool) ? (bool.TryParse(text, out bool flag) ? flag : null)
        : type == typeof(float) ? (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float number) ? number : null)
        : type.IsEnum && Enum.TryParse(type, text, true, out object member) ? member : null;

    /// <summary>Writes the category's current values; a failing write throws.</summary>
    public void SaveToFile(bool printmsg = true)
    {
        Directory.CreateDirectory(MelonPreferences.Folder);
        File.WriteAllLines(MelonPreferences.FilePath, entries.Select(e => $"{e.Name} = {Convert.ToString(e.Value(), CultureInfo.InvariantCulture)}").Prepend($"[{identifier}]"));
    }
}

public sealed class MelonPreferences_Entry<T>
{
    public T Value { get; set; }
}
