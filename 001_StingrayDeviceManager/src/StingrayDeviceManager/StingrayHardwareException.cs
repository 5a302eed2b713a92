/*
 * Defines the exceptions raised for hardware setup failures, each carrying a short title and a
 * customer-facing message alongside a technical base message. The abstract base builds
 * Exception.Message from these three parts, and each subclass fills them from the hardware facts
 * it was given, such as card locations, USB ports, missing card types or a cleanup tool's return
 * code. Most subclasses let callers override the wording through optional arguments and otherwise
 * fall back to fixed text.
 */
using System.Text;

namespace StingrayDeviceManager;

public abstract class StingrayHardwareException : Exception
{
    public string Title { get; }

    /// <summary>
    /// Exception message that will be clearly shown to the customer in an Error popup window, with menu options to skip or abort.
    ///
    /// This message should not contain technical details about the exception.
    /// Implementations should always fallback to a useful error message, even if something went wrong while capturing debug information.
    /// </summary>
    public string? CustomerMessage { get; }

    /// <summary>
    /// A given baseMessage wins outright. Otherwise the title is followed by the customer message
    /// on a new line, so ("T", "M", null) gives "T\nM" and ("T", "", null) gives "T".
    /// </summary>
    public static string FormatBaseMessage(string title, string? customerMessage, string? baseMessage)
    {
        if (baseMessage != null) return baseMessage;
        var builder = new StringBuilder(title);
        if (!string.IsNullOrEmpty(customerMessage))
        {
            builder.Append($"\n{customerMessage}");
        }
        return builder.ToString();
    }

    public StingrayHardwareException(string title,
        string? customerMessage,
        string? baseMessage = null,
        Exception? innerException = null) : base(FormatBaseMessage(title, customerMessage, baseMessage), innerException)
    {
        Title = title;
        CustomerMessage = customerMessage;
    }
}

/// <summary>
/// Always passes a non-null base message, either the reason or a fixed fallback, so Message never
/// falls back to title plus customer text.
/// </summary>
public abstract class DeviceCleanupException : StingrayHardwareException
{
    /// <summary>
    /// Holds the cleanup tool's exit code, or -1 when EthernetAdapterLocator could not start the
    /// process.
    /// </summary>
    public int ReturnCode { get; }

    public DeviceCleanupException(int code = 0,
        string failureType = "devices",
        string? reason = null) : base(
        title: "An error occurred when running setup",
        customerMessage: $"An error occured when cleaning the {failureType}.\nPlease contact ZenbeNia support",
        baseMessage: reason ?? "An unknown error occured when trying to run the cleanup utility", null)
    {
        ReturnCode = code;
    }
}

public class NetworkDeviceCleanupException : DeviceCleanupException
{
    public NetworkDeviceCleanupException(int returnCode = 0,
        string? reason = null) : base(returnCode, "network adapters", reason) { }
}

public class SerialDeviceCleanupException : DeviceCleanupException
{
    public SerialDeviceCleanupException(int returnCode = 0,
        string? reason = null) : base(returnCode, "serial devices", reason) { }
}

public class SwitcherCardPortMismatchException : StingrayHardwareException
{
    public SwitcherCardLocation ZynqLocation { get; }
    public SwitcherCardLocation SmarcLocation { get; }

    /// <summary>
    /// The customer message labels the two cards with descriptive names, while the base message
    /// uses ZYNQ and SMARC.
    /// </summary>
    public SwitcherCardPortMismatchException(SwitcherCardLocation zynqLocation, SwitcherCardLocation smarcLocation) : base(
        title: "Switcher card mismatch detected!",
        customerMessage: $"Surface FPGA Switcher: {zynqLocation}\nSurface CPU Switcher: {smarcLocation}",
        baseMessage: $"ZYNQ Switcher: {zynqLocation}\nSMARC Switcher: {smarcLocation}")
    {
        ZynqLocation = zynqLocation;
        SmarcLocation = smarcLocation;
    }
}

public class SwitcherCardIncorrectUsbPortException : StingrayHardwareException
{
    public UsbLocation ZynqUsbLocation { get; }
    public UsbLocation SmarcLocation { get; }

