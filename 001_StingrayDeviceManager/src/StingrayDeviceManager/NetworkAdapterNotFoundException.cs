/*
 * Reports missing network adapters. One constructor takes custom texts or falls back to defaults,
 * while the other builds the title and advice from the missing switcher card types and keeps those
 * types.
 */
namespace StingrayDeviceManager;

public class NetworkAdapterNotFoundException : StingrayHardwareException
{
    public NetworkAdapterNotFoundException(
        string? title = null,
        string? customerMessage = null,
        string? message = null)
        : base(
            title ?? "One or more network adapters are not detected",
            customerMessage ?? "Double check USB cables 5 and 6 at the back of the engine",
            message)
    {
    }

    public NetworkAdapterNotFoundException(SwitcherCardType[] missingEthernetCards, string? message = null)
        : base(
            CreateMissingTitle(missingEthernetCards),
            CreateCustomerMessage(missingEthernetCards),
            message)
    {
        MissingEthernetCardTypes = missingEthernetCards;
    }

    /// <summary>
    /// Only the card-type constructor sets this; the string constructor leaves it null.
    /// </summary>
    public SwitcherCardType[] MissingEthernetCardTypes { get; }

    private static string CreateMissingTitle(SwitcherCardType[] missingEthernetCards)
    {
        if (!missingEthernetCards.Any())
        {
            return "One or more network adapters are not detected";
        }

        // With two cards, their friendly names are joined with " and " and the plural "networks
        // are" is used.
        var networks = missingEthernetCards.Length > 1
            ? "networks are"
            : "network is";

        return $"The {string.Join(" and ", missingEthernetCards.Select(c => c.GetFriendlyName()))}" +
            $" {networks}" +
            $" missing";
    }

    private static string CreateCustomerMessage(SwitcherCardType[] missingEthernetCards)
    {
        // Empty and multi-card lists get the generic advice for both cables; only a single card
        // names its own connection, ZYNQ as 5 and SMARC as 6.
        if (missingEthernetCards.Length != 1)
        {
            return "Disconnect and reconnect USB cables 5 and 6 at the back of the engine";
        }

        // Any other card type throws NotImplementedException while the base constructor arguments
        // are still being built.
        var connection = missingEthernetCards[0] switch
        {
            SwitcherCardType.ZYNQ => 5,
            SwitcherCardType.SMARC => 6,
            _ => throw new NotImplementedException()
        };

        return $"Disconnect and reconnect USB connection {connection} on the engine";
    }
}
