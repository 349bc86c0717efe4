/*
 * JSON-mapped description of a quick action. Newtonsoft.Json binds each property to the upper-case
 * key in its JsonProperty attribute, so the C# names can change but the attribute strings must
 * match the payload. The root holds an id, QR scan definitions, and new-record and new-report
 * definitions. Each scan definition nests its own detail layout, buttons and reports.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
namespace Obbevan.eApp.Entities
{
    public class QuickAction
    {
        [JsonProperty("ID")]
        public int ID { get; set; }
        /// <summary>
        /// When a key is absent from the JSON, its list stays null rather than empty, so readers of
        /// these lists need a null check.
        /// </summary>
        [JsonProperty("QA_SCANQRCODES")]        
        public List<QAScanQRCode> QaScanCodes { get; set; }
        [JsonProperty("NEW_RECORD_DEFINITIONS")]
        public List<NewRecordDefinition> NEWRECORDDEFINITIONS { get; set; }
        [JsonProperty("NEW_REPORT_DEFINITIONS")]
        public List<NewReportDefinition> NEWREPORTDEFINITIONS { get; set; }
        /// <summary>
        /// This property has no JsonProperty attribute, so Newtonsoft matches it by the name XML,
        /// ignoring case when reading.
        /// </summary>
        public string XML { get; set; }
        public class QAScanQRCode
        {
            [JsonProperty("NAME")]
            public string NAME { get; set; }
            [JsonProperty("PMODNAME")]
            public string PMODNAME { get; set; }
            [JsonProperty("PRIMARYMODULE")]
            public int PRIMARYMODULE { get; set; }
            [JsonProperty("SKIN")]
            public int SKIN { get; set; }
            [JsonProperty("QRFIELD")]
            public string QRFIELD { get; set; }
            [JsonProperty("SCANBUTTONLABEL")]
            public string SCANBUTTONLABEL { get; set; }
            [JsonProperty("IDENTIFIERFIELD")]
            public string IDENTIFIERFIELD { get; set; }
            [JsonProperty("IDENTIFIERFIELD_LABEL")]
            public string IDENTIFIERFIELD_LABEL { get; set; }
            /// <summary>
            /// The dictionary has int keys, so Newtonsoft must convert each JSON property name to
            /// an int; a non-numeric key makes deserialization fail.
            /// </summary>
            [JsonProperty("CHILDIDENTIFIERFIELD")]
            public Dictionary<int, string> CHILDIDENTIFIERFIELD { get; set; }
            [JsonProperty("PICTUREFIELD")]
            public string PICTUREFIELD { get; set; }
            [JsonProperty("DETAILLAYOUT")]
            public List<LayoutDetail> DETAILLAYOUT { get; set; }
            [JsonProperty("QA_BUTTONS")]
            public List<QAButton> QABUTTONS { get; set; }
            [JsonProperty("QA_REPORTS")]
            public List<QAReport> QaReports { get; set; }
        }
        /// <summary>
        /// Button entry under QA_BUTTONS that points at a skin within an app.
        /// </summary>
        public class QAButton
        {
            [JsonProperty("LABEL")]
            public string LABEL { get; set; }
            [JsonProperty("SKINID")]
            public int SKINID{ get; set; }
            [JsonProperty("APPID")]
            public int APPID  { get; set; }
        }
        /// <summary>
        /// Has the same fields as QAButton, plus a report id and a READONLY boolean.
        /// </summary>
        public class QAReport
        {
            [JsonProperty("LABEL")]
            public string LABEL { get; set; }
            [JsonProperty("SKINID")]
            public int SKINID { get; set; }
            [JsonProperty("APPID")]
            public int APPID { get; set; }
            [JsonProperty("REPORTID")]
            public int REPORTID { get; set; }
            [JsonProperty("READONLY")]
            public bool READONLY { get; set; }
        }
        public class LayoutDetail
        {
            [JsonProperty("FIELDID")]
            public string FIELDID { get; set; }
            [JsonProperty("LABEL")]
            public string LABEL { get; set; }
            [JsonProperty("FIELDTYPE")]
            public string FIELDTYPE { get; set; }

        }
        public class NewRecordDefinition
        {
            [JsonProperty("SKINID")]
            public int SKINID { get; set; }
            [JsonProperty("APPID")]
            public int APPID { get; set; }
        }
        public class NewReportDefinition
        {
            [JsonProperty("REPORTNAME")]
            public string REPORTNAME { get; set; }
            [JsonProperty("REPORTID")]
            public int REPORTID { get; set; }
            [JsonProperty("APPID")]
            public int APPID { get; set; }
        }
    }
}
