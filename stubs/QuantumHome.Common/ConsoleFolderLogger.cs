// Stand-in for QuantumHome.Common, the console's shared library, which these machines lack: the
// logger Q8 Setup writes to. Not the library's own code.
namespace QuantumHome.Common;

/// <summary>
/// Appends time-stamped lines to a file in %ProgramData%/ZenbeNia/Logs.
/// </summary>
public static class ConsoleFolderLogger
{
    private static readonly object Sync = new();
    private static string? _path;
    private static string _prefix = string.Empty;

    public static void CreateInstance(string fileName, string prefix)
    {
        var folder = Path.Combine(Environment.GetEnvironmentVariable("ProgramData") ?? string.Empty, "ZenbeNia", "Logs");
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, fileName);
        _prefix = prefix;
    }

    /// <summary>
    /// Does nothing before CreateInstance.
    /// </summary>
    public static void Log(string message, string category)
    {
        if (_path == null) return;
        lock (Sync)
        {
            File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{_prefix}] [{category}] {message}{Environment.NewLine}");
        }
    }
}
