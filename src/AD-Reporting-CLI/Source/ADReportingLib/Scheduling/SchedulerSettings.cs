/*
 * Models the scheduler XML file as a list of named schedules, each holding a query. Export
 * schedules add where the result is sent, and report schedules instead carry a list of management
 * actions. Load deserializes the whole file, and XmlInclude lets each schedule's subtype be read.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using ADReportingLib.ActiveDirectory;
using ADReportingLib.Exporting;

namespace ADReportingLib.Scheduling
{
    public class SchedulerSettings
    {
        public List<Schedule> Schedules { get; set; }

        public static SchedulerSettings Load(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (SchedulerSettings)new XmlSerializer(typeof(SchedulerSettings)).Deserialize(stream);
            }
        }
    }

    [XmlInclude(typeof(ExportSchedule)), XmlInclude(typeof(ReportSchedule))]
    public abstract class Schedule
    {
        public string Name { get; set; }

        public QueryInfo QueryInfo { get; set; }
    }

    public class ExportSchedule : Schedule
    {
        public ExportInfo ExportInfo { get; set; }
    }

    /// <summary>
    /// Runs management actions on the objects of its query
    /// </summary>
    public class ReportSchedule : Schedule
    {
        public List<Management.Actions.Action> Actions { get; set; }
    }
}
