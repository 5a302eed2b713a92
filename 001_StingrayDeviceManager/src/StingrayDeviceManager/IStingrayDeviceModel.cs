/*
 * Groups a device's Ethernet adapters, its ZYNQ and SMARC switcher cards, its engine and an
 * optional engine slot.
 */
using System.Collections.Generic;

namespace StingrayDeviceManager;

public interface IStingrayDeviceModel
{
    IEnumerable<EthernetAdapter> Adapters { get; }
    SwitcherCard ZynqSwitcherCard { get; }
    SwitcherCard SmarcSwitcherCard { get; }
    Engine Engine { get; }
    SwitcherCardLocation? EngineSlot { get; }
}
