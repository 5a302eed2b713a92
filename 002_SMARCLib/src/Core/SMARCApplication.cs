namespace SMARCLib.Core;

/// <summary>
/// An application on a surface CPU. A class rather than a record, so it keeps its identity as a
/// dictionary key while its versions change.
/// </summary>
public class SMARCApplication
{
    public SMARCApplication(string name)
    {
        Name = name;
    }

    public string Name { get; }

    /// <summary>
    /// Installed version, null when not installed
    /// </summary>
    public Version? Current { get; set; }

    /// <summary>
    /// Version of the local IPK, null when there is none
    /// </summary>
    public Version? Available { get; set; }

    public Version? CurrentFlutterVersion { get; set; }
}
