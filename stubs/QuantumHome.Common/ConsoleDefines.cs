// Stand-in for QuantumHome.Common, the console's shared library, which these machines lack: the
// console's colours. Not the library's own code.
namespace QuantumHome.Common;

public enum ConsoleType
{
    Passed,
}

public static class ConsoleDefines
{
    /// <summary>
    /// A colour string that ColorConverter reads.
    /// </summary>
    public static string GetConsoleColour(ConsoleType type) => type switch
    {
        ConsoleType.Passed => "#FF3CB371",
        _ => throw new ArgumentOutOfRangeException(nameof(type)),
    };
}
