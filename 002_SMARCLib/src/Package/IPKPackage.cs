using System.Formats.Tar;
using System.IO.Compression;
using System.Text;

namespace SMARCLib.Package;

/// <summary>
/// An opkg package, named by the Package and Version fields of its control file
/// </summary>
public record IPKPackage(string Name, string Version)
{
    private static readonly byte[] ArMagic = "!<arch>\n"u8.ToArray();

    /// <summary>
    /// Reads the package's name and version. An .ipk is an ar archive, or a gzipped tar, holding
    /// debian-binary, control.tar.gz and data.tar.gz.
    /// </summary>
    /// <param name="path">Path to the .ipk file</param>
    /// <exception cref="InvalidDataException">The file is not an IPK package</exception>
    public static IPKPackage FromFile(string path)
    {
        using var file = File.OpenRead(path);
        var control = (IsArArchive(file) ? ReadArMember(file, "control.tar.gz") : ReadTarMember(new GZipStream(file, CompressionMode.Decompress), "control.tar.gz"))
                      ?? throw new InvalidDataException($"{path} has no control.tar.gz");
        var text = ReadTarMember(new GZipStream(new MemoryStream(control), CompressionMode.Decompress), "control")
                   ?? throw new InvalidDataException($"{path} has no control file");

        var fields = Encoding.UTF8.GetString(text).Split('\n')
            .Select(line => line.Split(':', 2))
            .Where(pair => pair.Length == 2)
            .GroupBy(pair => pair[0].Trim())
            .ToDictionary(group => group.Key, group => group.First()[1].Trim());
        if (!fields.TryGetValue("Package", out var name) || !fields.TryGetValue("Version", out var version))
        {
            throw new InvalidDataException($"{path} has no Package or Version in its control file");
        }

        return new IPKPackage(name, version);
    }

    private static bool IsArArchive(Stream stream)
    {
        var magic = new byte[ArMagic.Length];
        var isAr = stream.Read(magic) == magic.Length && magic.SequenceEqual(ArMagic);
        if (!isAr)
        {
            stream.Seek(0, SeekOrigin.Begin);
        }

        return isAr;
    }

    /// <summary>
    /// Each ar member has a 60 byte header (name, dates, owner, mode, decimal size) and is padded
    /// to an even length.
    /// </summary>
    private static byte[]? ReadArMember(Stream stream, string name)
    {
        var header = new byte[60];
        while (stream.Read(header) == header.Length)
        {
            var memberName = Encoding.ASCII.GetString(header, 0, 16).Trim().TrimEnd('/');
            if (!long.TryParse(Encoding.ASCII.GetString(header, 48, 10).Trim(), out var size))
            {
                throw new InvalidDataException("Invalid ar member header");
            }

            if (memberName == name)
            {
                var data = new byte[size];
                stream.ReadExactly(data);
                return data;
            }

            stream.Seek(size + size % 2, SeekOrigin.Current);
        }

        return null;
    }

    private static byte[]? ReadTarMember(Stream stream, string name)
    {
        using var reader = new TarReader(stream);
        while (reader.GetNextEntry() is { } entry)
        {
            if (entry.Name.TrimStart('.', '/') != name || entry.DataStream == null)
            {
                continue;
            }

            using var data = new MemoryStream();
            entry.DataStream.CopyTo(data);
            return data.ToArray();
        }

        return null;
    }
}
