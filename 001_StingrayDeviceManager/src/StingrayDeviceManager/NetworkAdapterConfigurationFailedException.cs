using QuantumHome.Common.Exceptions;

namespace StingrayDeviceManager;

/// <summary>
/// Carries the adapter that failed and the reason it failed.
/// </summary>
public class NetworkAdapterConfigurationFailedException : StingrayHardwareException
{
    public EthernetAdapter Adapter { get; }
    public string Reason { get; }
}
