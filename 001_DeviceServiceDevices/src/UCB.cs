using System;

namespace DeviceService.Devices
{
    public static class UCB
    {
        /// <summary>
        /// The board's usual serial device.
        /// </summary>
        public const string DEFAULT_PORT = "/dev/ttyUSB0";

        /// <summary>
        /// The board on the port named by the environment variable UCB_PORT (DEFAULT_PORT when unset);
        /// UCB_PORT=mock means no board is configured.
        /// </summary>
        public static iUCB Factory()
        {
            var portName = Environment.GetEnvironmentVariable("UCB_PORT");
            if (string.Equals(portName, "mock", StringComparison.OrdinalIgnoreCase))
                return new MockUCB();
            return new VEUCB(string.IsNullOrEmpty(portName) ? DEFAULT_PORT : portName);
        }
    }
}
