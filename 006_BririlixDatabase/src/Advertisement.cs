/*
 * Holds one advertisement with its title, text, optional start and end dates, display flags and
 * view count, while its content lives in a DataFile that EFDBContext links through DataFileGuid.
 */
using System;

namespace Bririlix.Database
{
    public class Advertisement
    {
        public int Id { get; set; }

        public AdvertisementTypes AdvertisementType { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public bool ScreenSaver { get; set; }

        public bool HomeScreen { get; set; }

        public bool FullScreen { get; set; }

        public bool ShowTitle { get; set; }

        public DateTime LastUpdatedUtc { get; set; }

        public int NumberOfViews { get; set; } = 0;

        /// <summary>
        /// Key of the linked DataFile row; EFDBContext uses it as the foreign key for DataFile.
        /// </summary>
        public string DataFileGuid { get; set; }

        public int ProductId { get; set; }

        public string MD5Hash { get; set; }

        public DataFile DataFile { get; set; }
    }
}
