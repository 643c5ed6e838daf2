using System;

namespace MiddlewareService.Models
{
    /// <summary>
    /// What the kiosk reports about itself with each heartbeat.
    /// </summary>
    public class HeartbeatDTO
    {
        public string Name { get; set; }
        public string MacAddress { get; set; }
        public bool UCBAvailable { get; set; }
        public string UCBRevision { get; set; }
        public DateTime UCBLastGoodRead { get; set; }
        public bool DoorOpen { get; set; }
    }
}
