/*
 * Models the XML columns configuration. Each column maps an ID and a display name to a directory
 * attribute and a value type, and each preset holds a list of column IDs. Load deserializes the
 * whole file, and the two lookups then find entries by ID, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace ADReportingLib.Configuration
{
    public enum ColumnType
    {
        Text,
        Date,
        FileTime
    }

    public class Column
    {
        [XmlAttribute]
        public string ID { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Attribute { get; set; }

        [XmlAttribute]
        public ColumnType Type { get; set; }
    }

    public class PresetColumnList
    {
        [XmlAttribute]
        public string ID { get; set; }

        /// <summary>
        /// The IDs are held as one string, not as a list.
        /// </summary>
        [XmlAttribute]
        public string ColumnIDs { get; set; }
    }

    public class ColumnsSettings
    {
        #region Properties
        [XmlArrayItem("Column")]
        public List<Column> Columns { get; set; }

        [XmlArrayItem("Preset")]
        public List<PresetColumnList> Presets { get; set; }
        #endregion

        #region Methods
        public static ColumnsSettings Load(string path)
        {
            // The file is opened read-only and is closed when deserializing ends, even if it
            // throws.
            using (var stream = File.OpenRead(path))
            {
                return (ColumnsSettings)new XmlSerializer(typeof(ColumnsSettings)).Deserialize(stream);
            }
        }

        public Column GetColumnByID(string id)
        {
            // Returns the first column whose ID matches when case is ignored, or null when none
            // matches.
            return Columns.FirstOrDefault(c => c.ID.Equals(id, StringComparison.OrdinalIgnoreCase));
        }

        public PresetColumnList GetPresetColumnListByID(string id)
        {
            return Presets.FirstOrDefault(p => p.ID.Equals(id, StringComparison.OrdinalIgnoreCase));
        }
        #endregion
    }
}
