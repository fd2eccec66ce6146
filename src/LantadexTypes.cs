/*
 * Property bags with no logic apart from LantadexReferenceField.ToString. The enums list the kinds
 * of object, chart, action, report, function result and engine that these properties take.
 */
using System.Collections.Generic;
using System.Drawing;

namespace JalneTia
{
    // Model classes and enums that LantadexAPI fills from the server's replies

    public class LantadexUserInfo
    {
        public bool AiTranscription { get; set; }
        public bool AiScanner { get; set; }
        public bool AiAssistant { get; set; }
        public bool AiImages { get; set; }
        public bool AiReports { get; set; }
    }

    public class LantadexProject
    {
        public string Name { get; set; }
        public Bitmap Image { get; set; }
    }

    public class LantadexObject
    {
        public string Name { get; set; }
        public LantadexObjectType ObjectType { get; set; }
        public string Category { get; set; }
        public Bitmap Image { get; set; }
    }

    /// <summary>
    /// Because None is ChartType's first member, a dashboard whose chart type is never set holds
    /// None, the enum's 0.
    /// </summary>
    public class LantadexDashboardObject : LantadexObject
    {
        public LantadexChartType ChartType { get; set; }
    }

    public class LantadexParam
    {
        public string Name { get; set; }
        /// <summary>
        /// In the tests the keys are the values a filter uses, and the entries are the text to
        /// show: "2" gives "Globex" and "false" gives "No".
        /// </summary>
        public Dictionary<string, string> Values { get; set; }
    }

    public class LantadexAction
    {
        public string Caption { get; set; }
        public LantadexActionType ActionType { get; set; }
        public string ForeignTable { get; set; }
        /// <summary>
        /// In the tests a Child action to "Clients" with ForeignColumns ["Id"] and LocalColumns
        /// ["Client"] matches an order's Client cell to a client's Id. A custom button's
        /// LocalColumns is empty.
        /// </summary>
        public List<string> ForeignColumns { get; set; }
        public List<string> LocalColumns { get; set; }
        public Bitmap Image { get; set; }
    }

    /// <summary>
    /// One REF cell. Name is its column and Value is the cell's key. RefTable, RefId and
    /// RefDisplayField name the table, its key column and the column to show, such as "Clients",
    /// "Id" and "Name" in the tests.
    /// </summary>
    public class LantadexReferenceField
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string RefTable { get; set; }
        public string RefId { get; set; }
        public string RefDisplayField { get; set; }

        // UpdateObject sends every property through ToString(), so a reference sends its value
        public override string ToString()
        {
            return Value;
        }
    }

    public class LantadexFunctionParam
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class LantadexFunctionResult
    {
        public LantadexFunctionResultType ResultType { get; set; }
        public string Content { get; set; }
        public List<object> ContentObjects { get; set; }
    }

    public enum LantadexObjectType { DataEntry, Report, Function, Dashboard }

    public enum LantadexChartType { None, Bar, Pie, Line }

    public enum LantadexActionType { CustomButton, Child }

    // Sent to the server as its int value
    public enum LantadexReportType { Html, Images, Pdf }

    public enum LantadexFunctionResultType { Map, Browse, Data, Message }

    public enum LantadexOpenAiEngine { Davinci, GPT, DALLE }
}
