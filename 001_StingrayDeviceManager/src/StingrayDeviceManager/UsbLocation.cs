/*
 * Identifies a USB device position by root, optional hub, and port numbers.
 */
namespace StingrayDeviceManager;

public record UsbLocation(int Root, int? Hub, int Port);
