-- Initial schema (PRAGMA user_version 0 -> 1), the tables EFDBContext maps.
-- EFDBContext.RunInitializer splits this file on every semicolon, so none may appear in a
-- comment or a string. No BEGIN/COMMIT: the runner's connection is pooled.
CREATE TABLE IF NOT EXISTS "DataFiles" (
    "Id" TEXT NOT NULL CONSTRAINT "PK_DataFiles" PRIMARY KEY,
    "Data" BLOB NULL,
    "LastAccessed" TEXT NOT NULL,
    "Created" TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS "Advertisements" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Advertisements" PRIMARY KEY AUTOINCREMENT,
    "AdvertisementType" INTEGER NOT NULL,
    "Title" TEXT NULL,
    "Description" TEXT NULL,
    "StartDate" TEXT NULL,
    "EndDate" TEXT NULL,
    "ScreenSaver" INTEGER NOT NULL,
    "HomeScreen" INTEGER NOT NULL,
    "FullScreen" INTEGER NOT NULL,
    "ShowTitle" INTEGER NOT NULL,
    "LastUpdatedUtc" TEXT NOT NULL,
    "NumberOfViews" INTEGER NOT NULL,
    "DataFileGuid" TEXT NULL,
    "ProductId" INTEGER NOT NULL,
    "MD5Hash" TEXT NULL,
    CONSTRAINT "FK_Advertisements_DataFiles_DataFileGuid" FOREIGN KEY ("DataFileGuid") REFERENCES "DataFiles" ("Id")
);

CREATE TABLE IF NOT EXISTS "Badges" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Badges" PRIMARY KEY AUTOINCREMENT,
    "BadgeNum" TEXT NULL,
    "VendLimit" INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS "Balances" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Balances" PRIMARY KEY AUTOINCREMENT,
    "Amount" TEXT NOT NULL,
    "Hash" TEXT NULL,
    "AccountId" TEXT NULL,
    "Attributes" TEXT NULL,
    "LastUpdated" TEXT NOT NULL,
    "Created" TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS "Bills" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Bills" PRIMARY KEY AUTOINCREMENT,
    "AcceptedDate" TEXT NOT NULL,
    "TransactionId" TEXT NULL,
    "Denomination" TEXT NOT NULL,
    "CollectionDate" TEXT NULL,
    "ProcessedDate" TEXT NULL
);

CREATE TABLE IF NOT EXISTS "Displayograms" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Displayograms" PRIMARY KEY AUTOINCREMENT,
    "Days" TEXT NULL,
    "Default" INTEGER NOT NULL,
    "StartTime" TEXT NOT NULL,
    "EndTime" TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS "DisplayogramSelections" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_DisplayogramSelections" PRIMARY KEY AUTOINCREMENT,
    "DisplayogramId" INTEGER NOT NULL,
    "AlternateName" TEXT NULL,
    "ProductCode" TEXT NULL,
    "Row" INTEGER NOT NULL,
    "Position" INTEGER NOT NULL,
    CONSTRAINT "FK_DisplayogramSelections_Displayograms_DisplayogramId" FOREIGN KEY ("DisplayogramId") REFERENCES "Displayograms" ("Id") ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS "Fingerprints" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Fingerprints" PRIMARY KEY AUTOINCREMENT,
    "TokenData" TEXT NULL,
    "FmdData" TEXT NULL,
    "AccountId" TEXT NULL,
    "Created" TEXT NOT NULL,
    "LastAccessed" TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS "Languages" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Languages" PRIMARY KEY AUTOINCREMENT,
    "Key" INTEGER NOT NULL,
    "Value" TEXT NULL,
    "Description" TEXT NULL,
    "Code" TEXT NULL
);

CREATE TABLE IF NOT EXISTS "Messages" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Messages" PRIMARY KEY AUTOINCREMENT,
    "MessageTime" TEXT NOT NULL,
    "MessageType" INTEGER NOT NULL,
    "Receipient" TEXT NULL,
    "Subject" TEXT NULL,
    "Body" TEXT NULL,
    "Attachments" TEXT NULL,
    "Sale" TEXT NULL,
    "ProcessedDate" TEXT NULL
);

CREATE TABLE IF NOT EXISTS "PlanogramSlots" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_PlanogramSlots" PRIMARY KEY AUTOINCREMENT,
    "SlotNum" INTEGER NOT NULL,
    "ProductCode" TEXT NULL,
    "Active" INTEGER NOT NULL,
    "Par" INTEGER NOT NULL,
    "FillDate" TEXT NOT NULL,
    "Created" TEXT NOT NULL,
    "LastUpdated" TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS "Products" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Products" PRIMARY KEY AUTOINCREMENT,
    "Code" TEXT NULL,
    "Name" TEXT NULL,
    "Selection" TEXT NULL,
    "Price" TEXT NOT NULL,
    "TaxID1" TEXT NULL,
    "TaxName1" TEXT NULL,
    "Tax1" TEXT NOT NULL,
    "TaxRate1" TEXT NOT NULL,
    "TaxID2" TEXT NULL,
    "TaxName2" TEXT NULL,
    "Tax2" TEXT NOT NULL,
    "TaxRate2" TEXT NOT NULL,
    "TaxID3" TEXT NULL,
    "TaxName3" TEXT NULL,
    "Tax3" TEXT NOT NULL,
    "TaxRate3" TEXT NOT NULL,
    "TaxID4" TEXT NULL,
    "TaxName4" TEXT NULL,
    "Tax4" TEXT NOT NULL,
    "TaxRate4" TEXT NOT NULL,
    "Deposit" TEXT NOT NULL,
    "Fee" TEXT NOT NULL,
    "Discount" TEXT NOT NULL,
    "Area" TEXT NULL,
    "CategoryCode" TEXT NULL,
    "Category" TEXT NULL,
    "Barcodes" TEXT NULL,
    "HotButton" TEXT NULL,
    "TempLock" INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS "ProductImages" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_ProductImages" PRIMARY KEY AUTOINCREMENT,
    "ProductCode" TEXT NULL,
    "MimeType" TEXT NULL,
    "DataFileId" TEXT NULL,
    "ImageType" TEXT NULL,
    "LastUpdated" TEXT NOT NULL,
    "MD5Hash" TEXT NULL,
    CONSTRAINT "FK_ProductImages_DataFiles_DataFileId" FOREIGN KEY ("DataFileId") REFERENCES "DataFiles" ("Id")
);

