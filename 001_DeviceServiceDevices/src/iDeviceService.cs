using System.Threading.Tasks;
using DeviceService.Devices;

namespace DeviceService
{
    /// <summary>
    /// Registry of the machine's devices plus the host facts the kiosk shows (network, runtime, memory).
    /// </summary>
    public interface iDeviceService
    {
        void AddDevice(iDevice device);
        T GetDevice<T>() where T : iDevice;
        void StartAll();
        void StopAll();
        string GetMacAddress();
        /// <summary>
        /// false: the local IPv4 address; true: the public (WAN) address. Completes with "Unavailable"
        /// rather than faulting.
        /// </summary>
        Task<string> GetIPAddress(bool wan);
        string GetTeamViewerId();
        string GetRuntimeVersion();
        /// <summary>
        /// true: free memory as a bare number of MB; false: display text such as "1234 MB".
        /// </summary>
        string GetFreeMemory(bool numberOnly);
    }
}
