using Microsoft.Win32;
using StingrayDeviceManager;

namespace StingrayDeviceConfigGui.Utils
{
    public static class ShutdownManager
    {
        private const string SuppressShutdownMessageValueName = "SuppressShutdownMessage";

        /// <summary>
        /// Marks the coming restart as intended, so that the console does not show its shutdown
        /// message for it.
        /// </summary>
        public static void SuppressShutdownMessage()
        {
            using var key = Registry.LocalMachine.CreateSubKey(Constants.RegistryKeyPath);
            key.SetValue(SuppressShutdownMessageValueName, 1, RegistryValueKind.DWord);
        }
    }
}