CREATE TABLE IF NOT EXISTS "Reloads" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Reloads" PRIMARY KEY AUTOINCREMENT,
    "TransactionId" TEXT NULL,
    "TransactionDate" TEXT NOT NULL,
    "ReloadAmount" TEXT NOT NULL,
    "PaymentTypeId" INTEGER NOT NULL,
    "PaymentTransactionId" TEXT NULL,
    "ProcessedDate" TEXT NULL
);

CREATE TABLE IF NOT EXISTS "Sales" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Sales" PRIMARY KEY AUTOINCREMENT,
    "TransactionId" TEXT NULL,
    "TransactionDate" TEXT NOT NULL,
    "BadgeNum" TEXT NULL,
    "TaxTotal" TEXT NOT NULL,
    "DiscountTotal" TEXT NOT NULL,
    "FeeTotal" TEXT NOT NULL,
    "DepositTotal" TEXT NOT NULL,
    "ProductTotal" TEXT NOT NULL,
    "GrandTotal" TEXT NOT NULL,
    "TieredPricing" INTEGER NOT NULL,
    "PaymentTypeId" INTEGER NOT NULL,
    "ProcessedDate" TEXT NULL
);

CREATE TABLE IF NOT EXISTS "SaleItems" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_SaleItems" PRIMARY KEY AUTOINCREMENT,
    "SaleId" INTEGER NOT NULL,
    "ProductCode" TEXT NULL,
    "ProductName" TEXT NULL,
    "Quantity" INTEGER NOT NULL,
    "Price" TEXT NOT NULL,
    "Tax1" TEXT NOT NULL,
    "TaxRate1" TEXT NOT NULL,
    "TaxName1" TEXT NULL,
    "TaxId1" TEXT NULL,
    "Tax2" TEXT NOT NULL,
    "TaxRate2" TEXT NOT NULL,
    "TaxName2" TEXT NULL,
    "TaxId2" TEXT NULL,
    "Tax3" TEXT NOT NULL,
    "TaxRate3" TEXT NOT NULL,
    "TaxName3" TEXT NULL,
    "TaxId3" TEXT NULL,
    "Tax4" TEXT NOT NULL,
    "TaxRate4" TEXT NOT NULL,
    "TaxName4" TEXT NULL,
    "TaxId4" TEXT NULL,
    "Fee" TEXT NOT NULL,
    "Deposit" TEXT NOT NULL,
    "Discount" TEXT NOT NULL,
    "ScannedBarcode" TEXT NULL,
    CONSTRAINT "FK_SaleItems_Sales_SaleId" FOREIGN KEY ("SaleId") REFERENCES "Sales" ("Id") ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS "Settings" (
    "Name" TEXT NOT NULL CONSTRAINT "PK_Settings" PRIMARY KEY,
    "Value" TEXT NULL,
    "LocalOnly" INTEGER NOT NULL,
    "LastModified" TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS "Transactions" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Transactions" PRIMARY KEY AUTOINCREMENT,
    "TransactionId" TEXT NULL,
    "TransactionDate" TEXT NOT NULL,
    "TransactionType" TEXT NULL,
    "TransactionMethod" TEXT NULL,
    "CardSwipeData" TEXT NULL,
    "TransactionData" TEXT NULL,
    "TransactionResult" TEXT NULL,
    "SaleData" TEXT NULL,
    "StoredValueInfo" TEXT NULL,
    "ReloadAmount" TEXT NOT NULL,
    "Barcode" TEXT NULL,
    "BadgeNum" TEXT NULL,
    "Token" TEXT NULL,
    "ReloadTransactionId" INTEGER NOT NULL,
    "NumberOfAttempts" INTEGER NOT NULL,
    "Offline" INTEGER NOT NULL,
    "InsufficientFunds" INTEGER NOT NULL,
    "LastAttempt" TEXT NOT NULL,
    "Status" TEXT NULL
);

CREATE INDEX IF NOT EXISTS "IX_Advertisements_DataFileGuid" ON "Advertisements" ("DataFileGuid");
CREATE INDEX IF NOT EXISTS "IX_DisplayogramSelections_DisplayogramId" ON "DisplayogramSelections" ("DisplayogramId");
CREATE INDEX IF NOT EXISTS "IX_ProductImages_DataFileId" ON "ProductImages" ("DataFileId");
CREATE INDEX IF NOT EXISTS "IX_SaleItems_SaleId" ON "SaleItems" ("SaleId");

-- Last, so a failure above leaves version 0 and the file runs again at the next start.
PRAGMA user_version = 1;
