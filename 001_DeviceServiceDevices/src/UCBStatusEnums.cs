namespace DeviceService.Devices
{
    /// <summary>
    /// Refrigeration health control as the board reports it in its status.
    /// </summary>
    public enum HealthStatus
    {
        OK,
        DOOR,
        FAIL,
        DISABLED,
        NOT_SUPPORTED,
        UNKNOWN
    }

    public enum MotionSensorStatus
    {
        ENABLED,
        DISABLED,
        NOT_SUPPORTED,
        UNKNOWN
    }
}
