/*
 * Turns slash-style command-line switches into a CommandLineArgs object and then checks that the
 * combination is complete. Parse matches each argument against a /name:value pattern, upper-cases
 * the name and stores the trimmed value, converting list and enum switches through the private
 * helpers. Unknown switches and arguments without a slash are skipped. Validate runs separately
 * and needs the loaded ColumnsSettings to resolve column and preset IDs. It throws on the first
 * rule that fails, so Parse must run first and Validate before the values are relied on.
 */
using System;
using ADReportingLib.ActiveDirectory;
using ADReportingLib.Configuration;
using ADReportingLib.Data.Filtering;
using ADReportingLib.Exporting;
using ADReportingLib.Exporting.Database;
using ADReportingLib.Management;
using System.Text.RegularExpressions;
using ADCommon.Tracing;
using ADReportingCLI.Properties;

namespace ADReportingCLI.CommandLine
{
    public class CommandLineArgs
    {
        #region Constants
        /// <summary>
        /// Default choices for objects, file encoding and table action. Parse does not assign them,
        /// so Objects stays at the enum's zero value and Encoding and TableAction stay null when
        /// their switches are absent.
        /// </summary>
        public const ObjectClass DefaultObjectClass = ObjectClass.Users;
        public const FileEncoding DefaultFileEncoding = FileEncoding.ASCII;
        public const DBTableAction DefaultTableAction = DBTableAction.Drop;
        #endregion

        #region Properties
        public bool ShowHelp { get; private set; }

        public string Language { get; private set; }

        public bool EnableLogging { get; private set; }
        
        public string Domain { get; private set; }

        public string[] DCs { get; private set; }

        /// <summary>
        /// The constructor sets this to -1 to mean no timeout was given, and Parse replaces it only
        /// with a positive integer.
        /// </summary>
        public int ClientTimeout { get; private set; }

        public string Username { get; private set; }

        public string Password { get; private set; }

        public string[] OUs { get; private set; }

        public ObjectClass Objects { get; private set; }

        /// <summary>
        /// Raw comma-separated column IDs; Validate splits them and checks each against the columns
        /// settings.
        /// </summary>
        public string ColumnIDs { get; private set; }

        public string PresetColumnListID { get; private set; }

        public string Filter { get; private set; }

        public string QuickFilter { get; private set; }

        public string[] QuickFilterParameters { get; private set; }

        public string Sort { get; private set; }

        /// <summary>
        /// Null when /format is missing or its value is not a recognised name, and Validate treats
        /// both cases the same.
        /// </summary>
        public ExportFormat? Format { get; private set; }

        public string FileName { get; private set; }

        public FileEncoding? Encoding { get; private set; }

        public string DBConnectionString { get; private set; }

        public string TableName { get; private set; }

        public DBTableAction? TableAction { get; private set; }

        public ActionType? Action { get; private set; }

        /// <summary>
        /// Unlike the other properties, ActionParameter and ScheduleName have public setters, so
        /// code outside Parse can change them after parsing.
        /// </summary>
        public string ActionParameter { get; set; }

        public string ScheduleName { get; set; }
        #endregion

        public CommandLineArgs()
        {
            ClientTimeout = -1;
        }

