namespace Bririlix.ViewModels
{
    /// <summary>
    /// A button whose caption is the member name.
    /// </summary>
    public enum DialogButtonType
    {
        OK,
        CANCEL,
        RETRY
    }

    public enum DialogResult
    {
        YES
    }
}