    /// <summary>
    /// Each of title, customer message and base message can be replaced separately. Any one left
    /// null keeps its default text.
    /// </summary>
    public SwitcherCardIncorrectUsbPortException(UsbLocation zynqUsbLocation, UsbLocation smarcLocation,
        string? title = null, string? customerMessage = null, string? message = null) : base(
        title: title ?? "Incorrect USB ports connected",
        customerMessage: customerMessage ?? "Please swap USB cables 5 and 6 at the back of the engine",
        baseMessage: message ?? $"Incorrect USB ports used to connect switcher cards!\nZYNQ Port: {zynqUsbLocation}\nSMARC Port: {smarcLocation}")
    {
        ZynqUsbLocation = zynqUsbLocation;
        SmarcLocation = smarcLocation;
    }
}

public class SwitcherCardDoubleConnectionException : StingrayHardwareException
{
    public SwitcherCard DoubleConnectedCard { get; }
    public SwitcherCard? CorrectCard { get; }
    public SwitcherCardType MissingCardType { get; }

    /// <summary>
    /// The title reads doubleConnectedCard.SwitcherType before the constructor body runs, so that
    /// argument must not be null.
    /// </summary>
    public SwitcherCardDoubleConnectionException(SwitcherCard doubleConnectedCard,
        SwitcherCardType missingCardType,
        SwitcherCard? correctCard = null,
        string? message = null) : base(title: $"Both A and B ports are connected from the {doubleConnectedCard.SwitcherType.GetFriendlyName()} switcher to the PC",
        customerMessage: "Please contact ZenbeNia support for assistance",
        baseMessage: message ?? "Do not connect the same card to the PC twice, either:\n" +
            "Slot A: Connect ZYNQ A and SMARC A to the PC.\n" +
            "Slot B: Connect ZYNQ B and SMARC B to the PC.")
    {
        CorrectCard = correctCard;
        DoubleConnectedCard = doubleConnectedCard;
        MissingCardType = missingCardType;
    }
}

public class SwitcherCardNotFoundException : StingrayHardwareException
{
    /// <summary>
    /// Stored as the caller's list without copying, so ZynqPresent and SmarcPresent follow later
    /// changes made to that list.
    /// </summary>
    public List<SwitcherCardType> MissingCards { get; }
    public bool ZynqPresent => !MissingCards.Contains(SwitcherCardType.ZYNQ);
    public bool SmarcPresent => !MissingCards.Contains(SwitcherCardType.SMARC);

    /// <summary>
    /// The checks use count before contents, so a list holding ZYNQ twice still reads as both
    /// missing. An empty list also falls through to the both-missing title.
    /// </summary>
    private static string CreateTitle(List<SwitcherCardType> missingCards)
    {
        if (missingCards.Count > 1) return "Both switcher cards are not detected";
        if (missingCards.Any(t => t == SwitcherCardType.ZYNQ)) return $"The {SwitcherCardType.ZYNQ.GetFriendlyName()} switcher is not detected";
        if (missingCards.Any(t => t == SwitcherCardType.SMARC)) return $"The {SwitcherCardType.SMARC.GetFriendlyName()} switcher is not detected";
        return "Both switcher cards are not detected";
    }

    /// <summary>
    /// Follows the same order as CreateTitle, so the title and the customer message always describe
    /// the same case.
    /// </summary>
    private static string CreateCustomerMessage(List<SwitcherCardType> missingCards)
    {
        if (missingCards.Count > 1) return "Please check and reconnect USB cables 5 and 6 at the back of the engine";
        if (missingCards.Any(t => t == SwitcherCardType.ZYNQ)) return $"NOTE: The touchscreens, keyboard and mouse may not work\nCheck engine connection 5 (USB) on the engine";
        if (missingCards.Any(t => t == SwitcherCardType.SMARC)) return $"Check USB connection 6 on the engine";
        return "Please check and reconnect USB cables 5 and 6 at the back of the engine";
    }

    public SwitcherCardNotFoundException(List<SwitcherCardType> missingCards) : base(
        title: CreateTitle(missingCards),
        customerMessage: CreateCustomerMessage(missingCards),
        $"One or more switcher cards are not detected!\n" +
        $"SMARC present: {!missingCards.Contains(SwitcherCardType.SMARC)}\n" +
        $"ZYNQ present: {!missingCards.Contains(SwitcherCardType.ZYNQ)}")
    {
        MissingCards = missingCards;
    }
}

public class EngineNotFoundException : StingrayHardwareException
{
    /// <summary>
    /// Only the technical message can be overridden. The title and customer text are fixed.
    /// </summary>
    public EngineNotFoundException(string? message = null) : base(
        title: "The audio engine is not detected",
        customerMessage: "Check all connections are secure inside the engine",
        baseMessage: message ?? "Audio engine not found!\nPlease ensure the USB cable between the engine and PC is securely connected, the disk drive is present, and the engine has power") { }

}
