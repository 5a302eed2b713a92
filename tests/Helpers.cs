/*
 * Supports the tests with scratch folders, the repository root, hand-built .ipk packages and a
 * running device process. RepositoryRoot is found once, and both the stub paths and SmarcDevice
 * build on it. BuildIpk runs its three members through TarGz, then packs them into the outer file
 * with either Ar or TarGz. SmarcDevice starts a Python script with a seed file and addresses,
 * blocks until the script says it is listening, and kills it on Dispose, so it belongs in a using.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;

namespace Tests;

/// <summary>
/// Temporary folders, the repository's stubs folder, and .ipk files built the two ways opkg takes them.
/// </summary>
public static class Helpers
{
    public static readonly string RepositoryRoot = FindRepositoryRoot();

    /// <summary>
    /// Walks up from the test binaries' folder to the first ancestor that holds a stubs folder, so
    /// one must exist above the build output.
    /// </summary>
    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs")))
        {
            directory = directory.Parent!;
        }

        return directory.FullName;
    }

    public static string TemporaryFolder()
    {
        // The "N" format gives 32 hex digits without hyphens, so each call makes a new, empty
        // folder. Nothing here deletes it.
        var path = Path.Combine(Path.GetTempPath(), "console-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Writes NAME_VERSION.ipk: control.tar.gz holds the control file, data.tar.gz the flutter folder when given.
    /// </summary>
    public static string BuildIpk(string folder, string name, string version, bool asAr = true, string? flutterVersion = null)
    {
        var members = new Dictionary<string, byte[]>
        {
            ["debian-binary"] = "2.0\n"u8.ToArray(),
            ["control.tar.gz"] = TarGz(("./control", Encoding.UTF8.GetBytes($"Package: {name}\nVersion: {version}\nArchitecture: all\n"))),
            ["data.tar.gz"] = TarGz(flutterVersion == null ? [] : [($"./usr/share/flutter/{name}/{flutterVersion}/app.so", new byte[4096])]),
        };
        var path = Path.Combine(folder, $"{name}_{version}.ipk");
        // The tar.gz form stores the same three members, named ./debian-binary, ./control.tar.gz
        // and ./data.tar.gz.
        File.WriteAllBytes(path, asAr ? Ar(members) : TarGz(members.Select(member => ("./" + member.Key, member.Value)).ToArray()));
        return path;
    }

    private static byte[] TarGz(params (string Name, byte[] Data)[] files)
    {
        using var output = new MemoryStream();
        // leaveOpen keeps output usable after the gzip stream closes. The using block must end
        // before ToArray so that the tar end blocks and the gzip trailer are written.
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest, true))
        using (var writer = new TarWriter(gzip, TarEntryFormat.Gnu))
        {
            foreach (var (name, data) in files)
            {
                writer.WriteEntry(new GnuTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(data) });
            }
        }

        return output.ToArray();
    }

    private static byte[] Ar(Dictionary<string, byte[]> members)
    {
        using var output = new MemoryStream();
        output.Write("!<arch>\n"u8);
        foreach (var (name, data) in members)
        {
            // This is the standard 60-byte ar header: the name ended by '/' and padded to 16,
            // zeroed date, owner and group, the mode, the decimal size, and the "`\n" terminator.
            output.Write(Encoding.ASCII.GetBytes($"{name + "/",-16}{0,-12}{0,-6}{0,-6}{"100644",-8}{data.Length,-10}`\n"));
            output.Write(data);
            // Members must start at even offsets, so an odd-length member gets one '\n' pad byte.
            if (data.Length % 2 == 1)
            {
                output.WriteByte((byte)'\n');
            }
        }

        return output.ToArray();
    }
}

/// <summary>
/// Runs the surface CPU stand-in (stubs/smarc-device) on the given loopback addresses until disposed.
/// </summary>
public sealed class SmarcDevice : IDisposable
{
    private readonly Process _process;

    public SmarcDevice(string seedJson, params string[] addresses)
    {
        var seed = Path.Combine(Helpers.TemporaryFolder(), "seed.json");
        File.WriteAllText(seed, seedJson);
        var start = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(Helpers.RepositoryRoot, "stubs", "smarc-device", "smarc_device.py"));
        start.ArgumentList.Add(seed);
        foreach (var address in addresses)
        {
            start.ArgumentList.Add(address);
        }

        _process = Process.Start(start)!;
        // ReadLine returns null if the script exits first, and that case also reaches the throw.
        if (_process.StandardOutput.ReadLine()?.StartsWith("listening") != true)
        {
            throw new InvalidOperationException("The surface CPU stand-in did not start");
        }
    }

    public void Dispose()
    {
        // WaitForExit makes Dispose return only after the killed process has exited.
        _process.Kill();
        _process.WaitForExit();
    }
}
