/*
 * Describes one changed device: name forms, whether it is new, and its old and new values.
 */
namespace StingrayDeviceConfigGui.Models;

public interface IChangedDeviceInfo
{
    string FormattedName { get; }
    string Name { get; }
    bool NewDevice { get; }
    string ChangedFrom { get; }
    string ChangedTo { get; }
}
