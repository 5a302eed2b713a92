/*
 * Describes a network adapter whose MAC or IP address differs between two snapshots, and gives the
 * old and new values as text so a change list can show them side by side.
 */
using StingrayDeviceManager;
using System;
using System.Text;

namespace StingrayDeviceConfigGui.Models
{
    public record ChangedNetworkAdapterInfo(string Name, EthernetAdapter Previous, EthernetAdapter Current) : IChangedDeviceInfo
    {
        public string FormattedName => $"{Name}\t";

        public bool NewDevice => false;
        /// <summary>
        /// Lists only the fields that differ, one per line. Trim drops the final newline, so if
        /// neither field differs the result is empty. For example, if the MAC differs and the IP is
        /// the same, this gives just "MAC: " followed by the previous MAC.
        /// </summary>
        public string ChangedFrom
        {
            get
            {
                var result = new StringBuilder();

                if (Previous.FormattedMacAddress != Current.FormattedMacAddress)
                {
                    result.AppendLine($"MAC: {Previous.FormattedMacAddress}");
                }

                if (Previous.IpAddress != Current.IpAddress)
                {
                    result.AppendLine($"IP: {Previous.IpAddress}");
                }

                return result.ToString().Trim();
            }
        }

        /// <summary>
        /// Mirrors ChangedFrom field by field using the current values, so both sides have matching
        /// lines in the same order.
        /// </summary>
        public string ChangedTo
        {
            get
            {
                var result = new StringBuilder();

                if (Previous.FormattedMacAddress != Current.FormattedMacAddress)
                {
                    result.AppendLine($"MAC: {Current.FormattedMacAddress}");
                }

                if (Previous.IpAddress != Current.IpAddress)
                {
                    result.AppendLine($"IP: {Current.IpAddress}");
                }

                return result.ToString().Trim();
            }
        }
    }
}
