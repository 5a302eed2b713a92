using System.IO;
using SMARCLib.Package;

namespace SMARCLib.Updater;

/// <summary>
/// Provides access to local IPK packages
/// </summary>
public class LocalIPKRepository
{
    /// <summary>
    /// Keyed by package, so if two files parse to the same package the file enumerated later
    /// replaces the earlier one.
    /// </summary>
    private readonly Dictionary<IPKPackage, FileInfo> _ipkInfo = new();

    /// <summary>
    /// Creates a new <see cref="LocalIPKRepository"/> instance
    /// </summary>
    /// <param name="path">Path to the local IPK directory. NOTE: Relative path will be relative to the current working directory, <i>not</i> the executing assebly!</param>
    public LocalIPKRepository(string path)
    {
        var directory = Path.GetFullPath(path);
        if (!Directory. Exists(directory))
        {
            throw new FileNotFoundException($"The IPK directory {directory} provided does not exist");
        }

        // Only the top level of the directory is scanned; subdirectories are ignored.
        foreach (var file in Directory.EnumerateFiles(directory))
        {
            // The extension check is case-sensitive, so a file ending in ".IPK" is skipped.
            if (Path.GetExtension(file) != ".ipk")
            {
                continue;
            }

            var ipk = IPKPackage.FromFile(file);
            var fileInfo = new FileInfo(file);
            _ipkInfo[ipk] = fileInfo;
        }
    }

    /// <summary>
    /// List of IPKPackages found in the local directory.
    /// </summary>
    public IEnumerable<IPKPackage> IPKPackages => _ipkInfo.Keys;

    /// <summary>
    /// Gets a stream of the raw IPK file
    /// </summary>
    /// <param name="package">The <see cref="IPKPackage"/> to get the stream for</param>
    /// <returns>A <see cref="Stream"/> instance containing the raw IPK data</returns>
    public Stream GetIPKFile(IPKPackage package)
    {
        if (_ipkInfo.TryGetValue(package, out var info))
        {
            // Each call opens a new read-only stream that the caller must close; other readers may
            // open the same file at the same time.
            return info.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        
        throw new FileNotFoundException($"The IPK file for {package.Name} does not exist!");
    }

    /// <summary>
    /// Gets the <see cref="FileInfo"/> of the raw IPK file
    /// </summary>
    /// <param name="package">The <see cref="IPKPackage"/> to get the file information for</param>
    /// <returns>The file information</returns>
    public FileInfo GetIPKFileInfo(IPKPackage package)
    {
        // Unlike GetIPKFile, an unknown package throws KeyNotFoundException here.
        return _ipkInfo[package];
    }

    ~LocalIPKRepository()
    {
        _ipkInfo.Clear();
    }
}
