using System.Collections.Generic;

namespace DeviceService.Devices
{
    /// <summary>
    /// Reply of a command as text; the typed results keep the raw reply here too.
    /// </summary>
    public class UCBResponse : iUCBResponse
    {
        public string Response { get; set; }
    }

    public class RevisionResult : UCBResponse
    {
        public string FirmwareRelease { get; set; }
        public string MachineId { get; set; }
    }

    public class StatusResult : UCBResponse
    {
        public bool DoorOpen { get; set; }
        /// <summary>
        /// Currency units.
        /// </summary>
        public decimal Credit { get; set; }
        /// <summary>
        /// Degrees Fahrenheit as text; empty when there is no reading.
        /// </summary>
        public string Temperature { get; set; }
        public HealthStatus HealthStatus { get; set; }
        public MotionSensorStatus MotionSensorStatus { get; set; }
        public bool EventsReady { get; set; }
    }

    public class EventsResult : UCBResponse
    {
        public List<UCBEvent> Events { get; set; } = new List<UCBEvent>();
    }

    public class FundsResult : UCBResponse
    {
        /// <summary>
        /// Cashless (card) part of the credit in currency units.
        /// </summary>
        public decimal Cashless { get; set; }
    }

    public class SellResult : UCBResponse
    {
        public UCBMachineStatus Status { get; set; }
        /// <summary>
        /// Credit left after the vend, in currency units.
        /// </summary>
        public decimal Credit { get; set; }
    }

    public class PriceResult : UCBResponse
    {
        public decimal Amount { get; set; }
    }
}
