namespace Bririlix.Extensions
{
    /// <summary>
    /// Stored as its number in Message.MessageType.
    /// </summary>
    public enum MessageTypes
    {
        ALERT = 0,
        RECEIPTEMAIL = 1,
        RECEIPTSMS = 2
    }
}
