namespace Bririlix.Database
{
    /// <summary>
    /// One translated text for a key and a culture.
    /// </summary>
    public class Language
    {
        public int Id { get; set; }

        /// <summary>
        /// Together with Code identifies a translated entry; nothing in the mapping makes that pair
        /// unique.
        /// </summary>
        public LanguageEntry Key { get; set; }

        /// <summary>
        /// Stores Word wite %s as place holder for strings.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Description of the value.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Culture Code for which language.
        /// </summary>
        public string Code { get; set; }
    }
}
