/*
 * Returns the last count characters of a string, or an empty string when the value is null or
 * empty or is not longer than count.
 */
using System;
using NLog;

namespace Bririlix.Extensions {
    public static class StringExtension
    {
        private static readonly Logger logger = LogManager.GetLogger("VENTURE");
        private static string response;
        public static string GetTrailingCharacters(this string value, int count)
        {
            response = String.Empty;

            if (!String.IsNullOrEmpty(value))
            {
                // The check is strictly longer: "abcd" with count 4 gives "", while count 2 gives
                // "cd".
                if (value.Length > count)
                {
                    response = value.Substring(value.Length - count);
                }
            }

            return response;
        }
    }
}
