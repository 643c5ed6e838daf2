/*
 * Turns board events into display text: the enum name of the raw code becomes spaced title-case
 * words. Selection and money events also get a parameter, money events found by words inside their
 * enum names and selection events by a fixed list.
 */
using System;
using System.Globalization;
using System.Linq;

namespace DeviceService.Devices
{
    /// <summary>
    /// Readable text and parameter of board events for the events screen.
    /// </summary>
    public static class EventLookup
    {
        private static readonly UCBEventTypes[] SelectionEvents =
        {
            UCBEventTypes.EVENT_SELECTION_START, UCBEventTypes.EVENT_SELECTION_OK, UCBEventTypes.EVENT_SELECTION_FAILED,
            UCBEventTypes.EVENT_SELECTION_WIN, UCBEventTypes.EVENT_SELECTION_UNAVAIL, UCBEventTypes.EVENT_SELECTION_ON_WAIT,
            UCBEventTypes.EVENT_REMOTE_PRICE_CHANGE
        };

        private static readonly string[] MoneyWords = { "_COIN_", "_BILL_", "_CARD_", "_TOKEN_", "_ESCROW", "_ASK_CHANGE" };

        /// <summary>
        /// e.g. EVENT_COIN_IN_TUBE gives "Coin In Tube".
        /// </summary>
        public static string GetReadableText(UCBEvent ev, int eventId)
        {
            // The raw code is checked rather than ev.Event, so a code outside the enum gets a
            // fallback label.
            if (!Enum.IsDefined(typeof(UCBEventTypes), eventId))
                return "Unknown Event " + eventId;
            // Skip(1) drops the leading EVENT word, e.g. EVENT_SELECTION_OK gives Selection Ok.
            var words = ((UCBEventTypes)eventId).ToString().Split('_').Skip(1).Select(w => w.Substring(0, 1) + w.Substring(1).ToLowerInvariant());
            return string.Join(" ", words);
        }

        public static bool HasParameter(UCBEvent ev)
        {
            return IsSelection(ev) || IsMoney(ev);
        }

        /// <summary>
        /// A money amount as currency, a selection as its number.
        /// </summary>
        public static string GetParameter(UCBEvent ev)
        {
            // Cents to currency in the current culture, e.g. 125 shows as 1.25 with the local
            // symbol.
            if (IsMoney(ev))
                return (ev.Parameter / 100M).ToString("c");
            return ev.Parameter.ToString(CultureInfo.InvariantCulture);
        }

        private static bool IsSelection(UCBEvent ev) => SelectionEvents.Contains(ev.Event);

        /// <summary>
        /// Substring match on the enum name, so any type whose name holds one of the words counts
        /// as money.
        /// </summary>
        private static bool IsMoney(UCBEvent ev) => MoneyWords.Any(w => ev.Event.ToString().Contains(w));
    }
}
