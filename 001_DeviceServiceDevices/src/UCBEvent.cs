using System;

namespace DeviceService.Devices
{
    /// <summary>
    /// One entry of the board's event buffer.
    /// </summary>
    public class UCBEvent
    {
        public UCBEventTypes Event { get; set; }

        /// <summary>
        /// Money events: the amount in cents; selection events: the selection number.
        /// </summary>
        public int Parameter { get; set; }

        public DateTime Occurance { get; set; }
    }
}
