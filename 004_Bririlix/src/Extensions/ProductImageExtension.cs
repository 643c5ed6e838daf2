/*
 * Keeps product images in the local EF database, where each ProductImage row is matched by product
 * code and image type and points by DataFileId to a DataFile row that holds the raw bytes. Every
 * method opens and disposes its own EFDBContext, so calls share only the database and the
 * "VENTURE" logger. GetProductImage finds a row, GetProductImageSource turns a row's bytes into an
 * Avalonia Bitmap, ImportProductImages brings the local store in line with a middleware list plus
 * files on disk, and ImportProductImage adds one image with its bytes. Failures are logged and
 * reported as null or false rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Bririlix.Database;
using Avalonia.Media.Imaging;
using NLog;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using MiddlewareService;

namespace Bririlix.Extensions {
    public static class ProductImageExtension
    {
        private static readonly Logger logger = LogManager.GetLogger("VENTURE");

        /// <summary>
        /// Returns the first image row for the code and type, a row with no data file when none is
        /// stored, or null if loading throws (the exception is logged).
        /// </summary>
        public static ProductImage GetProductImage(string productCode, string imageType)
        {
            ProductImage productImg = null;

            try
            {
                using (EFDBContext db = new EFDBContext())
                {
                    // Include eager-loads the DataFile in the same query, so callers can read
                    // productImg.DataFile after the context is disposed.
                    productImg = db.ProductImages
                                   .Include("DataFile")
                                   .Where(x => x.ImageType == imageType && x.ProductCode == productCode)
                                   .FirstOrDefault();

                    if (productImg == null)
                    {
                        // The placeholder is never added to db, so nothing is saved. It only
                        // carries the requested code and type and a default MimeType of image/png.
                        ProductImage prodImg = new ProductImage();
                        prodImg.ImageType = imageType;
                        prodImg.MimeType = "image/png";
                        prodImg.DataFileId = productImg?.DataFileId;
                        prodImg.DataFile = db.DataFiles.Where(x => x.Id == prodImg.DataFileId).FirstOrDefault();
                        prodImg.ProductCode = productCode;
                        productImg = prodImg;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An exception was thrown while attempting to load product image for product code " + productCode);
            }

            return productImg;
        }

        /// <summary>
        /// Reads the bytes with a fresh query by DataFileId instead of using the DataFile
        /// navigation, so a row from GetProductImage needs no loaded DataFile. A null image returns
        /// null. If no DataFile row matches, reading .Data throws; that is caught and logged, and
        /// null is returned.
        /// </summary>
        public static Bitmap GetProductImageSource(this ProductImage productImage)
        {
            Bitmap bitmap = null;

            if (productImage != null)
            {
                try
                {
                    using (EFDBContext db = new EFDBContext())
                    {
                        using (MemoryStream ms = new MemoryStream(db.DataFiles.Where(x => x.Id == productImage.DataFileId).FirstOrDefault().Data))
                        {
                            // The Bitmap is built while the MemoryStream is still open, and the
                            // stream is disposed when this block exits.
                            bitmap = new Bitmap(ms);
                        }    
                    }
                }
                catch(Exception ex)
                {
                    logger.Error(ex, "An exception was thrown while attempting to load Product Image from product code " + productImage.ProductCode);
                }
            }

            return bitmap;
        }

        /// <summary>
        /// Merges server images into the local store. An empty list does nothing. Each product is
        /// saved on its own, so an exception stops the loop but keeps products already saved.
        /// Returns true when no exception stops it.
        /// </summary>
        public static bool ImportProductImages(List<ProductImageDTO> productImages, string[] dataFiles)
        {
            bool result = false;

            try
            {
                if (productImages.Any())
                {
                    using (EFDBContext db = new EFDBContext())
                    {
                        // An in-memory left anti-join: ToList loads every local image first, so
                        // GroupJoin runs in LINQ to Objects, where anonymous keys compare by
                        // value. Local rows whose (ProductCode, ImageType) has no match get a null
                        // from DefaultIfEmpty and are kept. For example, local {A,front},{B,front}
                        // and import {A,front} give {B,front}.
                        var missingFromImport = db.ProductImages.Include("DataFile").ToList()
                                    .GroupJoin(
                                        productImages,
                                        pi => new { pi.ProductCode, pi.ImageType },
                                        pii => new { pii.ProductCode, pii.ImageType },
                                        (pi, g) => new { pi, g })
                                    .SelectMany(
                                        d => d.g.DefaultIfEmpty(),
                                        (d, g1) => new { d, g1 })
                                    .Where(x => x.g1 == null)
                                    .Select(x => x.d.pi)
                                    .ToList();

                        if (missingFromImport.Any())
                        {
                            // Only images with a loaded DataFile have a file row to delete
                            // alongside them.
                            db.DataFiles.RemoveRange(missingFromImport.Where(x => x.DataFile != null).Select(x => x.DataFile));
                            db.ProductImages.RemoveRange(missingFromImport);
                            // Saved before the loop, so these deletions stay even if a later
                            // product throws.
                            db.SaveChanges();
                        }

                        foreach (var importProduct in productImages)
                        {
                            // Each product is looked up in the database. The SaveChanges at the
                            // end of every pass means a repeated (code, type) later in the list
                            // finds the row saved earlier instead of adding a second one.
                            var productImage = db.ProductImages.Where(p => p.ProductCode == importProduct.ProductCode &&
                                                                           p.ImageType == importProduct.ImageType).FirstOrDefault();

                            if (productImage == null)
                            {
                                // LastUpdated starts at MinValue so that any import timestamp
                                // passes the newer-than check below.
                                productImage = new Database.ProductImage() { ProductCode = importProduct.ProductCode, ImageType = importProduct.ImageType, LastUpdated = DateTime.MinValue };
                                db.ProductImages.Add(productImage);

                            }

                            if (importProduct.LastUpdated == DateTime.MinValue)
                            {
                                // Writes back into the caller's DTO. This makes an undated import
                                // count as newer, so a new row with MinValue still gets its file.
                                importProduct.LastUpdated = DateTime.UtcNow;
                            }

                            // Update files synced to this PC only if there isn't a new one currently on it
                            if (productImage.LastUpdated < importProduct.LastUpdated)
                            {
                                productImage.LastUpdated = importProduct.LastUpdated;

                                if (productImage.MimeType != importProduct.MimeType)
                                {
                                    productImage.MimeType = importProduct.MimeType;
                                }

                                // The first path that contains DataFileGuid as a substring is
                                // used. A null DataFileGuid makes Contains throw, which ends the
                                // whole loop through the outer catch.
                                string file = dataFiles.Where(x => x.Contains(importProduct.DataFileGuid)).FirstOrDefault();

                                if (!String.IsNullOrEmpty(file))
                                {
                                    try
                                    { 
                                        // The new DataFile gets a fresh GUID as its Id, not the
                                        // server's DataFileGuid. The old file row is found through
                                        // the previous DataFileId and removed, and only then is
                                        // the pointer switched.
                                        var dataFile = new DataFile() { Id = Guid.NewGuid().ToString(), Data = File.ReadAllBytes(file) };
                                        db.DataFiles.Add(dataFile);

                                        DataFile rmDataFile = db.DataFiles.Where(f => f.Id == productImage.DataFileId).FirstOrDefault();
                                        if (rmDataFile != null)
                                        {
                                            db.DataFiles.Remove(rmDataFile);
                                        }

                                        productImage.DataFileId = dataFile.Id;
                                    }
                                    catch(Exception ex) 
                                    {
                                        // A failed read is logged here and the loop continues, so
                                        // the row is still saved below with its new LastUpdated
                                        // and MimeType but its old file.
                                        logger.Error(ex, "An unhandled exception has occurred");
                                    }
                                }
                                else
                                {
                                    // LastUpdated has already advanced, so this image is not
                                    // retried by later imports that carry the same timestamp.
                                    logger.Warn("Missing ProductDataFile on middleware server for product code " + productImage.ProductCode);
                                }
                            }
                            else
                            {
                                // Reached when the local LastUpdated is equal to or later than the
                                // import's. Only this log entry happens.
                                logger.Error("Product Image is missing local file to update product code " + productImage.ProductCode);
                            }
                            
                            db.SaveChanges();
                        }
                    }
                }

                // Also reached after caught file-read errors and for an empty list, so true does
                // not mean every file was copied.
                result = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred");
            }

            return result;
        }

        /// <summary>
        /// Adds the row and its DataFile in one SaveChanges, using the caller's dataFileId as the
        /// file's key. There is no check for an existing image with the same code and type. If the
        /// key already exists, SaveChanges throws and false is returned.
        /// </summary>
        public static bool ImportProductImage(string dataFileId, byte[] fileData, string mimeType, string productCode, string imageType)
        {
            bool result = false;

            try
            {
                using (EFDBContext db = new EFDBContext())
                {
                    // Add Image File Reference
                    db.ProductImages.Add(
                        new ProductImage() 
                        { 
                            ImageType = imageType, 
                            MimeType =  mimeType, 
                            DataFileId = dataFileId, 
                            DataFile = new DataFile() { Id = dataFileId, Data = fileData }, 
                            LastUpdated = DateTime.UtcNow, 
                            ProductCode = productCode 
                        }
                    );
                    
                    db.SaveChanges();
                }

                result = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An exception was thrown while attempting to import product image for product code " + productCode);
            }

            return result;
        }
    }
}
