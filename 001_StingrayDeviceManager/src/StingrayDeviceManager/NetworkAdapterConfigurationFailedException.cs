/*
 * Reports a failed network adapter setup, keeping the reason as a property and as the detail
 * message, plus the adapter when known.
 */
namespace StingrayDeviceManager;

public class NetworkAdapterConfigurationFailedException : StingrayHardwareException
{
    public EthernetAdapter? Adapter { get; }
    public string Reason { get; }

    public NetworkAdapterConfigurationFailedException(string reason, EthernetAdapter? adapter = null) : base(
        "Network adapter setup failed",
        "Disconnect and reconnect USB cables 5 and 6 at the back of the engine, then try again.\n" +
        "Contact ZenbeNia support if the problem persists",
        reason)
    {
        Reason = reason;
        Adapter = adapter;
    }
}
