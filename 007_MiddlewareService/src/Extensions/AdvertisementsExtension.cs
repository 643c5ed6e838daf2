/*
 * Keeps a local store of advertisement data files in step with the advertisements received.
 * PromosMissingDataFiles lists the data file GUIDs of advertisements that have no local row yet.
 * ImportDataFile adds a row for a GUID only when none exists, so a caller can fetch the missing
 * files and import each one. Both methods match rows by the GUID's default string form.
 */
using Microsoft.EntityFrameworkCore;
using MiddlewareService;
using System;
using System.Collections.Generic;
using System.Linq;
using Bririlix.Database;

namespace Bririlix.Extensions
{
    public static class AdvertisementsExtension
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetLogger("VENTURE");

        /// <summary>
        /// Returns null, not an empty list, when an exception is caught.
        /// </summary>
        public static List<Guid> PromosMissingDataFiles(List<AdvertisementDTO> ads)
        {
            List<Guid>? guids = null;
            try
            {
                using(var _context = new EFDBContext())
                {
                    // ads is an in-memory list, so this GroupJoin runs in memory over every
                    // DataFiles row. The left join keeps ads with no match, and df is null for
                    // those. Two ads that share a missing GUID put it in the result twice.
                    guids = ads.GroupJoin(_context.DataFiles, p => p.DataFileGuid.ToString(), df => df.Id, (p, g) => new { p, g })
                    .SelectMany(d => d.g.DefaultIfEmpty(), (d, df) => new { d, df })
                    .Where(d => d.df == null)
                    .Select(d => d.d.p.DataFileGuid)
                    .ToList();
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception has occurred");
			}
            return guids!;
        }

        /// <summary>
        /// Wraps the raw bytes in a DataFileDTO and hands it to the overload below.
        /// </summary>
        public static bool ImportDataFile(Guid guid, byte[] data)
        {
            var datafile = new DataFileDTO()
            {
                DataFileGuid = guid,
                Data = data,
            };
            return ImportDataFile(datafile);
        }

        // Always add new datafiles, no updates to data files!!!
        public static bool ImportDataFile(DataFileDTO datafile)
        {
            bool ret = false;
            try
            {
				Bririlix.Database.DataFile? localdatafile;
				using(var _context = new EFDBContext())
				{
                    // Id is compared with the GUID's ToString text, the same form used when a row
                    // is inserted, so a GUID imported here is found again.
                    localdatafile = _context.DataFiles.Where(df => df.Id == datafile.DataFileGuid.ToString())
                            .FirstOrDefault();
                    // An existing row is left untouched and the method returns false. True means a
                    // new row was saved.
                    if(localdatafile == null)
                    {
                        localdatafile = new Bririlix.Database.DataFile()
                        {
                            Data = datafile.Data,
                            Id = datafile.DataFileGuid.ToString(),
                            Created = DateTime.Now,
                            LastAccessed = DateTime.Now
                        };
                        _context.DataFiles.Add(localdatafile);
                        _context.SaveChanges();
                        ret = true;
                    }
				}
			}
            catch (Exception e)
            {
                // Any failure, including one in SaveChanges, is logged and gives false.
                logger.Error(e, "An unhandled exception has occurred");
            }            
            return ret;
        }

    }
}
