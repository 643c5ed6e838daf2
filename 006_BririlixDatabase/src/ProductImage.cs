/*
 * Image for a ProductCode whose bytes sit in a DataFile reached through DataFileId, with an
 * MD5Hash kept alongside.
 */
using System;

namespace Bririlix.Database
{
    public class ProductImage
    {
        public int Id { get; set; }

        public string ProductCode { get; set; }

        public string MimeType { get; set; }

        public string DataFileId { get; set; }

        public DataFile DataFile { get; set; }

        public string ImageType { get; set; }

        public DateTime LastUpdated { get; set; }

        public string MD5Hash { get; set; }
    }
}
