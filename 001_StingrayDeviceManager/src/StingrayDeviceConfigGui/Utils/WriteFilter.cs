using System.Management;

namespace StingrayDeviceConfigGui.Utils
{
    /// <summary>
    /// Windows' Unified Write Filter (UWF), which keeps the console's disk locked, through WMI.
    /// Where UWF is not installed its WMI namespace is missing: not enabled, and disabling fails.
    /// </summary>
    public static class WriteFilter
    {
        private const string Scope = @"root\StandardCimv2\embedded";

        public static bool IsUWFCurrentlyEnabled()
        {
            try
            {
                return new ManagementObjectSearcher(Scope, "SELECT CurrentEnabled FROM UWF_Filter").Get()
                    .OfType<ManagementObject>().Any(filter => filter["CurrentEnabled"] is true);
            }
            catch (ManagementException)
            {
                return false;
            }
        }

        /// <summary>
        /// Turns the filter off from the next restart on.
        /// </summary>
        /// <returns><b>true</b> if the filter's Disable method succeeded (ReturnValue 0)</returns>
        public static bool DisableUWF()
        {
            try
            {
                var filter = new ManagementObjectSearcher(Scope, "SELECT * FROM UWF_Filter").Get().OfType<ManagementObject>().FirstOrDefault();
                return filter != null && Convert.ToUInt32(filter.InvokeMethod("Disable", null)) == 0;
            }
            catch (ManagementException)
            {
                return false;
            }
        }
    }
}
