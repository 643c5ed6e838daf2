namespace Bririlix.ViewModels
{
    /// <summary>
    /// The software kind sent in UpdateRequest.softwareType (an int) to the portal's version check.
    /// </summary>
    public static class SoftwareType
    {
        public const int VentureSaleLinux = 0;
    }
}
