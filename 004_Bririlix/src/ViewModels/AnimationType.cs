namespace Bririlix.ViewModels
{
    /// <summary>
    /// The event video to play: CHECK a selection, BURST a purchase, CANCEL a cancelled vend.
    /// </summary>
    public enum AnimationType
    {
        CHECK,
        BURST,
        CANCEL
    }
}
