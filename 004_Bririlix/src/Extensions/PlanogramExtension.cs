/*
 * Reads and rewrites planogram slot rows, where a slot number can have an active row (the live
 * layout) and an inactive row (a pending change). GetPendingSelections pairs active and inactive
 * rows by slot number, and CreateCompare turns each pair into a SelectionModel with product, price
 * text and thumbnail. SavePlanogramChanges copies the pending values onto active rows, then
 * deletes every inactive row and the active rows whose pending row has an empty product code. Most
 * database methods open their own short-lived EFDBContext, log exceptions and return null, empty
 * or partial results instead of throwing. Row and machine numbers come from slot numbers by
 * integer division that depends on UCBMachineMode.
 */
using Avalonia.Media.Imaging;
using DeviceService.Devices;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MiddlewareService;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bririlix.Configuration;
using Bririlix.Database;
using Bririlix.Models;
using Bririlix.Services;
using Bririlix.ViewModels;

namespace Bririlix.Extensions
{
    public static class PlanogramExtension
    {
        private static readonly Logger logger = LogManager.GetLogger("VENTURE");

        /// <summary>
        /// Gets the currently active planogram
        /// </summary>
        /// <returns>The currently active planogram</returns>
        public static List<PlanogramSlot> GetCurrentPlanogram()
        {
            // Stays null if the query throws, so callers must tell a failed read (null) from a
            // planogram with no active slots (empty list).
            List<PlanogramSlot> result = null;

            try
            {
                using EFDBContext dBContext = new();
                // The list is built before the context is disposed, so the returned slots can be
                // used after the using scope ends.
                result = [.. dBContext.PlanogramSlots.Where(p => p.Active)];
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred");
            }

            return result;
        }

        /// <summary>
        /// Gets the pending planogram (if any exists)
        /// </summary>
        /// <returns>The pending planogram if it exists</returns>
        public static List<PlanogramSlot> GetPendingPlanogram()
        {
            List<PlanogramSlot> result = null;

            try
            {
                using EFDBContext dBContext = new();
                // Inactive rows hold the pending planogram; the same slot number may also have an
                // active row.
                result = [.. dBContext.PlanogramSlots.Where(p => !p.Active)];
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred");
            }

            return result;
        }

