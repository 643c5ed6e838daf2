/*
 * Tests the kiosk's configuration store and database initializer against a real SQLite file. Every
 * test class derives from FreshDatabase, whose constructor runs before each test and rebuilds the
 * file through EFDBContext.RunInitializer. Scalar reads single values over a plain
 * Microsoft.Data.Sqlite connection, so stored state is checked apart from Entity Framework.
 * Parallel runs are turned off for the assembly because all tests share one database file and the
 * process-wide working directory.
 */
using Bririlix.Configuration;
using Bririlix.Database;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataTests;

/// <summary>
/// The database file and its Migrations folder live beside BririlixDatabase.dll, as when the kiosk
/// runs from its own folder: each test starts from a fresh file.
/// </summary>
public abstract class FreshDatabase
{
    protected static readonly string DbFile = Path.Combine(AppContext.BaseDirectory, "Database", "VentureDB.sqlite");

    protected FreshDatabase()
    {
        // A test that moves the working directory restores it in its finally block; resetting it
        // here also protects the next test if that restore never ran.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        // Pooled connections can keep the file open. Clearing them first lets the delete succeed
        // and stops the next context from reusing a connection to the old file.
        SqliteConnection.ClearAllPools();
        // File.Delete does nothing when the file is absent, as on a first run, so this line needs
        // no existence check.
        File.Delete(DbFile);
        using (EFDBContext db = new EFDBContext())
        {
            db.RunInitializer();
        }
    }

    /// <summary>
    /// The result is cast to long, so the SQL must yield an integer. A statement that returns no
    /// row gives null and makes the cast throw.
    /// </summary>
    protected static long Scalar(string sql)
    {
        using SqliteConnection con = new SqliteConnection("Data Source=" + DbFile);
        con.Open();
        SqliteCommand cmd = con.CreateCommand();
        cmd.CommandText = sql;
        return (long)cmd.ExecuteScalar();
    }
}

public class ConfigurationTests : FreshDatabase
{
    [Fact]
    public void LoadFromDB_StoresDefaults_AndSavedValuesAreReadByANewInstance()
    {
        BririlixConfiguration config = new BririlixConfiguration().LoadFromDB();

        // Expects LoadFromDB to write a row for every default setting on a fresh database.
        Assert.Equal(config.Settings.Count, Scalar("SELECT COUNT(*) FROM Settings"));
        Assert.Equal(180, config.ScreenSaverTimeout);
        Assert.True(config.ShoppingCartEnable);
        Assert.Equal("82M,82T,82Z,113,116,135", config.FirmwareVersions);

        config.SystemVolume = 40;
        config.MachineMode = UCBMachineMode.MERCHANT;
        config.Save();

        BririlixConfiguration next = new BririlixConfiguration().LoadFromDB();
        Assert.Equal(40, next.SystemVolume);
        Assert.Equal(UCBMachineMode.MERCHANT, next.MachineMode);
        Assert.Equal(config.Name, next.Name);
    }

    [Fact]
    public void GetSettingAndUpdateOrAddSetting_OnNamesNotStoredYet()
    {
        // No LoadFromDB here: GetSetting is expected to give the default even before anything is
        // stored, and null for a name it does not know.
        BririlixConfiguration config = new BririlixConfiguration();

        Assert.Equal("82M,82T,82Z,113,116,135", config.GetSetting("FirmwareVersions").Value);
        Assert.Null(config.GetSetting("NotASetting"));

        config.UpdateOrAddSetting("FirmwareVersions", "82M,140");
        config.UpdateOrAddSetting("NotASetting", "x");

        Assert.Equal("82M,140", config.FirmwareVersions);
        BririlixConfiguration next = new BririlixConfiguration().LoadFromDB();
        Assert.Equal("82M,140", next.FirmwareVersions);
        Assert.Equal("x", next.GetSetting("NotASetting").Value);
    }

    [Fact]
    public void Save_WritesOnlyChangedValues_SoTwoInstancesKeepEachOthersChanges()
    {
        BririlixConfiguration first = new BririlixConfiguration().LoadFromDB();
        BririlixConfiguration second = new BririlixConfiguration().LoadFromDB();

        // Both instances were loaded before either saves. If Save wrote every value, second.Save
        // would put SystemVolume back to its loaded value, and the check for 70 would fail.
        first.SystemVolume = 70;
        first.Save();
        second.Theme = "White";
        second.Save();

        BririlixConfiguration next = new BririlixConfiguration().LoadFromDB();
        Assert.Equal(70, next.SystemVolume);
        Assert.Equal("White", next.Theme);
    }

    [Fact]
    public void LoadFromDB_KeepsTheDefault_ForAStoredValueThatDoesNotParse()
    {
        new BririlixConfiguration().LoadFromDB();
        // RETURNING 0 gives the UPDATE one row, so Scalar gets a long instead of null.
        Scalar("UPDATE Settings SET Value = 'abc' WHERE Name IN ('SessionTimeout', 'MachineMode', 'ShowCashIcon') RETURNING 0");

        BririlixConfiguration config = new BririlixConfiguration().LoadFromDB();

        // The unparsable 'abc' is expected to leave each of the three settings at its default.
        Assert.Equal(120, config.SessionTimeout);
        Assert.Equal(UCBMachineMode.REVISION_DOOR, config.MachineMode);
        Assert.True(config.ShowCashIcon);
    }
}

