namespace DeviceService.Devices
{
    public interface iDevice
    {
        /// <summary>
        /// Opens the device; calling it on a started device does nothing.
        /// </summary>
        void Start();
        void Stop();
        /// <summary>
        /// True when the device is open and answers; quick enough for the UI thread.
        /// </summary>
        bool Status();
    }
}
