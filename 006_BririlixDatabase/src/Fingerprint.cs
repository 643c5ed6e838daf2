using System;

namespace Bririlix.Database
{
    /// <summary>
    /// Stored fingerprint enrolment for an account.
    /// </summary>
    public class Fingerprint
    {
        public int Id { get; set; }

        /// <summary>
        /// Authentication Token
        /// </summary>
        public string TokenData { get; set; }

        /// <summary>
        /// Fingerprint minutiae data
        /// </summary>
        public string FmdData { get; set; }

        /// <summary>
        /// Account scanned
        /// </summary>
        public string AccountId { get; set; }

        /// <summary>
        /// Creation date.
        /// </summary>
        public DateTime Created { get; set; }

        /// <summary>
        /// Track usage to see if everyone is using these.
        /// </summary>
        public DateTime LastAccessed { get; set; }
    }
}
