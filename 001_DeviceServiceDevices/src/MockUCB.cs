namespace DeviceService.Devices
{
    /// <summary>
    /// The device used when no board is configured: it opens nothing and answers no command, so
    /// every command ends as a timeout.
    /// </summary>
    public class MockUCB : iUCB
    {
        public bool Available => false;

        public void Start() { }

        public void Stop() { }

        /// <summary>
        /// True so the monitor starts and marks the board as not connected.
        /// </summary>
        public bool Status() => true;

        public iUCBResponse SubmitCommand(iUCBCommand command)
        {
            command.Completed = false;
            command.TimedOut = true;
            return command.GetResult();
        }
    }
}
