namespace Bririlix.ViewModels
{
    /// <summary>
    /// How far a price change reaches: one selection, its tray (row) or the whole machine.
    /// </summary>
    public enum SetPriceLevel
    {
        SELECTION,
        TRAY,
        MACHINE
    }
}
