/*
 * Keeps a machine's configuration as typed properties backed by name/value rows in a database
 * Settings table. The constructor fills an in-memory list of default Setting entries. LoadFromDB
 * first applies these defaults to the properties, then overwrites them from stored rows and
 * inserts any defaults the table lacks. The list and the properties are linked only by name
 * through reflection, so a setting reaches a property, or is written by Save, only when a public
 * property of the same name exists. Save writes back only properties whose text differs from the
 * list, while UpdateOrAddSetting writes one value at once; loading and saving log database errors
 * and swallow them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Bririlix.Database;

namespace Bririlix.Configuration
{
    public enum LanguageType
    {
        ENGLISH = 0,
        SPANISH = 1,
        FRENCH = 2
    }

    /// <summary>
    /// Members have implicit values from 0. REVISION_DOOR is both the default for an unassigned
    /// property and the stored default.
    /// </summary>
    public enum UCBMachineMode { REVISION_DOOR, MERCHANT, LIGHTNING_REDBIRD, Monitor30, Monitor45, Alto, Plus, SingleLaneType, TripleLaneType, A_BLOCK, SPECIAL }

    /// <summary>
    /// Each entry in Settings has a typed property of the same name, which reflection uses to move
    /// values between them, so renaming a property without its setting name breaks that link
    /// silently.
    /// </summary>
    public class BririlixConfiguration
    {
        /// <summary>
        /// Receives the warnings for load and save failures, which are otherwise swallowed.
        /// </summary>
        private static readonly NLog.Logger logger = NLog.LogManager.GetLogger("VENTURE");

        #region Database storage settings.

        /// <summary>
        /// Holds the constructor defaults, then the values last loaded or saved; Save compares each
        /// property against its entry here to decide what is unchanged.
        /// </summary>
        public List<Setting> Settings { set; get; }

        #endregion

        #region Member variables

        public bool ADAModeEnable { set; get; }
        public bool AutoAcceptPlanogramChanges { set; get; }
        public bool AutoRestartApplication { set; get; }
        public bool CheckFirmwareVersion { set; get; }
        public bool LanguagesResetToDefault { set; get; }
        public bool PasswordDoorSwitchRequired {get; set;}
        public bool PhysicalKeypadEnable { set; get; }
        public bool ShoppingCartEnable { set; get; }
        public bool ShowCashIcon { set; get; }
        public bool ShowCreditIcon { set; get; }
        public bool ShowCursorOnStart { set; get; }
        public bool ShowSplashScreen { set; get; }
        public bool UCBPricingEnable { set; get; }
        public bool VerboseLoggingEnable { set; get; }
        public int  AutoRestartHour { set; get; }
        public int  CancelVideoPlayTime { set; get; }
        public int  DisplayADATimeout { set; get; }
        public int  MaxCredit{ set; get; }
        public int  MiddlewareSendCollections { set; get; }
        public int  MiddlewareSendHeartbeat { set; get; }
        public int  MiddlewareSendMessages { set; get; }
        public int  MiddlewareSendReloads { set; get; }
        public int  MiddlewareSendSales { set; get; }
        public int  MiddlewareUpdateBadges { set; get; }
        public int  MiddlewareUpdateLocation { set; get; }
        public int  MiddlewareUpdateProducts { set; get; }
        public int  MiddlewareUpdatePromotions { set; get; }
        public int  PurchaseVideoPlayTime { set; get; }
        public int  ScreenSaverTimeout { set; get; }
        public int  SelectionVideoPlayTime{ set; get; }
        public int  SessionTimeout { set; get; }
        public int  SystemVolume { set; get; }
        public int  TieredPricingFee { set; get; }
        public string AdminPassword { set; get; }
        public string FirmwareVersions{ set; get; }
        public string IgnoredVersion { set; get; }
        public string MiddlewareAPIKey { set; get; }
        public string MiddlewareUri{ set; get; }
        public string Name { set; get; }
        public string Password { set; get; }
        public string SelectedLanguage { set; get; }
        public string Theme { set; get; }
        public UCBMachineMode MachineMode { set; get; }

        #endregion

        public BririlixConfiguration()
        {
            // Random.Next(9999) gives 0 to 9998 without padding, so the generated Name varies in
            // length; a draw of 7 gives VENTURE, the eight-digit UTC date, then 7.
            Random random = new Random();
            string serial = random.Next(9999).ToString();

            // These are defaults only: the properties stay at their type defaults (false, 0, null,
            // REVISION_DOOR) until LoadFromDB applies them. Entries that do not set LocalOnly
            // leave it at its default.
            Settings = new List<Setting>()
            {
                new Setting(){ Name = $"ADAModeEnable", Value = $"{true}", LocalOnly = true},
                new Setting(){ Name = $"AdminPassword", Value = "<admin-password>", LocalOnly = true },
                new Setting(){ Name = $"AutoAcceptPlanogramChanges", Value = $"{true}", LocalOnly = true },
                new Setting(){ Name = $"AutoRestartApplication", Value = $"{true}", LocalOnly = true },
                new Setting(){ Name = $"AutoRestartHour", Value = $"{2}", LocalOnly = true },
                new Setting(){ Name = $"CancelVideoPlayTime", Value = $"{3000}", LocalOnly = true },
                new Setting(){ Name = $"CheckFirmwareVersion", Value = $"{true}", LocalOnly = true },
                new Setting(){ Name = $"DisplayADATimeout", Value = $"{10000}", LocalOnly = true },
                new Setting(){ Name = $"FirmwareVersions", Value = "82M,82T,82Z,113,116,135", LocalOnly = true },
                new Setting(){ Name = $"IgnoredVersion", Value = string.Empty, LocalOnly = true },
                new Setting(){ Name = $"LanguagesResetToDefault", Value = $"{false}", LocalOnly = false },
                new Setting(){ Name = $"MachineMode", Value = (UCBMachineMode.REVISION_DOOR).ToString(), LocalOnly = true },
                new Setting(){ Name = $"MaxCredit", Value = $"{0}" },
                new Setting(){ Name = $"MiddlewareAPIKey", Value = string.Empty, LocalOnly = true },
                new Setting(){ Name = $"MiddlewareSendCollections", Value = $"{120}", LocalOnly = true },
                new Setting(){ Name = $"MiddlewareSendHeartbeat", Value = $"{150}", LocalOnly = true },
                new Setting(){ Name = $"MiddlewareSendMessages", Value = $"{150}", LocalOnly = true },
                new Setting(){ Name = $"MiddlewareSendReloads", Value = $"{120}", LocalOnly = true },
                new Setting(){ Name = $"MiddlewareSendSales", Value = $"{120}", LocalOnly = true },
                new Setting(){ Name = $"MiddlewareUpdateBadges", Value = $"{3600}", LocalOnly = true },
                new Setting(){ Name = $"MiddlewareUpdateLocation", Value = $"{3600}", LocalOnly = true },
                new Setting(){ Name = $"MiddlewareUpdateProducts", Value = $"{3600}", LocalOnly = true },
                new Setting(){ Name = $"MiddlewareUpdatePromotions", Value = $"{3600}", LocalOnly = true },
                new Setting(){ Name = $"MiddlewareUri", Value = $"https://equipment-api.vendor.example", LocalOnly = true },
                new Setting(){ Name = $"Name", Value = $"VENTURE{DateTime.UtcNow.ToString("yyyyMMdd") + serial}", LocalOnly = true },
                new Setting(){ Name = $"Password", Value = $"<password>", LocalOnly = true },
                new Setting(){ Name = $"PasswordDoorSwitchRequired", Value = $"{true}", LocalOnly = true },
                new Setting(){ Name = $"PhysicalKeypadEnable", Value = $"{false}", LocalOnly = true },
                new Setting(){ Name = $"PurchaseVideoPlayTime", Value = $"{6000}", LocalOnly = true },
                new Setting(){ Name = $"ScreenSaverTimeout", Value = $"{180}" },
                new Setting(){ Name = $"SelectedLanguage", Value = "en-US", LocalOnly = true },
                new Setting(){ Name = $"SelectionVideoPlayTime", Value = $"{2000}", LocalOnly = true },
                new Setting(){ Name = $"SessionTimeout", Value = $"{120}" },
                new Setting(){ Name = $"ShoppingCartEnable", Value = $"{true}", LocalOnly = true },
                new Setting(){ Name = $"ShowCashIcon", Value = $"{true}", LocalOnly = true },
                new Setting(){ Name = $"ShowCreditIcon", Value = $"{true}", LocalOnly = true },
                new Setting(){ Name = $"ShowCursorOnStart", Value = $"{false}", LocalOnly = true },
                new Setting(){ Name = $"ShowSplashScreen", Value = $"{false}", LocalOnly = true },
                new Setting(){ Name = $"SystemVolume", Value = $"{0}", LocalOnly = true },
                new Setting(){ Name = $"Theme", Value = "Black", LocalOnly = true },
                new Setting(){ Name = $"TieredPricingFee", Value = $"{0}" },
                new Setting(){ Name = $"UCBPricingEnable", Value = $"{true}", LocalOnly = true },
                new Setting(){ Name = $"VerboseLoggingEnable", Value = $"{false}", LocalOnly = true },
            };
        }

        /// <summary>
        /// Reads the Settings table into the properties and stores the default of every name not
        /// stored yet. A value that does not parse leaves the default. Returns this.
        /// </summary>
        public BririlixConfiguration LoadFromDB()
        {
            // Applying the defaults first means the properties hold usable values even when the
            // database step below throws.
            foreach (Setting setting in Settings)
            {
                SetProperty(setting.Name, setting.Value);
            }

            try
            {
                using (EFDBContext db = new EFDBContext())
                {
                    // The whole table is read once and matched in memory, so each default costs no
                    // extra query.
                    List<Setting> stored = db.Settings.ToList();

                    foreach (Setting setting in Settings)
                    {
                        Setting row = stored.FirstOrDefault(s => s.Name == setting.Name);

                        // A name without a row is inserted with its default; the list's own
                        // Setting object is handed to the context and written at SaveChanges.
                        if (row == null)
                        {
                            db.Settings.Add(setting);
                            continue;
                        }

                        // Copying the stored fields into the list entry makes it the baseline Save
                        // compares against; stored rows whose names are not in the list never
                        // reach a property.
                        setting.Value = row.Value;
                        setting.LocalOnly = row.LocalOnly;
                        setting.LastModified = row.LastModified;
                        SetProperty(setting.Name, setting.Value);
                    }

                    // One SaveChanges commits all inserted defaults together; an exception here or
                    // earlier is caught below, leaving properties at defaults or partly loaded
                    // values.
                    db.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "There was an error while loading the configuration");
            }

            // Returning this allows new BririlixConfiguration().LoadFromDB() in a single
            // expression.
            return this;
        }

        /// <summary>
        /// Stores the properties whose value differs from the one last loaded or saved, so other
        /// instances' changes to other settings are kept.
        /// </summary>
        public void Save()
        {
            try
            {
                using (EFDBContext db = new EFDBContext())
                {
                    foreach (Setting setting in Settings)
                    {
                        // Entries added through UpdateOrAddSetting may have no matching property;
                        // those are passed over.
                        PropertyInfo property = GetType().GetProperty(setting.Name);

                        if (property == null)
                        {
                            continue;
                        }

                        // Invariant formatting produces the text SetProperty parses back: a bool
                        // becomes True or False, an enum its member name.
                        string value = Convert.ToString(property.GetValue(this), CultureInfo.InvariantCulture);

                        // Example: SessionTimeout loaded as 120 and then set to 300 gives "300",
                        // which differs from "120", so only that row is written; unchanged rows
                        // are left alone, keeping values changed elsewhere.
                        if (value == setting.Value)
                        {
                            continue;
                        }

                        // Updating the list entry as well means a second Save with no property
                        // change writes nothing.
                        setting.Value = value;
                        setting.LastModified = DateTime.UtcNow;
                        Store(db, setting);
                    }

                    db.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "There was an error while saving the configuration");
            }
        }

        /// <summary>
        /// The stored setting, else the default of a known name, else null.
        /// </summary>
        public Setting GetSetting(string name)
        {
            using (EFDBContext db = new EFDBContext())
            {
                // When no row has the name, the returned default is the list entry itself, so
                // changing it also changes the baseline Save compares against.
                return db.Settings.FirstOrDefault(s => s.Name == name) ?? Settings.FirstOrDefault(s => s.Name == name);
            }
        }

        /// <summary>
        /// Stores the value at once and sets the matching property.
        /// </summary>
        public void UpdateOrAddSetting(string name, string value)
        {
            Setting setting = Settings.FirstOrDefault(s => s.Name == name);

            // An unknown name is appended to the list, so later Saves skip it unless a property of
            // that name exists.
            if (setting == null)
            {
                setting = new Setting() { Name = name };
                Settings.Add(setting);
            }

            // Setting the list value and the property together keeps Save from treating this
            // change as pending and writing it again.
            setting.Value = value;
            setting.LastModified = DateTime.UtcNow;
            SetProperty(name, value);

            // Database errors here are not caught and reach the caller, though the list and
            // property already hold the new value.
            using (EFDBContext db = new EFDBContext())
            {
                Store(db, setting);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Find looks the row up by the key value passed, here Name. An existing row receives only
        /// Value and LastModified, so its stored LocalOnly is kept; a missing one is added as
        /// given.
        /// </summary>
        private static void Store(EFDBContext db, Setting setting)
        {
            Setting row = db.Settings.Find(setting.Name);

            if (row == null)
            {
                db.Settings.Add(setting);
            }
            else
            {
                row.Value = setting.Value;
                row.LastModified = setting.LastModified;
            }
        }

        /// <summary>
        /// Sets the property named like the setting from its text; text that does not parse is
        /// ignored.
        /// </summary>
        private void SetProperty(string name, string value)
        {
            PropertyInfo property = GetType().GetProperty(name);

            // A null value leaves the property unchanged, as does a name with no matching
            // property.
            if (property == null || value == null)
            {
                return;
            }

            if (property.PropertyType == typeof(bool))
            {
                // bool.TryParse accepts True or False in any case; other text such as 1 or yes
                // leaves the current value.
                if (bool.TryParse(value, out bool flag))
                {
                    property.SetValue(this, flag);
                }
            }
            else if (property.PropertyType == typeof(int))
            {
                // Invariant culture with NumberStyles.Integer allows a leading sign and
                // surrounding spaces but no group separators, so "3,000" is ignored while " 3000 "
                // sets 3000.
                if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
                {
                    property.SetValue(this, number);
                }
            }
            else if (property.PropertyType == typeof(UCBMachineMode))
            {
                // Case is ignored, so merchant gives MERCHANT; numeric text is also taken as the
                // underlying value, so "1" gives MERCHANT.
                if (Enum.TryParse(value, true, out UCBMachineMode mode))
                {
                    property.SetValue(this, mode);
                }
            }
            else if (property.PropertyType == typeof(string))
            {
                // Strings are assigned as they are, including empty text.
                property.SetValue(this, value);
            }
        }
    }
}
