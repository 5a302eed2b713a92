/*
 * Immutable records for the two serial device kinds, switcher cards and engines, plus the
 * configuration records that describe them. Each record reports a fixed SerialDeviceType through
 * its Type property. FromDevice turns a detected device into a Mapped configuration that carries
 * over its USB location, COM port and, for engines, slot.
 */
using System;
using System.Dynamic;
using System.Net.NetworkInformation;

namespace StingrayDeviceManager
{
    public record SwitcherCard(SwitcherCardType SwitcherType, SwitcherCardLocation Location, string ComPort, UsbLocation UsbDeviceLocation) : ISerialDevice
    {
        public SerialDeviceType Type { get => SerialDeviceType.SwitcherCard; }
        public string FriendlyName { get => ConversionUtils.GetFriendlyName(SwitcherType); }
    }
    /// <summary>
    /// Slot is optional and defaults to null when the caller supplies none.
    /// </summary>
    public record Engine(string ComPort, UsbLocation UsbDeviceLocation, SwitcherCardLocation? Slot = null) : ISerialDevice
    {
        public SerialDeviceType Type { get => SerialDeviceType.Engine; }
    }
    /// <summary>
    /// USB location and COM port are optional here, whereas a detected SwitcherCard always has
    /// both.
    /// </summary>
    public record SwitcherCardConfiguration(SwitcherCardType SwitcherType, SerialConfigurationType ConfigurationType, UsbLocation? UsbDeviceLocation = null, string? ComPort = null) : ISerialDeviceConfiguration
    {
        public SerialDeviceType Type { get => SerialDeviceType.SwitcherCard; }
        public static SwitcherCardConfiguration FromDevice(SwitcherCard card)
        {
            // Always produces a Mapped configuration, whatever the card type.
            return new SwitcherCardConfiguration(card.SwitcherType, SerialConfigurationType.Mapped, card.UsbDeviceLocation, card.ComPort);
        }
    }
    public record EngineConfiguration(SerialConfigurationType ConfigurationType, UsbLocation? UsbDeviceLocation = null, string? ComPort = null, SwitcherCardLocation? Slot = null) : ISerialDeviceConfiguration
    {
        public SerialDeviceType Type { get => SerialDeviceType.Engine; }
        public static EngineConfiguration FromDevice(Engine engine)
        {
            // The engine's Slot is copied as is, so a null slot stays null.
            return new EngineConfiguration(SerialConfigurationType.Mapped, engine.UsbDeviceLocation, engine.ComPort, engine.Slot);
        }
    }
}