        #region Methods
        public static CommandLineArgs Parse(string[] args)
        {
            // A single element means only the program path from Environment.GetCommandLineArgs is
            // present, so Program shows help. An empty array still returns an empty object.
            if (args.Length == 1) return null;
            var retVal = new CommandLineArgs();

            for (var i = 0; i < args.Length; i++)
            {
                // The pattern is not anchored, so it finds the first slash anywhere in the
                // argument. The name runs up to the first colon and everything after that colon is
                // the value. Example: /file:C:\out.csv gives name FILE and value C:\out.csv, and
                // /log gives name LOG and an empty value.
                var match = Regex.Match(args[i], @"/([^:]+):?(.*)");

                if (!match.Success) continue;

                // The name is upper-cased but not trimmed, so switch names are case-insensitive,
                // and a repeated switch overwrites the earlier value.
                var name = match.Groups[1].Value.ToUpper();
                var value = match.Groups[2].Value.Trim();

                switch (name)
                {
                    case "?":
                    case "HELP":
                        retVal.ShowHelp = true;
                        break;

                    case "LANG":
                        retVal.Language = value;
                        break;

                    case "LOG":
                        retVal.EnableLogging = true;
                        break;

                    case "DOMAIN":
                        retVal.Domain = value;
                        break;

                    case "DC":
                        // Empty entries are dropped, so /dc:a,,b yields two controllers; entries
                        // are not trimmed.
                        retVal.DCs = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        break;

                    case "TIMEOUT":
                        int timeout;
                        // Non-numeric, zero or negative values are ignored, which leaves the -1
                        // from the constructor.
                        if (int.TryParse(value, out timeout) && timeout > 0)
                        {
                            retVal.ClientTimeout = timeout;
                        }
                        break;

                    case "USERNAME":
                        retVal.Username = value;
                        break;

                    case "PASSWORD":
                        retVal.Password = value;
                        break;

                    case "OU":
                        // The separator comes from application settings rather than a fixed comma,
                        // and empty segments are dropped.
                        retVal.OUs = value.Split(new[] { Settings.Default.OUsSplitCharacter },
                                                 StringSplitOptions.RemoveEmptyEntries);
                        break;

                    case "OBJECTS":
                        retVal.Objects = ParseObjects(value);
                        break;

                    case "COLUMNS":
                        retVal.ColumnIDs = value;
                        break;

                    case "PRESET":
                        retVal.PresetColumnListID = value;
                        break;

                    case "FILTER":
                        retVal.Filter = value;
                        break;

                    case "QUICKFILTER":
                        retVal.QuickFilter = value;
                        break;

                    case "QUICKFILTERPARAMS":
                        // The values are split without trimming; Validate trims the single day
                        // count itself before parsing it.
                        retVal.QuickFilterParameters = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        break;

                    case "SORT":
                        retVal.Sort = value;
                        break;

                    case "FORMAT":
                        retVal.Format = GetExportFormat(value);
                        break;

                    case "FILE":
                        retVal.FileName = value;
                        break;

                    case "ENCODING":
                        retVal.Encoding = GetFileEncoding(value);
                        break;

                    case "CONNECTIONSTRING":
                        retVal.DBConnectionString = value;
                        break;

                    case "TABLENAME":
                        retVal.TableName = value;
                        break;

                    case "TABLEACTION":
                        retVal.TableAction = GetDBTableAction(value);
                        break;

                    case "ACTION":
                        retVal.Action = GetActionType(value);
                        break;

                    case "ACTIONPARAM":
                        retVal.ActionParameter = value;
                        break;

                    case "SCHEDULE":
                        retVal.ScheduleName = value;
                        break;                        
                }
            }

            return retVal;
        }

