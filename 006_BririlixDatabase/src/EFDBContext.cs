using Microsoft.EntityFrameworkCore;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Bririlix.Database
{
    /// <summary>
    /// Database context
    /// </summary>
    public class EFDBContext : DbContext
    {
        /// <summary>
        /// Each DbSet name is also its table name through nameof in OnModelCreating, so renaming a
        /// property changes the table EF queries.
        /// </summary>
        public DbSet<Advertisement> Advertisements { get; set; }
        public DbSet<Badge> Badges { get; set; }
        public DbSet<Balance> Balances { get; set; }
        public DbSet<Bill> Bills { get; set; }
        public DbSet<DataFile> DataFiles { get; set; }
        public DbSet<Displayogram> Displayograms { get; set; }
        public DbSet<DisplayogramSelection> DisplayogramSelections { get; set; }
        public DbSet<Fingerprint> Fingerprints { get; set; }
        public DbSet<Language> Languages { get; set; }
        public DbSet<Message> Messages { get; set; }
        public DbSet<PlanogramSlot> PlanogramSlots { get; set; }
        public DbSet<Product> Products { get; set; }
        public DbSet<ProductImage> ProductImages { get; set; }
        public DbSet<Reload> Reloads { get; set; }
        public DbSet<Sale> Sales { get; set; }
        public DbSet<SaleItem> SaleItems { get; set; }
        public DbSet<Setting> Settings { get; set; }
        public DbSet<Transaction> Transactions { get; set; }

        /// <summary>
        /// Logger
        /// </summary>
        private static readonly NLog.Logger logger = NLog.LogManager.GetLogger("VENTURE");

        /// <summary>
        /// Database Directory
        /// </summary>
        private static string dbDirectory = string.Empty;

        /// <summary>
        /// Database name and location
        /// </summary>
        private static string dbName = "/VentureDB.sqlite";

        /// <summary>
        /// Connectionstring
        /// </summary>
        string dbConnection = string.Empty;

        /// <summary>
        /// Takes no options; OnConfiguring supplies the provider and connection.
        /// </summary>
        public EFDBContext()
        {

        }

        /// <summary>
        /// Check if database exists, if not create it.
        /// </summary>
        public void RunInitializer()
        {
            // Any failure in the steps below is caught and only logged, and statements run without
            // a transaction, so an error can leave a script partly applied.
            try
            {
                // For an assembly in directory D this yields the directory D/Database and a
                // connection string of "Data Source=" plus that directory plus dbName, the same
                // value OnConfiguring builds.
                dbDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                dbDirectory += "/Database";
                dbConnection = "Data Source=" + dbDirectory + dbName;

                //Make directory
                Directory.CreateDirectory(dbDirectory);

                //Check for updates
                using (var con = new Microsoft.Data.Sqlite.SqliteConnection(dbConnection))
                {
                    // Opening creates the file if it is absent, so a brand-new database reads
                    // user_version 0 below.
                    con.Open();

                    var cmd = con.CreateCommand();

                    //Get LocalUserVersion, 
                    //0 is New database, 
                    //1-? Various updates
                    cmd.CommandText = "PRAGMA user_version;";
                    var localUserVersion = (long)cmd.ExecuteScalar();

                    string[] commands = null;

                    //Create New DB
                    if (localUserVersion == 0)
                    {
                        // The scripts sit in the Database folder beside the assembly, as the
                        // database file does.
                        commands = File.ReadAllText(dbDirectory + "/Migrations/initial.sql")?.Split(';');

                        if (commands != null && commands.Length > 0)
                        {
                            // Splitting happens at every ';', so no statement may contain one
                            // inside itself, as in a string literal or trigger body, and the text
                            // after the last ';' runs as a command too.
                            foreach (var line in commands)
                            {
                                //Need to restory semi-colon
                                cmd.CommandText = line + ";";
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }

                    //Check for newer version, if exists, update database, in version order
                    foreach (var file in Directory.GetFiles(dbDirectory + "/Migrations/", "*.sql")
                        .OrderBy(f => long.TryParse(Path.GetFileName(f).Split('.').First(), out long n) ? n : 0))
                    {
                        // Only the file-name part before the first '.' counts, so 12.sql is
                        // version 12 while initial.sql fails to parse and is skipped; the ordering
                        // above uses the same rule with 0 for failures, putting 2.sql before
                        // 10.sql where a text sort would not.
                        if (long.TryParse(Path.GetFileName(file).Split('.').First(), out long versionNum))
                        {
                            // localUserVersion still holds the value read before initial.sql, so a
                            // new database also gets every numbered script. Example: with
                            // user_version 3 and scripts 2, 3, 4 and 10, only 4 then 10 run.
                            // Nothing here writes user_version, so it advances only if the scripts
                            // set it; otherwise they run again on each call.
                            if (versionNum > localUserVersion)
                            {
                                //Upgrade DB
                                commands = File.ReadAllText(file)?.Split(';');

                                if (commands != null && commands.Length > 0)
                                {
                                    foreach (var line in commands)
                                    {
                                        //Need to restory semi-colon
                                        cmd.CommandText = line + ";";
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                            }
                        }
                    }

                    //Delete old dataFiles
                    cmd.CommandText = "DELETE FROM DataFiles WHERE LastAccessed < datetime('now','-1 month')";
                    // Runs on each call after the scripts, so the DataFiles table must exist by
                    // then; rows whose LastAccessed is over a month before SQLite's current UTC
                    // time are removed.
                    cmd.ExecuteNonQuery();

                    con.Close();
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed, so the caller gets no sign that setup failed and
                // goes on to use the database as it is.
                logger.Warn(ex, "There was an error while trying to run the DB Initializer");
            }
        }

        protected override void OnConfiguring(DbContextOptionsBuilder bldr)
        {
            // Builds the path independently of RunInitializer, so a context works even when
            // RunInitializer was never called, though then no scripts have run.
            dbDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            dbDirectory += "/Database";
            dbConnection = "Data Source=" + dbDirectory + dbName;

            //Make directory
            Directory.CreateDirectory(dbDirectory);

            bldr.UseSqlite(dbConnection);
        }

        protected override void OnModelCreating(ModelBuilder mb)
        {
            //Advertisements
            mb.Entity<Advertisement>().ToTable(nameof(Advertisements));

            // Id is required but, unlike the other int keys here, has no explicit
            // ValueGeneratedOnAdd; the DataFile link uses the string DataFileGuid, and WithMany()
            // with no argument gives DataFile no back collection.
            mb.Entity<Advertisement>(e =>
            {
                e.HasKey(x => x.Id);

                e.Property(x => x.Id).IsRequired();

                e.HasOne(x => x.DataFile).WithMany().HasForeignKey(f => f.DataFileGuid);
            });

            //Badges
            mb.Entity<Badge>().ToTable(nameof(Badges));

            mb.Entity<Badge>(e =>
            {
                e.HasKey(x => x.Id);

                // ValueGeneratedOnAdd lets the database assign Id, so a new entity saved with Id 0
                // receives the stored value; most entities below repeat this.
                e.Property(x => x.Id).IsRequired().ValueGeneratedOnAdd();
            });

            //Balances
            mb.Entity<Balance>().ToTable(nameof(Balances));

            mb.Entity<Balance>(e =>
            {
                e.HasKey(x => x.Id);

                e.Property(x => x.Id).IsRequired().ValueGeneratedOnAdd();
            });

            //Bills
            mb.Entity<Bill>().ToTable(nameof(Bills));

            mb.Entity<Bill>(e =>
            {
                e.HasKey(x => x.Id);

                e.Property(x => x.Id).IsRequired().ValueGeneratedOnAdd();
            });

            //DataFiles
            mb.Entity<DataFile>().ToTable(nameof(DataFiles));

            mb.Entity<DataFile>(e =>
            {
                // The string key is not generated, so the caller must set Id before saving;
                // Advertisement.DataFileGuid and ProductImage.DataFileId point at it.
                e.HasKey(x => x.Id);

                e.Property(x => x.Id).IsRequired();
            });

            //Displayograms
            mb.Entity<Displayogram>().ToTable(nameof(Displayograms));

            mb.Entity<Displayogram>(e =>
            {
                e.HasKey(x => x.Id);

                e.Property(x => x.Id).IsRequired().ValueGeneratedOnAdd();

                // Deleting a Displayogram through EF also deletes its selections, matched by
                // DisplayogramId.
                e.HasMany(x => x.Selections)
                    .WithOne(x => x.Displayogram)
                    .HasForeignKey(x => x.DisplayogramId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            //Displayogram Selections
            mb.Entity<DisplayogramSelection>().ToTable(nameof(DisplayogramSelections));

            mb.Entity<DisplayogramSelection>(e =>
            {
                e.HasKey(x => x.Id);

                e.Property(x => x.Id).IsRequired().ValueGeneratedOnAdd();
            });

            //Fingerprints
            mb.Entity<Fingerprint>().ToTable(nameof(Fingerprints));

            mb.Entity<Fingerprint>(e =>
            {
                e.HasKey(x => x.Id);

                e.Property(x => x.Id).IsRequired().ValueGeneratedOnAdd();
            });

            //Languages
            mb.Entity<Language>().ToTable(nameof(Languages));

            mb.Entity<Language>(e =>
            {
                e.HasKey(x => x.Id);

                e.Property(x => x.Id).IsRequired().ValueGeneratedOnAdd();
            });

            //Messages
            mb.Entity<Message>().ToTable(nameof(Messages));

            mb.Entity<Message>(e =>
            {
                e.HasKey(x => x.Id);

                e.Property(x => x.Id).IsRequired().ValueGeneratedOnAdd();
            });

            //PlanogramSlots
            mb.Entity<PlanogramSlot>().ToTable(nameof(PlanogramSlots));

            mb.Entity<PlanogramSlot>(e =>
            {
                e.HasKey(x => x.Id);

                e.Property(x => x.Id).IsRequired().ValueGeneratedOnAdd();
            });

            //Products
            mb.Entity<Product>().ToTable(nameof(Products));

            mb.Entity<Product>(e =>
            {
                e.HasKey(x => x.Id);

                e.Property(x => x.Id).IsRequired().ValueGeneratedOnAdd();
            });

            //Product Images
            mb.Entity<ProductImage>().ToTable(nameof(ProductImages));

            mb.Entity<ProductImage>(e =>
            {
                e.HasKey(x => x.Id);

                e.Property(x => x.Id).IsRequired().ValueGeneratedOnAdd();

                // Same one-way DataFile link as Advertisement, here through DataFileId.
                e.HasOne(x => x.DataFile).WithMany().HasForeignKey(f => f.DataFileId);
            });

            //Reloads
            mb.Entity<Reload>().ToTable(nameof(Reloads));

            mb.Entity<Reload>(e =>
            {
                e.HasKey(x => x.Id);

                e.Property(x => x.Id).IsRequired().ValueGeneratedOnAdd();
            });

            //Sales
            mb.Entity<Sale>().ToTable(nameof(Sales));

            mb.Entity<Sale>(e =>
            {
                e.HasKey(x => x.Id);

                e.Property(x => x.Id).IsRequired().ValueGeneratedOnAdd();

                e.HasMany(x => x.SaleItems)
                    .WithOne(x => x.Sale)
                    .HasForeignKey(x => x.SaleId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            //SaleItems
            mb.Entity<SaleItem>().ToTable(nameof(SaleItems));

            mb.Entity<SaleItem>(e =>
            {
                e.HasKey(x => x.Id);

                e.Property(x => x.Id).IsRequired().ValueGeneratedOnAdd();

                // Describes the same Sale relation as the Sale block, adding that each SaleItem
                // must have a Sale; SaleId is indexed below for per-sale lookups.
                e.HasOne(x => x.Sale).WithMany(s => s.SaleItems).IsRequired();

                e.HasIndex(i => i.SaleId);
            });

            //Settings
            mb.Entity<Setting>().ToTable(nameof(Settings));

            mb.Entity<Setting>(e =>
            {
                // Keyed by Name rather than a number, so the caller supplies it and two settings
                // with one Name cannot both be saved.
                e.HasKey(x => x.Name);

                e.Property(x => x.Name).IsRequired();
            });

            //Transactions
            mb.Entity<Transaction>().ToTable(nameof(Transactions));

            mb.Entity<Transaction>(e =>
            {
                e.HasKey(x => x.Id);

                e.Property(x => x.Id).IsRequired().ValueGeneratedOnAdd();
            });
        }
    }
}
