/*
 * Pairs a culture code string such as "fr-FR" with a LanguageType value, for exactly three
 * languages. The constructor is private, so the static ENGLISH, FRENCH and SPANISH properties are
 * the only source of instances. Each read of those properties builds a new object, so compare
 * instances by ISO639Code rather than by reference. GetLanguage maps a code string back to one of
 * them.
 */
using Bririlix.Configuration;
using Bririlix.Database;

namespace Bririlix.Services
{
    /// <summary>
    /// Class representing a supplied iso639 language encoded string
    /// </summary>
    public class ISOLanguage
    {
        public  string ISO639Code { get; private set; }
        public LanguageType LanguageType { get; private set; }
        private ISOLanguage(string code, LanguageType languageType)
        {
            ISO639Code = code;
            LanguageType = languageType;
        }

        /// <summary>
        /// english
        /// </summary>
        public static ISOLanguage ENGLISH
        {
            get
            {
                return new ISOLanguage("en-US", LanguageType.ENGLISH);
                
            }
        }

        /// <summary>
        /// french
        /// </summary>
        public static ISOLanguage FRENCH
        {
            get
            {
                return new ISOLanguage("fr-FR", LanguageType.FRENCH);
            }
        }

        /// <summary>
        /// spanish
        /// </summary>
        public static ISOLanguage SPANISH
        {
            get
            {
                return new ISOLanguage("es-ES", LanguageType.SPANISH);
            }
        }

        /// <summary>
        /// Matching uses ordinal, case-sensitive string equality, and anything unmatched, null or
        /// empty falls back to English: "fr-FR" gives FRENCH, while "fr-fr" or "de-DE" gives
        /// ENGLISH.
        /// </summary>
        public static ISOLanguage GetLanguage(string code)
        {
            ISOLanguage selected = ENGLISH;
            if (!string.IsNullOrEmpty(code))
            {
                if (code == ENGLISH.ISO639Code)
                    selected = ENGLISH;
                else if (code == FRENCH.ISO639Code)
                    selected = FRENCH;
                else if (code == SPANISH.ISO639Code)
                    selected = SPANISH;
            }

            return selected;
        }

        public override string ToString() => ISO639Code;
    }
}
