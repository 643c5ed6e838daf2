/*
 * An enum of three choices, IMPORT, EXPORT and CANCEL, numbered 0 to 2.
 */
namespace Bririlix.Models
{
    public enum ImportExportOperation
    {
        IMPORT,
        EXPORT,
        CANCEL
    }
}