public class DatabaseTests : FreshDatabase
{
    [Fact]
    public void RunInitializer_CreatesTheSchema_EveryTableRoundTrips_AndASecondRunKeepsData()
    {
        // A fresh file is expected to be at schema version 1 after the constructor's initializer
        // run.
        Assert.Equal(1, Scalar("PRAGMA user_version"));

        using (EFDBContext db = new EFDBContext())
        {
            // One DataFile is shared by an advertisement and an image. Next to it is an extra
            // DataFile last accessed two months ago, which the second run is expected to drop, so
            // the count falls from 2 to 1.
            DataFile file = new DataFile() { Id = Guid.NewGuid().ToString("D"), Data = new byte[] { 1 }, Created = DateTime.UtcNow, LastAccessed = DateTime.UtcNow };
            db.Advertisements.Add(new Advertisement() { AdvertisementType = AdvertisementTypes.Screensaver, DataFile = file });
            db.ProductImages.Add(new ProductImage() { ProductCode = "A1", ImageType = ImageTypes.Thumbnail.ToString(), DataFile = file });
            db.DataFiles.Add(new DataFile() { Id = "stale", Created = DateTime.UtcNow.AddMonths(-2), LastAccessed = DateTime.UtcNow.AddMonths(-2) });
            db.Badges.Add(new Badge());
            db.Balances.Add(new Balance() { Amount = 1.25m });
            db.Bills.Add(new Bill());
            db.Displayograms.Add(new Displayogram() { Selections = new List<DisplayogramSelection>() { new DisplayogramSelection() } });
            db.Fingerprints.Add(new Fingerprint());
            db.Languages.Add(new Language() { Key = LanguageEntry.WELCOME, Code = "en-US", Value = "Welcome" });
            db.Messages.Add(new Message());
            db.PlanogramSlots.Add(new PlanogramSlot() { SlotNum = 11, ProductCode = "A1" });
            db.Products.Add(new Product() { Code = "A1", Price = 1.50m });
            db.Reloads.Add(new Reload() { PaymentTypeId = PaymentType.UCB });
            db.Sales.Add(new Sale() { PaymentTypeId = PaymentType.CASH, SaleItems = new List<SaleItem>() { new SaleItem() { ProductCode = "A1", Quantity = 2 } } });
            db.Settings.Add(new Setting() { Name = "Test", Value = "1" });
            db.Transactions.Add(new Transaction());
            db.SaveChanges();
        }

        using (EFDBContext db = new EFDBContext())
        {
            db.RunInitializer();

            Assert.Equal(1, db.DataFiles.Count());
            Assert.Equal(1, db.Advertisements.Include("DataFile").Single().DataFile.Data[0]);
            Assert.Equal(1, db.ProductImages.Include("DataFile").Single().DataFile.Data[0]);
            Assert.Equal(2, db.Sales.Include("SaleItems").Single().SaleItems.Single().Quantity);
            Assert.Equal(PaymentType.UCB, db.Reloads.Single().PaymentTypeId);
            Assert.Equal(LanguageEntry.WELCOME, db.Languages.Single().Key);
            Assert.Equal(1.50m, db.Products.Single().Price);
            Assert.Equal(1.25m, db.Balances.Single().Amount);
            Assert.Equal(11, db.PlanogramSlots.Single().SlotNum);
            Assert.Equal("1", db.Settings.Find("Test").Value);
            // These entities carry no set values, so only their row count is checked.
            Assert.All(new int[] { db.Badges.Count(), db.Bills.Count(), db.DisplayogramSelections.Count(), db.Fingerprints.Count(), db.Messages.Count(), db.Transactions.Count() }, n => Assert.Equal(1, n));

            // Removing each parent is expected to delete its child rows too.
            db.Sales.Remove(db.Sales.Single());
            db.Displayograms.Remove(db.Displayograms.Single());
            db.SaveChanges();
            Assert.Equal(0, db.SaleItems.Count());
            Assert.Equal(0, db.DisplayogramSelections.Count());
        }
    }

    [Fact]
    public void RunInitializer_FindsItsScriptsFromAnotherWorkingDirectory_AndRunsThemInVersionOrder()
    {
        string migrations = Path.Combine(AppContext.BaseDirectory, "Database", "Migrations");
        try
        {
            // The constructor already built the file from the base directory. This rebuilds it
            // from a temporary working directory, to show the scripts are found by the binaries'
            // location.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            SqliteConnection.ClearAllPools();
            File.Delete(DbFile);
            using (EFDBContext db = new EFDBContext())
                db.RunInitializer();
            Assert.Equal(1, Scalar("PRAGMA user_version"));

            // Names 2 and 10 would run in the wrong order if sorted as text ("10" before "2"), and
            // the ALTER in 10 needs the table created in 2. Each script sets user_version itself.
            File.WriteAllText(Path.Combine(migrations, "2.sql"), "CREATE TABLE Upgrade (Id INTEGER); PRAGMA user_version = 2");
            File.WriteAllText(Path.Combine(migrations, "10.sql"), "ALTER TABLE Upgrade ADD COLUMN Note TEXT; PRAGMA user_version = 10");
            using (EFDBContext db = new EFDBContext())
                db.RunInitializer();
            Assert.Equal(10, Scalar("PRAGMA user_version"));
            Assert.Equal(1, Scalar("SELECT COUNT(*) FROM pragma_table_info('Upgrade') WHERE name = 'Note'"));
        }
        finally
        {
            // The added scripts are removed so that later tests' fresh databases stop at version 1
            // again.
            File.Delete(Path.Combine(migrations, "2.sql"));
            File.Delete(Path.Combine(migrations, "10.sql"));
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        }
    }
}
