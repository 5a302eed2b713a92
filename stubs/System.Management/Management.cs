// Stand-in for Windows WMI (the System.Management package) on builds that are not on Windows. It
// answers WQL queries from the table of devices in %ProgramData%/wmi.json, read afresh on each
// query: {"Win32_PnPEntity": [{"Name": ..., "DEVPKEY_Device_LocationPaths": [...]}, ...], ...}.
// Only the members this project calls are here.
using System.Collections;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementException(string message) : Exception(message);

/// <summary>
/// Runs a WQL query: SELECT * or a list of properties FROM a class, optionally WHERE conditions
/// with = (a string with \\ and \' escapes, or a number) and like (with %), joined by AND.
/// </summary>
public class ManagementObjectSearcher
{
    private static readonly Regex QueryRx = new(@"^\s*SELECT\s+(?<properties>.+?)\s+FROM\s+(?<class>\w+)(?:\s+WHERE\s+(?<where>.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex ConditionRx = new(@"\G\s*(?<property>\w+)\s*(?<operator>=|like)\s*(?:'(?<text>(?:[^'\\]|\\.)*)'|(?<number>-?\d+))\s*(?:AND\s+|$)", RegexOptions.IgnoreCase);

    private readonly string _query;

    public ManagementObjectSearcher(string queryString)
    {
        _query = queryString;
    }

    /// <summary>
    /// The scope (WMI namespace) is not used: class names tell the tables apart.
    /// </summary>
    public ManagementObjectSearcher(string scope, string queryString) : this(queryString)
    {
    }

    public ManagementObjectCollection Get()
    {
        var query = QueryRx.Match(_query);
        if (!query.Success) throw new ManagementException("Invalid query");
        var conditions = ConditionRx.Matches(query.Groups["where"].Value).ToArray();
        if (query.Groups["where"].Success && conditions.Sum(condition => condition.Length) != query.Groups["where"].Length)
        {
            throw new ManagementException("Invalid query");
        }

        var path = Path.Combine(Environment.GetEnvironmentVariable("ProgramData") ?? string.Empty, "wmi.json");
        var table = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsObject() : new JsonObject();
        var rows = table.FirstOrDefault(entry => string.Equals(entry.Key, query.Groups["class"].Value, StringComparison.OrdinalIgnoreCase)).Value?.AsArray() ?? new JsonArray();
        var selected = query.Groups["properties"].Value.Trim() == "*" ? null : query.Groups["properties"].Value.Split(',').Select(name => name.Trim()).ToArray();

        return new ManagementObjectCollection(rows.OfType<JsonObject>()
            .Where(row => conditions.All(condition => Matches(row, condition)))
            .Select(row => new ManagementObject(row, selected))
            .ToList());
    }

    private static bool Matches(JsonObject row, Match condition)
    {
        var value = ManagementBaseObject.Find(row, condition.Groups["property"].Value);
        if (value is null) return false;
        if (condition.Groups["number"].Success)
        {
            return value.GetValueKind() == Text.Json.JsonValueKind.Number && value.GetValue<decimal>() == decimal.Parse(condition.Groups["number"].Value);
        }

        var text = Regex.Replace(condition.Groups["text"].Value, @"\\(.)", "$1");
        var pattern = condition.Groups["operator"].Value == "="
            ? Regex.Escape(text)
            : string.Join(".*", text.Split('%').Select(part => Regex.Escape(part).Replace("_", ".")));
        return Regex.IsMatch(value.ToString(), "^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }
}

public class ManagementObjectCollection(List<ManagementObject> objects) : IEnumerable
{
    public IEnumerator GetEnumerator() => objects.GetEnumerator();
}

public class PropertyData(string name, object? value)
{
    public string Name { get; } = name;
    public object? Value { get; } = value;
}

public class PropertyDataCollection(IEnumerable<PropertyData> properties) : IEnumerable
{
    public IEnumerator GetEnumerator() => properties.GetEnumerator();
}

/// <summary>
/// One row. JSON numbers come back as UInt32 and arrays as string[]; DEVPKEY_ entries are device
/// properties, read through GetDeviceProperties only.
/// </summary>
public class ManagementBaseObject
{
    protected readonly JsonObject Row;
    private readonly List<PropertyData> _properties;

    internal ManagementBaseObject(JsonObject row, string[]? selected)
    {
        Row = row;
        _properties = (selected ?? row.Select(entry => entry.Key).Where(name => !name.StartsWith("DEVPKEY_")).ToArray())
            .Select(name => new PropertyData(name, Convert(Find(row, name))))
            .ToList();
    }

    public object? this[string propertyName] =>
        (_properties.FirstOrDefault(property => string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase)) ?? throw new ManagementException("Not found")).Value;

    public PropertyDataCollection Properties => new(_properties);

    internal static JsonNode? Find(JsonObject row, string name) =>
        row.FirstOrDefault(entry => string.Equals(entry.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

    internal static object? Convert(JsonNode? node) => node switch
    {
        null => null,
        JsonArray array => array.Select(item => item?.ToString()).ToArray(),
        JsonValue value when value.GetValueKind() == Text.Json.JsonValueKind.Number => value.GetValue<uint>(),
        JsonValue value when value.GetValueKind() is Text.Json.JsonValueKind.True or Text.Json.JsonValueKind.False => value.GetValue<bool>(),
        _ => node.ToString(),
    };
}

public class ManagementObject : ManagementBaseObject
{
    internal ManagementObject(JsonObject row, string[]? selected) : base(row, selected)
    {
    }

    /// <summary>
    /// GetDeviceProperties(string[] keys, out ManagementBaseObject[] properties): one object per key,
    /// in order, with Data taken from the row's entry of that name (no Data where it has none).
    /// </summary>
    public object InvokeMethod(string methodName, object[] args)
    {
        if (methodName != "GetDeviceProperties") throw new ManagementException("Invalid method");
        args[1] = ((string[])args[0])
            .Select(key => new ManagementBaseObject(Find(Row, key) is { } data ? new JsonObject { ["Data"] = data.DeepClone() } : new JsonObject(), null))
            .ToArray();
        return 0u;
    }
}