        /// <summary>
        /// Gets all pending selections for the machine
        /// </summary>
        /// <param name="lngSvc">The language service</param>
        /// <returns>All pending selections</returns>
        public static List<SelectionModel> GetPendingSelections(iLanguageService lngSvc)
        {
            // An empty list means no slots at all; the catch below returns null instead.
            List<SelectionModel> result = [];

            try
            {
                using EFDBContext db = new();

                List<PlanogramSlot> activeSelections = [.. db.PlanogramSlots.Where(x => x.Active)];

                List<PlanogramSlot> pendingSelections = [.. db.PlanogramSlots.Where(x => !x.Active)];

                // Left outer join from active to pending: every active slot yields a pair, with a
                // null pending side when no inactive row shares its slot number. If several
                // inactive rows share a slot, one pair is made per match. Example: active 11,12
                // and pending 12,15 give (11,null) and (12,12).
                List<SelectionModel> pending = [.. (from x in activeSelections
                                                    join y in pendingSelections
                                                    on x.SlotNum equals y.SlotNum into selection
                                                    from y in selection.DefaultIfEmpty()
                                                    select new
                                                    {
                                                        x,
                                                        y
                                                    }).OrderBy(x => x.x.SlotNum).Select(d => new SelectionModel(lngSvc)
                                                    {
                                                        CurrentSelection = d.x,
                                                        PendingSelection = d.y
                                                    })];

                // Reverse join that keeps only pending rows with no active row, i.e. newly added
                // slots. In the example above this adds (null,15). These are appended after the
                // first group, so the whole list is sorted within each group only.
                pending.AddRange([.. (from x in pendingSelections
                                      join y in activeSelections
                                      on x.SlotNum equals y.SlotNum into selection
                                      from y in selection.DefaultIfEmpty()
                                      select new
                                      {
                                          x,
                                          y
                                      }).OrderBy(x => x.x.SlotNum).Select(d => new SelectionModel(lngSvc)
                                      {
                                          CurrentSelection = d.y,
                                          PendingSelection = d.x
                                      }).Where(x => x.CurrentSelection == null)]);

                if (pending.Any())
                {
                    foreach (SelectionModel item in pending)
                    {
                        // CreateCompare builds a fresh model from each pair and reuses this
                        // context for product lookups.
                        result.Add(item.CreateCompare(db, lngSvc));
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An exception was thrown while attempting to get pending POG selections");
                // Callers receive null here, unlike the empty list returned when nothing is
                // pending.
                return null;
            }
        }

        /// <summary>
        /// Creates a comparison for use in Planogram screen for customer view
        /// </summary>
        /// <param name="item">the seleciton model pair item</param>
        /// <param name="db">the database context</param>
        /// <param name="lngSvc">The language service</param>
        /// <returns>The selection model with selection data</returns>
        private static SelectionModel CreateCompare(this SelectionModel item, EFDBContext db, iLanguageService lngSvc)
        {
            if (item != null)
            {
                Product currentProduct = null;
                Product pendingProduct = null;

                // At least one side of the pair is set for the pairs built in
                // GetPendingSelections, and both sides share the slot number, so either side gives
                // it.
                int slotNum = item.CurrentSelection == null ? item.PendingSelection.SlotNum : item.CurrentSelection.SlotNum;

                // Prices come from the ManagePlanogramViewModel resolved from the app container,
                // keyed by the slot number as a string; a missing key gives null.
                PriceResult priceResult = App.Current.IoC.GetService<ManagePlanogramViewModel>().UcbPriceResults.GetValueOrDefault(slotNum.ToString());

                // Each image lookup opens its own database context, separate from the one passed
                // in.
                ProductImage currentImage = item.CurrentSelection?.GetSelectionImage(ImageTypes.Thumbnail.ToString());
                ProductImage pendingImage = item.PendingSelection?.GetSelectionImage(ImageTypes.Thumbnail.ToString());

                if (item.CurrentSelection?.ProductCode != null)
                {
                    currentProduct = db.Products.Where(x => x.Code == item.CurrentSelection.ProductCode).FirstOrDefault();

                    // When no Product row matches but a price is known, a placeholder product is
                    // made. Example: slot 12 with price 1.50 gives code and name "SELECTION 12".
                    // With no price either, the product stays null and the price shows as zero.
                    if (currentProduct == null && priceResult != null)
                    {
                        currentProduct = new Product
                        {
                            Code = $"SELECTION {slotNum}",
                            Name = $"SELECTION {slotNum}",
                            Price = priceResult.Amount,
                            Selection = slotNum.ToString()
                        };
                    }
                }

                // The pending side is resolved by the same rules as the current side, against the
                // same slot price.
                if (item.PendingSelection?.ProductCode != null)
                {
                    pendingProduct = db.Products.Where(x => x.Code == item.PendingSelection.ProductCode).FirstOrDefault();

                    if (pendingProduct == null && priceResult != null)
                    {
                        pendingProduct = new Product
                        {
                            Code = $"SELECTION {slotNum}",
                            Name = $"SELECTION {slotNum}",
                            Price = priceResult.Amount,
                            Selection = slotNum.ToString()
                        };
                    }
                }

                // DataFile is loaded by the Include in GetSelectionImage, so its bytes are
                // readable here after that context is gone.
                Bitmap currentProductImage = currentImage != null ? currentImage.GetProductImageSource(currentImage.DataFile.Data) : null;
                Bitmap pendingProductImage = pendingImage != null ? pendingImage.GetProductImageSource(pendingImage.DataFile.Data) : null;

                // A missing product shows as 0.00, formatted as currency in the current culture.
                decimal currentPrice = currentProduct == null ? 0.00m : currentProduct.Price;
                decimal pendingPrice = pendingProduct == null ? 0.00m : pendingProduct.Price;

                // A product name is shown only when there is no image and that side has a slot, so
                // an empty side shows neither.
                SelectionModel selectionModel = new(lngSvc)
                {
                    CurrentSelection = item.CurrentSelection,
                    CurrentSelectionID = $"SELECTION: {slotNum}",
                    CurrentSelectionPrice = $"PRICE: {currentPrice:c}",
                    CurrentProduct = currentProduct,
                    CurrentProductImage = currentProductImage,
                    CurrentImageAvailable = currentProductImage != null,
                    DisplayCurrentProductName = currentProductImage == null && item.CurrentSelection != null,
                    PendingSelection = item.PendingSelection,
                    PendingSelectionID = $"SELECTION: {slotNum}",
                    PendingSelectionPrice = $"PRICE: {pendingPrice:c}",
                    PendingProduct = pendingProduct,
                    PendingProductImage = pendingProductImage,
                    PendingImageAvailable = pendingProductImage != null,
                    DisplayPendingProductName = pendingProductImage == null && item.PendingSelection != null
                };

                // With no pending row there is nothing to change, so the pair starts as accepted.
                if (item.PendingSelection == null)
                {
                    selectionModel.Accepted = true;
                }

                return selectionModel;
            }
            return null;
        }

        /// <summary>
        /// Saves the changes made to the planogram
        /// This is determined by comparing the two planograms, and may not
        /// necessarily reflect the entire active or pending planogram
        /// </summary>
        /// <param name="modifiedSelections">The selections which were modified (this is determined by comparing the currently-active planogram with the pending planogram)</param>
        public static void SavePlanogramChanges(this List<SelectionModel> modifiedSelections)
        {
            List<PlanogramSlot> activeSlots = [];
            List<PlanogramSlot> emptySlots;

            try
            {
                using EFDBContext db = new();
                // iterate the modified selections/slots
                foreach (SelectionModel item in modifiedSelections)
                {
                    // Only the slot's active row is updated; its pending row is left for the
                    // cleanup below to delete.
                    PlanogramSlot currentSlot = item.CurrentSelection == null ? null : db.PlanogramSlots.Where(x => x.SlotNum == item.CurrentSelection.SlotNum && x.Active).FirstOrDefault();

                    // Only an existing active row is updated here. Setting Active again is
                    // harmless because the query already required it. The product code is copied
                    // even when it is empty; such slots are deleted by the cleanup below.
                    if (currentSlot != null)
                    {
                        currentSlot.Active = true;
                        currentSlot.LastUpdated = DateTime.UtcNow;

                        if (item.PendingSelection != null)
                        {
                            currentSlot.ProductCode = item.PendingSelection.ProductCode;
                            currentSlot.Par = item.PendingSelection.Par;
                            currentSlot.FillDate = DateTime.UtcNow;
                        }
                    }
                    else if (item.PendingSelection != null)
                    {
                        // A pending-only slot gets a new active row copied from the pending one,
                        // while the inactive row itself is left in place.
                        db.PlanogramSlots.Add(new PlanogramSlot
                        {
                            Active = true,
                            Created = DateTime.UtcNow,
                            LastUpdated = DateTime.UtcNow,
                            ProductCode = item.PendingSelection.ProductCode,
                            SlotNum = item.PendingSelection.SlotNum,
                            Par = item.PendingSelection.Par,
                            FillDate = DateTime.UtcNow
                        });
                    }
                }

                // This first save is needed because the cleanup queries below read the database,
                // and rows only added to the context would not be found there.
                db.SaveChanges();

                activeSlots = [];

                // This selects all inactive rows, not just those in modifiedSelections, so every
                // pending row is deleted once the changes are saved.
                emptySlots = [.. db.PlanogramSlots.Where(x => !x.Active).Select(x => x)];

                // An inactive row with an empty product code marks a slot for removal: the active
                // row for that slot number is removed too. Only the first active row per slot is
                // taken.
                foreach (PlanogramSlot slot in emptySlots.Where(x => string.IsNullOrEmpty(x.ProductCode)))
                {
                    PlanogramSlot active = db.PlanogramSlots.Where(x => x.SlotNum == slot.SlotNum && x.Active).FirstOrDefault();

                    if (active != null)
                    {
                        activeSlots.Add(active);
                    }
                }

                if (emptySlots.Any())
                {
                    // Deleting the inactive rows ends the pending planogram.
                    db.PlanogramSlots.RemoveRange(emptySlots);
                }

                if (activeSlots.Any())
                {
                    db.PlanogramSlots.RemoveRange(activeSlots);
                }

                // This second save commits only the deletions; the updates from the first save are
                // already stored if it fails.
                db.SaveChanges();
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the caller gets no signal that saving
                // failed.
                logger.Error(ex, "An exception was thrown while attempting to update planogram slots");
            }
        }

        /// <summary>
        /// Gets the selection image from the database
        /// </summary>
        /// <param name="selection">The selection (Planogram slot)</param>
        /// <param name="imageType">The image type</param>
        /// <returns>The product image for the product code/slot #</returns>
        private static ProductImage GetSelectionImage(this PlanogramSlot selection, string imageType)
        {
            // A null slot gives no image without opening a context.
            if (selection != null)
            {
                try
                {
                    using EFDBContext db = new();

                    // Takes the first image matching both the type and the slot's product code.
                    // The Include loads DataFile so callers can read its bytes after this context
                    // is disposed.
                    return db.ProductImages.Include("DataFile").Where(x => x.ImageType == imageType && x.ProductCode == selection.ProductCode).FirstOrDefault();
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "An exception was thrown while attempting to load the product image for product code: " + selection.ProductCode);
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the total image in bytes for a <see cref="ProductImage"/> record
        /// </summary>
        /// <param name="productImage">The product image</param>
        /// <returns>The <see cref="Bitmap"/> image</returns>
        private static Bitmap GetProductImageSource(this ProductImage productImage, byte[] bytes)
        {
            // productImage is only checked for null and used in the log message; the picture is
            // decoded from the bytes argument.
            if (productImage != null)
            {
                try
                {
                    using MemoryStream theStream = new(bytes);
                    return new Bitmap(theStream);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "An exception was thrown while attempting to load the thumbnail image for Product Code: " + productImage.ProductCode);
                    // Bytes that cannot be decoded give a null bitmap, which callers show as a
                    // missing image.
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the selections from the <see cref="PlanogramSlot"/> table
        /// </summary>
        /// <param name="planogramSlots">The planogram slots</param>
        /// <param name="languageService">The language service implementationDataAccess layer</param>
        /// <param name="mode">The UCB machine mode</param>
        /// <returns>The selection models for the planogram slots</returns>
        public static List<SelectionModel> GetSelections(List<PlanogramSlot> planogramSlots, iLanguageService languageService, UCBMachineMode mode)
        {
            // On an exception part way through, the selections added so far are still returned.
            List<SelectionModel> selections = [];

            try
            {
                using EFDBContext db = new();

                if (planogramSlots.Any())
                {
                    // Ordered by row and then by slot number. Example in a mode other than
                    // LIGHTNING_REDBIRD: slots 21, 13, 12 have rows 2, 1, 1, giving 12, 13, 21.
                    foreach (PlanogramSlot item in planogramSlots.OrderBy(x => GetRow(x.SlotNum, mode)).ThenBy(x => x.SlotNum))
                    {
                        // Each product lookup opens its own context.
                        Product product = GetProductFromCode(item.ProductCode);
                        Bitmap thumbnail = ProductImageExtension.GetProductImageSource(ProductImageExtension.GetProductImage(item.ProductCode, ImageTypes.Thumbnail.ToString()));

                        SelectionModel model = new(languageService)
                        {
                            CurrentSelection = item
                        };

                        model.CurrentSelectionID = string.Format("Selection: {0}", item.SlotNum);

                        // With no product the null argument formats as empty text, giving "Price:
                        // " rather than a zero amount.
                        model.CurrentSelectionPrice = string.Format("Price: {0:c}", product?.Price);

                        model.CurrentProduct = product;

                        model.CurrentProductImage = thumbnail;

                        model.CurrentImageAvailable = thumbnail != null;

                        // Unlike CreateCompare, the name is shown whenever the thumbnail is
                        // missing.
                        model.DisplayCurrentProductName = thumbnail == null;

                        selections.Add(model);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An exception was thrown while attempting to load current selections for planogram");
            }

            return selections;
        }

        /// <summary>
        /// Gets the product for the product code from the database
        /// </summary>
        /// <param name="code">The product code</param>
        /// <returns>The product</returns>
        public static Product GetProductFromCode(string code)
        {
            // Null is returned both when no product has the code and when the query throws.
            Product product = null;
            try
            {
                using EFDBContext db = new();
                product = db.Products.Where(x => x.Code == code).FirstOrDefault();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An exception was thrown while attempting to get a product from product code " + code);
            }

            return product;
        }

        /// <summary>
        /// Gets the positions in the planogram for the specified product code
        /// </summary>
        /// <param name="productCode">The product code/barcode of the product being looked up</param>
        /// <returns>The positions in the planogram</returns>
        public static List<int> GetProductPlanogram(string productCode)
        {
            List<int> pog = null;

            try
            {
                using EFDBContext db = new();
                // Active and pending rows both match, so a slot in both planograms appears twice.
                // Null is returned on error.
                pog = [.. db.PlanogramSlots.Where(p => p.ProductCode == productCode).Select(p => p.SlotNum)];
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred");
            }

            return pog;
        }

        /// <summary>
        /// Gets the machine number for the <see cref="PlanogramSlotDTO"/> based on the UCB machine mode
        /// </summary>
        /// <param name="planogramSlot">The planogram slot</param>
        /// <param name="mode">The UCB machine mode</param>
        /// <returns>The machine number</returns>
        public static int GetMachine(this PlanogramSlotDTO planogramSlot, UCBMachineMode mode)
        {
            // LIGHTNING_REDBIRD always counts as machine 1; other modes use the hundreds: slot 312
            // gives machine 3.
            return mode == UCBMachineMode.LIGHTNING_REDBIRD ? 1 : planogramSlot.SlotNum / 100;
        }

        /// <summary>
        /// Gets the row number for the specified slot number
        /// </summary>
        /// <param name="slotNum">The slot number</param>
        /// <param name="mode">The UCB machine mode</param>
        /// <returns>The slot row number</returns>
        public static int GetRow(this int slotNum, UCBMachineMode mode)
        {
            // Example for slot 312: row 3 in LIGHTNING_REDBIRD, row 31 otherwise. The second keeps
            // the machine digit, so rows on different machines stay distinct.
            return mode == UCBMachineMode.LIGHTNING_REDBIRD ? slotNum / 100 : slotNum / 10;
        }

        /// <summary>
        /// Get the distinct rows from the selections passed into the function
        /// </summary>
        /// <param name="selections">The selections/planogram slots</param>
        /// <param name="mode">The UCB machine mode</param>
        /// <returns>A collection of distinct row numbers</returns>
        public static List<int> GetRows(List<PlanogramSlot> selections, UCBMachineMode mode)
        {
            List<int> rows = [];

            try
            {
                if (mode == UCBMachineMode.LIGHTNING_REDBIRD)
                {
                    // The same division as GetRow, made distinct and sorted ascending. Example in
                    // LIGHTNING_REDBIRD: slots 112, 118, 305 give rows 1 and 3.
                    rows = [.. selections.Select(x => x.SlotNum / 100).Distinct().OrderBy(x => x)];
                }
                else
                {
                    // Example in other modes: slots 11, 12, 25 give rows 1 and 2.
                    rows = [.. selections.Select(x => x.SlotNum / 10).Distinct().OrderBy(x => x)];
                }
            }
            catch (Exception ex)
            {
                // A null list throws here and is logged, so the caller receives an empty list.
                logger.Error(ex, "An exception was thrown while attempting to lookup planogram rows");
            }

            return rows;
        }

        /// <summary>
        /// Takes a plain slot number and applies the same rule as the PlanogramSlotDTO overload
        /// above.
        /// </summary>
        public static int GetMachine(int slotNum, UCBMachineMode mode)
        {
            return mode == UCBMachineMode.LIGHTNING_REDBIRD ? 1 : slotNum / 100;
        }
    }
}
