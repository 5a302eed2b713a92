/*
 * Scans serial devices and Ethernet adapters in parallel, pairs each adapter with the switcher
 * card on the same USB hub, then checks the cabling. Cabling faults surface as exceptions from the
 * scan task, so awaiting Scan is how callers learn what is wrong. The public properties read
 * straight through to the serial checker and adapter locator, so they only reflect the most recent
 * scan. Configure methods apply settings, and Report prints whatever the last scan found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace StingrayDeviceManager;

public class StingrayDeviceManager : IStingrayDeviceModel
{
    /// <summary>
    /// Hub distance allowed between a card's serial port and its adapter: with the default 4, an
    /// adapter on hub 6 pairs with a card on hub 6 or hub 2.
    /// </summary>
    private readonly int _usbPortOffset;
    /// <summary>
    /// Minimum number of switcher cards, and of adapters, that a passing scan needs.
    /// </summary>
    private readonly int _expectedSwitcherCards;

    private readonly SerialDeviceChecker _serialChecker;
    private readonly EthernetAdapterLocator _ethernetLocator;

    /// <summary>
    /// Adapters that PairAdapterToSwitcher could not give both a location and a type; any entry
    /// makes QuickValidate fail.
    /// </summary>
    private readonly List<EthernetAdapter> _badAdapters = new();

    public IEnumerable<EthernetAdapter> Adapters => _ethernetLocator.Adapters;

    public SwitcherCard? ZynqSwitcherCard => _serialChecker.ZynqSwitcher;
    public SwitcherCard? SmarcSwitcherCard => _serialChecker.SmarcSwitcher;
    public Engine? Engine => _serialChecker.Engine;

    public Dictionary<ISerialDeviceConfiguration, ISerialDevice> ChangedSerialDevices => _serialChecker.UnknownConfigurations;
    /// <summary>
    /// Only switcher adapters are reported here; Engine and untyped adapters are filtered out.
    /// </summary>
    public IEnumerable<EthernetAdapter> ChangedSwitcherCardAdapters => _ethernetLocator.ChangedAdapters.Where(adapter => adapter.Type is NetworkAdapterType.ZYNQ or NetworkAdapterType.SMARC);

    public bool ValidIniFile => _serialChecker.ValidIniFile;

    public SwitcherCardLocation? EngineSlot => _serialChecker.Location;

    public StingrayDeviceManager(int usbPortOffset = 4, int switcherCardCount = 2, SerialDeviceChecker? serialChecker = default, EthernetAdapterLocator? ethernetLocator = default)
    {
        _usbPortOffset = usbPortOffset;
        _expectedSwitcherCards = switcherCardCount;
        // When no checker is injected, it reads a fixed ini path on drive D.
        _serialChecker = serialChecker ?? new SerialDeviceChecker(null, null, null, @"D:\Quantum8\Q8Serial.ini");
        _ethernetLocator = ethernetLocator ?? new EthernetAdapterLocator();
    }

    /// <summary>
    /// Runs on the thread pool, so a validation exception is only seen when the returned task is
    /// awaited.
    /// </summary>
    public Task Scan(bool enableFullScan = true) => Task.Run(() => { ScanDevices(enableFullScan); });

    private void ScanDevices(bool enableFullScan)
    {
        // Adapters left unpaired by an earlier scan no longer count.
        _badAdapters.Clear();

        // Both scans must finish before pairing, because pairing reads serial devices and adapters
        // together.
        Task.WaitAll(
            _serialChecker.Scan(false),
            _ethernetLocator.Scan(false));

        // Configure AdapterTypes
        foreach (var adapter in Adapters)
        {
            // Each adapter record is replaced by its paired copy, so the type and location set
            // here are what validation checks later.
            _ethernetLocator.UpdateEthernetAdapter(PairAdapterToSwitcher(adapter));
        }

        // The throwing full validation runs only when the quick check fails and a full scan was
        // requested; otherwise failures pass silently.
        if (!QuickValidate() && enableFullScan) Validate();
    }

    public async Task ConfigureAll()
    {
        // Network and serial configuration run concurrently, and the call completes only when both
        // are done.
        await Task.WhenAll(
            ConfigureNetwork(),
            ConfigureSerial());
    }

    public Task ConfigureNetwork() => _ethernetLocator.ConfigureAdapters(null, true);

    public Task ConfigureSerial() => _serialChecker.Configure(@"D:\Quantum8", null, null, true);

    private void Validate()
    {
        // Engine faults are reported first, then card faults, then adapter faults, because each
        // check throws on the first problem it finds.
        ValidateEngine();
        ValidateSwitcherCards();
        ValidateNetworkAdapters();
    }

    /// <summary>
    /// True only when no unknown configurations exist, the engine sits at its expected location,
    /// both cards share one location, every adapter paired and enough adapters exist.
    /// </summary>
    private bool QuickValidate()
        => _serialChecker.UnknownConfigurations.Count == 0
           && Engine is not null
           && Engine.UsbDeviceLocation == SerialDeviceChecker.ExpectedEngineLocation
           && ZynqSwitcherCard is not null
           && SmarcSwitcherCard is not null 
           && ZynqSwitcherCard.Location == SmarcSwitcherCard.Location
           && _badAdapters.Count == 0
           && _ethernetLocator.Adapters.Count >= _expectedSwitcherCards;

    private EthernetAdapter PairAdapterToSwitcher(EthernetAdapter adapter)
    {
        // Picks the first switcher card with a known USB location on this adapter's hub; the
        // engine is never chosen.
        var switcherCard = _serialChecker.SerialDevices.FirstOrDefault(device => device is SwitcherCard && device.UsbDeviceLocation is not null && PartOfSameHub(device, adapter)) as SwitcherCard;
        var location = switcherCard?.Location;
        var type = GetNetworkAdapterTypeForSerialDevice(switcherCard);
        // An unmatched adapter is still returned, with null type and location, so an earlier
        // pairing does not persist.
        if (!location.HasValue || !type.HasValue)
        {
            _badAdapters.Add(adapter);
        }

        // The with expression returns a modified copy and leaves the passed record unchanged.
        return adapter with
        {
            Location = location,
            Type = type
        };
    }

    private void ValidateSwitcherCards()
    {
        var presentCards = _serialChecker.SerialDevices.OfType<SwitcherCard>().ToArray();
        // Expected types minus present ones: two ZYNQ cards against ZYNQ and SMARC leaves [SMARC].
        var missingCardTypes =
            new List<SwitcherCardType>(SerialDeviceChecker.ExpectedCardTypes.Except(
                presentCards.Select(device => device.SwitcherType)));

        if (missingCardTypes.Count > 0 || presentCards.Length < _expectedSwitcherCards)
        {
            // Enough cards, yet one type is missing and all share a type, which means one card is
            // cabled through both of its ports.
            if (presentCards.Length >= _expectedSwitcherCards && missingCardTypes.Any()
                && presentCards.All(card => card.SwitcherType == presentCards.First().SwitcherType))
            {
                // The card on the hub expected for its type is taken as the correctly cabled one,
                // if there is one; the other is the duplicate.
                var correctCard = presentCards.FirstOrDefault(card =>
                {
                    return card.UsbDeviceLocation!.Hub == SerialDeviceChecker.ExpectedCardHubLocation[card.SwitcherType];
                });
                var doubleCard = presentCards.First(card =>
                {
                    return card.UsbDeviceLocation!.Hub != SerialDeviceChecker.ExpectedCardHubLocation[card.SwitcherType];
                });
                throw new SwitcherCardDoubleConnectionException(doubleCard, missingCardTypes.First(), correctCard,
                    $"Both A and B ports are connected from the {doubleCard.SwitcherType} to the PC!\n" +
                    $"Try moving the USB cable currently at {doubleCard.SwitcherType} {doubleCard.Location} to {missingCardTypes.First()} {doubleCard.Location}");
            }
                
            // Any other shortfall; the list can be empty when too few cards are found but every
            // expected type is present.
            throw new SwitcherCardNotFoundException(missingCardTypes);
        }

        // Every card must report the same port location as the first.
        var firstCardPortLocation = presentCards[0].Location;
        if (presentCards.Any(card => card.Location != firstCardPortLocation))
        {
            throw new SwitcherCardPortMismatchException(ZynqSwitcherCard!.Location, SmarcSwitcherCard!.Location);
        }

        // Cards whose type has no expected hub entry are skipped by TryGetValue.
        if (presentCards.Any(card =>
                SerialDeviceChecker.ExpectedCardHubLocation.TryGetValue(card.SwitcherType, out var expectedHub)
                && card.UsbDeviceLocation!.Hub != expectedHub))
        {
            // Each card sits on the hub expected for the other, which gets its own message.
            if (ZynqSwitcherCard!.UsbDeviceLocation!.Hub == SerialDeviceChecker.ExpectedCardHubLocation[SwitcherCardType.SMARC]
                && SmarcSwitcherCard!.UsbDeviceLocation!.Hub == SerialDeviceChecker.ExpectedCardHubLocation[SwitcherCardType.ZYNQ])
            {
                throw new SwitcherCardIncorrectUsbPortException(
                    ZynqSwitcherCard.UsbDeviceLocation,
                    SmarcSwitcherCard.UsbDeviceLocation,
                    "The USB cables are swapped");
            }

            throw new SwitcherCardIncorrectUsbPortException(
                ZynqSwitcherCard.UsbDeviceLocation,
                SmarcSwitcherCard!.UsbDeviceLocation);
        }
    }

    private void ValidateEngine()
    {
        if (Engine is null) throw new EngineNotFoundException();

        // The engine must be at exactly the expected USB location, not just on the right hub.
        if (Engine.UsbDeviceLocation != SerialDeviceChecker.ExpectedEngineLocation)
            throw new EngineIncorrectUsbPortException(Engine.UsbDeviceLocation, SerialDeviceChecker.ExpectedEngineLocation);
    }

    private void ValidateNetworkAdapters()
    {
        // Any adapter left without a type or location fails, and the message lists all detected
        // adapters.
        if (Adapters.Any(adapter => adapter.Type is null || adapter.Location is null))
            throw new NetworkAdapterNotFoundException(message: "Detected adapters: " + string.Join('\n', Adapters));

        // Cards for which no adapter of the matching network type was found.
        var unconnectedCards = _serialChecker.SerialDevices.OfType<SwitcherCard>().Where(
            card => !_ethernetLocator.Adapters.Any(adapter => adapter.Type is not null && adapter.Type == GetNetworkAdapterTypeForSerialDevice(card))).ToArray();
        
        if (unconnectedCards.Any())
            throw new NetworkAdapterNotFoundException(unconnectedCards.Select(card => card.SwitcherType).ToArray(),
                "Detected adapters: " + string.Join('\n', Adapters));
    }

    /// <summary>
    /// Engine maps to its own adapter type, but pairing only ever passes switcher cards or null.
    /// </summary>
    private static NetworkAdapterType? GetNetworkAdapterTypeForSerialDevice(ISerialDevice? device) => device switch
    {
        SwitcherCard { SwitcherType: SwitcherCardType.ZYNQ } => NetworkAdapterType.ZYNQ,
        SwitcherCard { SwitcherType: SwitcherCardType.SMARC } => NetworkAdapterType.SMARC,
        Engine _ => NetworkAdapterType.Engine,
        _ => null
    };
    
    /// <summary>
    /// Matches an equal hub or an adapter hub exactly offset above the card's, for example hub 6
    /// against card hub 2 with offset 4.
    /// </summary>
    private bool PartOfSameHub(ISerialDevice device, EthernetAdapter adapter) =>
        device.UsbDeviceLocation!.Hub == adapter.DeviceLocation!.Hub
        || device.UsbDeviceLocation.Hub == adapter.DeviceLocation.Hub - _usbPortOffset;

    public void Report(Stream? output = null)
    {
        output ??= Console.OpenStandardOutput();

        // Disposing the writer also closes the underlying stream, including a stream passed in by
        // the caller.
        using var writer = new StreamWriter(output);
        var zynq = ZynqSwitcherCard is null ? "(not detected)" : ZynqSwitcherCard.ToString();
        var smarc = SmarcSwitcherCard is null ? "(not detected)" : SmarcSwitcherCard.ToString();
        var engine = Engine is null ? "(not detected)" : Engine.ToString();

        writer.WriteLine("ZYNQ Switcher:\t" + zynq);
        writer.WriteLine("SMARC Switcher:\t" + smarc);
        writer.WriteLine("Engine:\t\t" + engine);
        writer.WriteLine("Adapters:\n" + string.Join('\n', Adapters.Select(adapter => $"\t- {adapter}")));
    }
}
