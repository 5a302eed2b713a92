using SMARCLib.Core;
using SMARCLib.Core.Types;

namespace SMARCLib.Updater;

/// <summary>
/// Connects to a surface CPU, reads its state and updates its applications
/// </summary>
public interface IUpdater
{
    /// <summary>
    /// Fired when the connection was terminated unexpectedly
    /// </summary>
    event EventHandler? ConnectionLost;

    /// <summary>
    /// The known applications, with the versions last fetched
    /// </summary>
    SMARCApplication[] CurrentApplications { get; }

    Task<bool> IsReadOnly { get; }

    Task<bool> Connect();

    Task<bool> FetchCurrentAppInfo();

    Task<BootConfig?> GetBootConfig();

    Task<bool> EnableWrite(bool enable);

    Task<bool> StartUpdate();

    Task<bool> UpdateApplication(SMARCApplication[] apps, IProgress<IUpdateProgress>? reporter = null);

    Task<bool> FinishUpdate();

    Task<bool> RestartSMARC(BootMode? bootType = null);
}