        /// <summary>
        /// Checks required values in a fixed order: domain, OUs, columns or preset, preset
        /// existence, quick filter, column IDs, then format and action. Each rule throws with a
        /// localized resource message, so a caller sees only the first problem found.
        /// </summary>
        public void Validate(ColumnsSettings columnsSettings)
        {
            if (string.IsNullOrEmpty(Domain))
            {
                throw new ArgumentException(Resources.ErrorMissingDomain);
            }

            if (OUs == null || OUs.Length == 0)
            {
                throw new ArgumentException(Resources.ErrorMissingOU);
            }

            if (string.IsNullOrEmpty(ColumnIDs) && string.IsNullOrEmpty(PresetColumnListID))
            {
                throw new ArgumentException(Resources.ErrorMissingColumnsIDsAndPresetID);
            }

            if (!string.IsNullOrEmpty(PresetColumnListID))
            {
                if (columnsSettings.GetPresetColumnListByID(PresetColumnListID) == null)
                {
                    throw new ArgumentException(string.Format(Resources.ErrorPresetDoesntExist, PresetColumnListID));
                }
            }
            if (!string.IsNullOrEmpty(QuickFilter))
            {

                QuickFilterType filter;
                try
                {
                    // The value is matched case-insensitively against the enum names. A parse
                    // failure is logged and replaced by a message naming the bad value.
                    filter = (QuickFilterType)Enum.Parse(typeof(QuickFilterType), QuickFilter, ignoreCase: true);
                }
                catch(Exception ex)
                {
                    Logger.Error(ex, "Validate");
                    throw new Exception(string.Format(Resources.ErrorInvalidQuickFilterType, QuickFilter));
                }

                switch (filter)
                {
                    case QuickFilterType.RecentlyCreated:
                    case QuickFilterType.RecentlyModified:
                    case QuickFilterType.PasswordsExpireinDays:
                    case QuickFilterType.LockedOutForDays:
                    case QuickFilterType.InactiveDays:
                        // Day-based filters need exactly one positive integer. Example:
                        // /quickfilterparams:30 passes, 30,60 fails on the count and 0 fails on
                        // the sign. An empty value arrives as no parameters because Parse drops
                        // empty entries.
                        if (QuickFilterParameters == null ||
                            QuickFilterParameters.Length == 0)
                            throw new Exception(Resources.ErrorMissingQuickFilterParameters);

                        int quickFilterDays;
                        if (!(QuickFilterParameters.Length == 1
                            && !string.IsNullOrEmpty(QuickFilterParameters[0])
                            && int.TryParse(QuickFilterParameters[0].Trim(), out quickFilterDays)
                            && quickFilterDays > 0))
                            throw new Exception(Resources.ErrorInvalidQuickFilterParameters);
                        break;

                    default:
                        break;
                }
            }
            if (!string.IsNullOrEmpty(ColumnIDs))
            {
                // The IDs are split on commas without trimming or dropping empties, so each ID is
                // looked up exactly as typed, including any spaces.
                var arrayIds = ColumnIDs.Split(',');
                foreach (var id in arrayIds)
                {
                    if (columnsSettings.GetColumnByID(id) == null)
                    {
                        throw new ArgumentException(string.Format(Resources.ErrorColumnDoesNotExist, id));
                    }
                }
            }

            // At least one of an export format or an action is required, and both may be given
            // together.
            if (!Format.HasValue && !Action.HasValue)
            {
                throw new ArgumentException(Resources.ErrorMissingFormatAndAction);
            }

            if (Format.HasValue)
            {
                // Database export needs a connection string and a table name, and the file formats
                // need a file name. Encoding and TableAction are not required by any rule here.
                switch (Format.Value)
                {
                    case ExportFormat.Database:
                        if (string.IsNullOrEmpty(DBConnectionString))
                        {
                            throw new ArgumentException(Resources.ErrorMissingConnectionString);
                        }
                        if (string.IsNullOrEmpty(TableName))
                        {
                            throw new ArgumentException(Resources.ErrorMissingTableName);
                        }
                        break;
                    case ExportFormat.CSV:
                    case ExportFormat.Excel93:
                    case ExportFormat.Excel2007:
                    case ExportFormat.PDF:
                        if (string.IsNullOrEmpty(FileName))
                        {
                            throw new ArgumentException(Resources.ErrorMissingFileName);
                        }
                        break;
                }
            }

            // With no action the checks end here, so only the format rules above apply.
            if (!Action.HasValue) return;
            switch (Action.Value)
            {
                case ActionType.AddToGroup:
                case ActionType.RemoveFromGroup:
                case ActionType.Move:
                    if (string.IsNullOrEmpty(ActionParameter))
                    {
                        throw new ArgumentException(Resources.ErrorMissingActionParameter);
                    }
                    break;
                case ActionType.SetExpiryDate:
                    if (string.IsNullOrEmpty(ActionParameter))
                    {
                        throw new ArgumentException(Resources.ErrorMissingActionParameter);
                    }
                    // DateTime.TryParse uses the current culture, which Program sets from the
                    // default language or /lang, so the accepted date layouts depend on it.
                    if (!DateTime.TryParse(ActionParameter, out _))
                    {//only DateTime format will be accepted
                        throw new ArgumentException(Resources.ErrorInvalidActionParameterDateFormat);
                    }
                    break;
                case ActionType.Enable:
                case ActionType.Disable:
                case ActionType.Delete:
                case ActionType.RemoveFromAllGroups:
                    //No parameters are needed;
                    break;
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Builds a flag combination by OR-ing each recognised comma-separated name after trimming
        /// and upper-casing it. Example: "users, groups" gives Users | Groups. Unknown names are
        /// skipped, so input with no recognised name returns zero.
        /// </summary>
        private static ObjectClass ParseObjects(string input)
        {
            var retVal = (ObjectClass)0;

            var arrayInput = input.Split(',');
            for (var i = 0; i < arrayInput.Length; i++)
            {
                switch (arrayInput[i].Trim().ToUpper())
                {
                    case "USERS":
                        retVal = retVal | ObjectClass.Users;
                        break;
                    case "COMPUTERS":
                        retVal = retVal | ObjectClass.Computers;
                        break;
                    case "GROUPS":
                        retVal = retVal | ObjectClass.Groups;
                        break;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Maps the short format names case-insensitively: xls to Excel93, xlsx to Excel2007 and db
        /// to Database. Any other value returns null.
        /// </summary>
        private static ExportFormat? GetExportFormat(string value)
        {
            switch (value.ToUpper())
            {
                case "CSV":
                    return ExportFormat.CSV;
                case "XLS":
                    return ExportFormat.Excel93;
                case "XLSX":
                    return ExportFormat.Excel2007;
                case "PDF":
                    return ExportFormat.PDF;
                case "DB":
                    return ExportFormat.Database;
            }
            return null;
        }

        /// <summary>
        /// Like GetExportFormat, this returns null for an unrecognised name, which leaves the
        /// property unset.
        /// </summary>
        private static FileEncoding? GetFileEncoding(string value)
        {
            switch (value.ToUpper())
            {
                case "ASCII":
                    return FileEncoding.ASCII;
                case "UNICODE":
                    return FileEncoding.Unicode;
                case "UTF8":
                    return FileEncoding.UTF8;
            }
            return null;
        }

        private static DBTableAction? GetDBTableAction(string value)
        {
            switch (value.ToUpper())
            {
                case "NONE":
                    return DBTableAction.None;
                case "CREATE":
                    return DBTableAction.Create;
                case "TRUNCATE":
                    return DBTableAction.Truncate;
                case "DROP":
                    return DBTableAction.Drop;
            }
            return null;
        }

        /// <summary>
        /// Names must match the enum spelling with no spaces, for example removefromallgroups;
        /// anything else returns null.
        /// </summary>
        private static ActionType? GetActionType(string value)
        {
            switch (value.ToUpper())
            {
                case "ENABLE":
                    return ActionType.Enable;
                case "DISABLE":
                    return ActionType.Disable;
                case "DELETE":
                    return ActionType.Delete;
                case "MOVE":
                    return ActionType.Move;
                case "ADDTOGROUP":
                    return ActionType.AddToGroup;
                case "REMOVEFROMGROUP":
                    return ActionType.RemoveFromGroup;
                case "REMOVEFROMALLGROUPS":
                    return ActionType.RemoveFromAllGroups;
                case "SETEXPIRYDATE":
                    return ActionType.SetExpiryDate;
            }
            return null;
        }
        #endregion
    }
}
