namespace UCBMonitorService;

/// <summary>
/// Class: UCB Versions
/// </summary>
public class UCBVersions
{
    public string? Version { get; set; }

    public string? SimulatorVersion { get; set; }
}
