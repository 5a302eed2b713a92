namespace SMARCLib.Updater;

/// <summary>
/// Progress of one step of an update
/// </summary>
public interface IUpdateProgress
{
    string Name { get; }
    string? LastError { get; }
}

/// <summary>
/// Installing one package, or a group joined by ':', from its location on the remote
/// </summary>
public record InstallingProgress(string Name, string Location) : IUpdateProgress
{
    public string? LastError { get; init; }
    public bool Success { get; init; }
}

/// <summary>
/// Uploading a package to its destination on the remote
/// </summary>
public record UploadingProgress(string Name, string Destination) : IUpdateProgress
{
    public int Percentage { get; init; }
    public string? LastError { get; init; }
}
