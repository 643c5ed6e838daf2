/*
 * Lists the services a request can name.
 */
namespace Bririlix.ViewModels
{
    public enum RequestedService
    {
        IMPORT_POG,
        MANAGE_POG,
        UCB_SETUP,
        SETTINGS,
        SERVICE_MENU,
        /// <summary>
        /// Default enum value is IMPORT_POG (0), not UNKNOWN.
        /// </summary>
        UNKNOWN
    }
}
