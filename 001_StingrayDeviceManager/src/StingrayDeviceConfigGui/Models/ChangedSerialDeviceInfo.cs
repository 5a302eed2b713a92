/*
 * Describes one serial device whose configuration changed, rendering the old and new values as
 * text. ChangedFrom and ChangedTo run the same checks in the same order (port first, then slot) so
 * their parts line up.
 */
using System.Text;
using StingrayDeviceManager;

namespace StingrayDeviceConfigGui.Models;

public record ChangedSerialDeviceInfo(string Name, ISerialDeviceConfiguration Previous,
    ISerialDeviceConfiguration Current) : IChangedDeviceInfo
{
	public string FormattedName => $"{Name}\t";

	/// <summary>
	/// True whenever the previous configuration is of any type other than Saved.
	/// </summary>
	public bool NewDevice => Previous.ConfigurationType != SerialConfigurationType.Saved;

	public string ChangedFrom
	{
		get
		{
			var ret = new StringBuilder();
			if (Previous.ComPort != Current.ComPort)
			{
				ret.Append(Previous.ComPort);
			}
			// The slot is compared only when both sides are engine configurations; if nothing
			// differs, the result is an empty string.
			if (Previous is EngineConfiguration previousAsEngine && Current is EngineConfiguration currentAsEngine)
			{
				if (previousAsEngine.Slot != currentAsEngine.Slot)
				{
					// A comma goes in only after port text, giving e.g. "COM3, Slot 2".
					if (ret.Length > 0)
					{
						ret.Append(", ");
					}
					if (previousAsEngine.Slot is null)
					{
						ret.Append("No Slot");
					}
					else
					{
						ret.Append($"Slot {previousAsEngine.Slot}");
					}
				}
			}
			return ret.ToString();
		}
	}

	public string ChangedTo
	{
		get
		{
			var ret = new StringBuilder();
			if (Previous.ComPort != Current.ComPort)
			{
				ret.Append(Current.ComPort);
			}
			if (Previous is EngineConfiguration previousAsEngine && Current is EngineConfiguration currentAsEngine)
			{
				if (previousAsEngine.Slot != currentAsEngine.Slot)
				{
					if (ret.Length > 0)
					{
						ret.Append(", ");
					}
					// A null slot is shown as "No Slot" rather than as empty text.
					if (currentAsEngine.Slot is null)
					{
						ret.Append("No Slot");
					}
					else
					{
						ret.Append($"Slot {currentAsEngine.Slot}");
					}
				}
			}
			return ret.ToString();
		}
	}
}
