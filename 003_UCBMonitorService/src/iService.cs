namespace UCBMonitorService
{
    /// <summary>
    /// Start and Stop contract for a background service.
    /// </summary>
    public interface iService
    {
        /// <summary>
        /// Method: Start the UCB Monitoring Service
        /// </summary>
        public void Start();

        /// <summary>
        /// Method: Stop the UCB Monitoring Service
        /// </summary>
        public void Stop();
    }
}
