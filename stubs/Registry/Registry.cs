// Stand-in for the Windows registry (Microsoft.Win32.Registry) on builds that are not on Windows.
// Keys, compared without case, are kept in %ProgramData%/registry.json as full path -> values; the
// file is read afresh when a key is opened or created and written on each change. Only the members
// this project calls are here.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey LocalMachine = new("HKEY_LOCAL_MACHINE", true);
}

public enum RegistryValueKind
{
    String = 1,
    DWord = 4,
}

public sealed class RegistryKey : IDisposable
{
    private static readonly object Sync = new();

    private readonly bool _writable;
    private JsonObject _values = new();

    internal RegistryKey(string name, bool writable)
    {
        Name = name;
        _writable = writable;
    }

    public string Name { get; }

    private static string FilePath => Path.Combine(Environment.GetEnvironmentVariable("ProgramData") ?? string.Empty, "registry.json");

    public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        lock (Sync)
        {
            var path = Name + "\\" + name.Trim('\\');
            return Find(Load(), path) is { } values ? new RegistryKey(path, writable) { _values = values } : null;
        }
    }

    /// <summary>
    /// Opens the key for writing, creating it and the keys above it where missing.
    /// </summary>
    public RegistryKey CreateSubKey(string subkey)
    {
        lock (Sync)
        {
            var keys = Load();
            var path = Name;
            foreach (var part in subkey.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                path += "\\" + part;
                if (Find(keys, path) == null) keys[path] = new JsonObject();
            }

            Save(keys);
            return new RegistryKey(path, true) { _values = Find(keys, path)! };
        }
    }

    /// <summary>
    /// A DWORD comes back as int, any other value as string; null when there is no such value.
    /// </summary>
    public object? GetValue(string? name)
    {
        var value = _values.FirstOrDefault(entry => string.Equals(entry.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
        return value?.GetValueKind() == JsonValueKind.Number ? value.GetValue<int>() : value?.ToString();
    }

    public void SetValue(string? name, object value) => SetValue(name, value, value is int ? RegistryValueKind.DWord : RegistryValueKind.String);

    public void SetValue(string? name, object value, RegistryValueKind valueKind)
    {
        if (!_writable) throw new UnauthorizedAccessException("Cannot write to the registry key.");
        lock (Sync)
        {
            var keys = Load();
            var values = Find(keys, Name) ?? (JsonObject)(keys[Name] = new JsonObject());
            var existing = values.FirstOrDefault(entry => string.Equals(entry.Key, name, StringComparison.OrdinalIgnoreCase)).Key;
            values[existing ?? name ?? string.Empty] = valueKind == RegistryValueKind.DWord ? JsonValue.Create(Convert.ToInt32(value)) : JsonValue.Create(value.ToString());
            Save(keys);
            _values = values;
        }
    }

    public void Dispose()
    {
    }

    private static JsonObject Load() => File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath))!.AsObject() : new JsonObject();

    private static void Save(JsonObject keys) => File.WriteAllText(FilePath, keys.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

    private static JsonObject? Find(JsonObject keys, string name) =>
        keys.FirstOrDefault(entry => string.Equals(entry.Key, name, StringComparison.OrdinalIgnoreCase)).Value as JsonObject;
}
