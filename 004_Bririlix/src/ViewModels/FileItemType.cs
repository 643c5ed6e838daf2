/*
 * NOT_SUPPORTED is 0, the enum's default value; IMAGE and MOVIE follow.
 */
namespace Bririlix.ViewModels
{
    public enum FileItemType
    {
        NOT_SUPPORTED,
        IMAGE,
        MOVIE
    }
}
