/*
 * Runs one Active Directory reporting job from parsed command-line arguments. It either prints
 * help, or builds a query, an optional export and optional actions, taken from the arguments or
 * from a named schedule in the scheduler settings file. ExecuteCommandLineArgs sets the static
 * _schedule first, and GetQueryInfo and GetExportInfo read it, so the lookup must come before
 * them. Export runs before any actions, and any exception is logged and written to standard error
 * rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ADReportingCLI.Properties;
using ADReportingLib.ActiveDirectory;
using ADReportingLib.Configuration;
using ADReportingLib.Data.Filtering;
using ADReportingLib.Exporting;
using ADReportingLib.Exporting.Database;
using ADReportingLib.Helpers;
using ADReportingLib.Management;
using ADReportingLib.Management.Actions;
using ADReportingLib.Scheduling;
using ADCommon.Tracing;

namespace ADReportingCLI.CommandLine
{
    public sealed class CommandLineManager
    {
        /// <summary>
        /// Scheduler settings loaded from the configured file path, resolved relative to the
        /// assembly; GetSchedule loads them again and overwrites this field.
        /// </summary>
        private static SchedulerSettings _schedulerSettings;
        /// <summary>
        /// Schedule picked by name; while non-null it supplies the query, and the export or action
        /// list, in place of the arguments.
        /// </summary>
        private static Schedule _schedule;

        public static void ExecuteCommandLineArgs(CommandLineArgs args, ColumnsSettings columnsSettings)
        {
            try
            {
                if (args.ShowHelp)
                {
                    Console.WriteLine(Resources.Help);
                }
                else
                {
                    // Arguments are checked only when no schedule is named, because a schedule
                    // carries its own query and output settings.
                    if (string.IsNullOrEmpty(args.ScheduleName))
                    {
                        args.Validate(columnsSettings);
                    }

                    if (!string.IsNullOrEmpty(args.ScheduleName))
                    {
                        _schedulerSettings = SchedulerSettings.Load(Utilities.GetFullPathRelativeToAssembly(Settings.Default.SchedulerSettingsFilePath));
                        _schedule = GetSchedule(args.ScheduleName);
                        // An unknown schedule name prints a message and returns before any query,
                        // export or action runs.
                        if (_schedule == null)
                        {
                            Console.WriteLine(Resources.ErrorScheduleNotFound, args.ScheduleName);
                            return;
                        }
                    }

                    QueryInfo queryInfo = GetQueryInfo(args, columnsSettings);
                    ExportInfo exportInfo = GetExportInfo(args);
                    ADReportingLib.Management.Actions.Action action = GetAction(args);

                    // A null exportInfo means there is no export schedule and no format argument,
                    // so this run has only actions or nothing to do.
                    if (exportInfo != null)
                    {
                        Console.WriteLine(Resources.Exporting);
                        Exporter.Export(queryInfo, exportInfo, columnsSettings);
                        Console.WriteLine(Resources.Done);
                    }

                    List<ADReportingLib.Management.Actions.Action> actions = null;
                    // Without a schedule, the single action from the arguments is used; with a
                    // ReportSchedule, its action list is used and any action argument is ignored;
                    // any other schedule leaves actions null, so only the export runs.
                    if (_schedule == null)
                    {
                        if (action != null)
                        {
                            actions = new List<ADReportingLib.Management.Actions.Action> { action };
                        }
                    }
                    else if (_schedule is ReportSchedule)
                    {
                        actions = ((ReportSchedule)_schedule).Actions;
                    }

                    // A null or empty list skips the action phase, so nothing is printed about
                    // actions.
                    if (actions != null && actions.Count > 0)
                    {
                        int actionReportObjectsCount;
                        int actionReportSuccessCount;
                        int actionReportFailedCount;
                        List<string> actionReportFailedNames;
                        int actionReportPermissionFailedCount;

                        Console.WriteLine(Resources.ExecutingAction);
                        ActionsExecuter.ExecuteActions(queryInfo, actions, columnsSettings, out actionReportObjectsCount, out actionReportSuccessCount, out actionReportPermissionFailedCount, out actionReportFailedCount, out actionReportFailedNames);

                        Console.WriteLine(Resources.ActionReportObjectsCount, actionReportObjectsCount);
                        Console.WriteLine(Resources.ActionReportSuccessCount, actionReportSuccessCount);
                        Console.WriteLine(Resources.ActionReportFailedCount, actionReportFailedCount);
                        // Failed object names are printed only when there are failures, joined
                        // with commas, for example "A,B".
                        if (actionReportFailedCount > 0)
                        {
                            Console.WriteLine(Resources.ActionReportFailedNames, string.Join(",", actionReportFailedNames));
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // The full exception goes to the log, while the console shows only the localized
                // error label and the message.
                Logger.Error(exc, "ExecuteCommandLineArgs");
                Console.Error.Write("{0}: {1}", Resources.Error, exc.Message);
            }
        }

        /// <summary>
        /// With a schedule, its QueryInfo is returned unchanged and the query arguments are
        /// ignored. Otherwise a new query is built from the arguments: a preset column list takes
        /// priority over explicit column IDs, and no object class defaults to users. Credentials
        /// are copied only when a username is given, so a password on its own is dropped.
        /// </summary>
        private static QueryInfo GetQueryInfo(CommandLineArgs args, ColumnsSettings columnsSettings)
        {
            QueryInfo queryInfo;
            if (_schedule != null)
            {
                queryInfo = _schedule.QueryInfo;
            }
            else
            {
                queryInfo = new QueryInfo
                {
                    OUs = args.OUs,
                };

                if (!string.IsNullOrEmpty(args.PresetColumnListID))
                {
                    queryInfo.ColumnsIDs = columnsSettings.GetPresetColumnListByID(args.PresetColumnListID).ColumnIDs;
                }
                else
                {
                    queryInfo.ColumnsIDs = args.ColumnIDs;
                }

                if (args.Objects == ObjectClass.None)
                {
                    queryInfo.ObjectClasses = ObjectClass.Users;
                }
                else
                {
                    queryInfo.ObjectClasses = args.Objects;
                }

                queryInfo.DomainName = args.Domain;
                queryInfo.DCs = args.DCs;
                queryInfo.ClientTimeout = args.ClientTimeout;
                if (!string.IsNullOrEmpty(args.Username))
                {
                    queryInfo.Username = args.Username;
                    queryInfo.Password = args.Password;
                }
                queryInfo.DataSort = args.Sort;
                queryInfo.DataFilter = args.Filter;
                if (!string.IsNullOrEmpty(args.QuickFilter))
                {
                    // The quick filter name is matched case-insensitively. An unknown name makes
                    // Enum.Parse throw, and the outer catch in ExecuteCommandLineArgs reports it.
                    queryInfo.QuickFilter = (QuickFilterType?)(Enum.Parse(typeof(QuickFilterType), args.QuickFilter, true));
                    switch (queryInfo.QuickFilter)
                    {
                        case QuickFilterType.RecentlyCreated:
                        case QuickFilterType.RecentlyModified:
                        case QuickFilterType.PasswordsExpireinDays:
                        case QuickFilterType.LockedOutForDays:
                        case QuickFilterType.InactiveDays:
                        case QuickFilterType.Expired:
                        case QuickFilterType.NotExpiredOrExpireInXDays:
                        case QuickFilterType.LastLogonMoreThanNDays:
                        case QuickFilterType.LastLogonLessThanNDays:
                        case QuickFilterType.PasswordExpired:
                            // The day-based filters take their first parameter as an integer after
                            // trimming, so " 30" becomes 30 and is stored as a one-element object
                            // array. A missing or non-numeric parameter throws. Filter types not
                            // listed here get no parameters.
                            int days = int.Parse(args.QuickFilterParameters[0].Trim());
                            queryInfo.QuickFilterParameters = new object[] { days };
                            break;
                    }
                }
            }
            return queryInfo;
        }

        /// <summary>
        /// An ExportSchedule's ExportInfo wins. A ReportSchedule falls through to the format
        /// argument, and no format gives null. Each file format writes to the FileName argument
        /// with the Override option.
        /// </summary>
        private static ExportInfo GetExportInfo(CommandLineArgs args)
        {
            ExportInfo exportInfo;
            ExportSchedule exportSchedule;
            if (_schedule != null && (exportSchedule = _schedule as ExportSchedule) != null)
            {
                exportInfo = exportSchedule.ExportInfo;
            }
            else if (args.Format == null)
            {
                exportInfo = null;
            }
            else
            {
                switch (args.Format.Value)
                {
                    case ExportFormat.Database:
                        // If no table action is given, Fail is used.
                        exportInfo = new DatabaseExportInfo
                        {
                            ConnectionString = args.DBConnectionString,
                            TableName = args.TableName,
                            TableAction = (args.TableAction != null) ? args.TableAction.Value : DBTableAction.Fail,
                        };
                        break;

                    case ExportFormat.CSV:
                        // CSV is the only file format here that takes an encoding, and it defaults
                        // to UTF-8 when none is given.
                        exportInfo = new CSVExportInfo
                        {
                            FilePath = args.FileName,
                            ExportOptions = FileExportOption.Override,
                            Encoding = (args.Encoding != null) ? args.Encoding.Value : FileEncoding.UTF8,
                        };
                        break;

                    case ExportFormat.Excel93:
                        exportInfo = new XLSExportInfo
                        {
                            FilePath = args.FileName,
                            ExportOptions = FileExportOption.Override,
                        };
                        break;
                    case ExportFormat.Excel2007:
                        exportInfo = new XLSXExportInfo
                        {
                            FilePath = args.FileName,
                            ExportOptions = FileExportOption.Override,
                        };
                        break;

                    case ExportFormat.PDF:
                        exportInfo = new PDFExportInfo
                        {
                            FilePath = args.FileName,
                            ExportOptions = FileExportOption.Override,
                        };
                        break;

                    default:
                        // A format not handled above throws, and the message is reported through
                        // the catch in ExecuteCommandLineArgs.
                        throw new Exception(string.Format(Resources.ErrorUnsupportedExportFormat, args.Format.Value));
                }
            }

            return exportInfo;
        }

        /// <summary>
        /// Maps the action argument to an action object, or returns null when no action was given.
        /// The single ActionParameter string serves as the destination OU for Move, the group DN
        /// for the group actions, and the date for SetExpiryDate.
        /// </summary>
        private static ADReportingLib.Management.Actions.Action GetAction(CommandLineArgs args)
        {
            if (args.Action == null)
            {
                return null;
            }
            else
            {
                ADReportingLib.Management.Actions.Action action;

                switch (args.Action.Value)
                {
                    case ActionType.Enable:
                        action = new EnableAction();
                        break;

                    case ActionType.Disable:
                        action = new DisableAction();
                        break;

                    case ActionType.Delete:
                        action = new DeleteAction();
                        break;

                    case ActionType.Move:
                        action = new MoveAction { DestinationOU = args.ActionParameter };
                        break;

                    case ActionType.AddToGroup:
                        action = new AddToGroupAction { GroupDN = args.ActionParameter };
                        break;

                    case ActionType.RemoveFromGroup:
                        action = new RemoveFromGroupAction { GroupDN = args.ActionParameter };
                        break;

                    case ActionType.RemoveFromAllGroups:
                        action = new RemoveFromAllGroupsAction();
                        break;

                    case ActionType.SetExpiryDate:
                        // DateTime.Parse uses the current culture, so the accepted date layout
                        // depends on the machine, and an unparsable value throws to the caller.
                        action = new SetExpiryDateAction { ExpiryDate = DateTime.Parse(args.ActionParameter) };
                        break;

                    default:
                        // Any action type not listed yields null, so ExecuteCommandLineArgs runs
                        // no action for it.
                        action = null;
                        break;
                }

                return action;
            }
        }

        /// <summary>
        /// Returns the first schedule whose name matches under a case-insensitive current-culture
        /// comparison. If two schedules share a name, the first in the settings wins, and an empty
        /// name or no match returns null.
        /// </summary>
        private static Schedule GetSchedule(string scheduleName)
        {
            Schedule schedule = null;
            if (!string.IsNullOrEmpty(scheduleName))
            {
                // The settings are reloaded here, so the lookup always reads the file as it is on
                // disk now.
                _schedulerSettings = SchedulerSettings.Load(Utilities.GetFullPathRelativeToAssembly(Settings.Default.SchedulerSettingsFilePath));

                //Look up the specific schedule by name
                foreach (Schedule sch in _schedulerSettings.Schedules.Where(sch => sch.Name.Equals(scheduleName, StringComparison.CurrentCultureIgnoreCase)))
                {
                    schedule = sch;
                    break;
                }
            }

            return schedule;
        }
    }
}
