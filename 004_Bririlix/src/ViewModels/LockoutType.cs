namespace Bririlix.ViewModels
{
    /// <summary>
    /// What a lockout applies to. MACHINE must stay 0 (Lockout's description tests the value).
    /// </summary>
    public enum LockoutType
    {
        MACHINE = 0,
        SELECTIONS = 1
    }

    /// <summary>
    /// The UCB's lockout day number: 0-8 are days, 99 is no day.
    /// </summary>
    public enum LockoutDay
    {
        SUNDAYS = 0,
        MONDAYS = 1,
        TUESDAYS = 2,
        WEDNESDAYS = 3,
        THURSDAYS = 4,
        FRIDAYS = 5,
        SATURDAYS = 6,
        WEEKDAYS = 7,
        EVERYDAY = 8,
        NONE = 99
    }
}
