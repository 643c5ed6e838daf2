using System;
using System.Globalization;

namespace DeviceService.DataClasses
{
    /// <summary>
    /// Framing and money units of the board's serial protocol (see the command classes for each
    /// command's text): ASCII, a request ends with CR, a reply ends with ETX; money travels as
    /// whole cents.
    /// </summary>
    public static class UcbWire
    {
        public const byte ETX = 0x03;
        public const string CR = "\r";

        public static decimal FromCents(string cents)
        {
            return decimal.Parse(cents, CultureInfo.InvariantCulture) / 100M;
        }

        /// <summary>
        /// Board units from a number the caller formatted in its own culture ("150.00", "200").
        /// </summary>
        public static string ToCents(string amount)
        {
            if (decimal.TryParse(amount, NumberStyles.Number, CultureInfo.CurrentCulture, out var value))
                return ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture);
            return amount;
        }
    }
}
