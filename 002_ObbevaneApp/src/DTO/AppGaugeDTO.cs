/*
 * Flat record of one gauge for an app, placed by Index and linked to a report through ReportId.
 */
using System;

namespace Obbevan.eApp.DTO
{
    public class AppGaugeDTO
    {
        public int    AppId {get;set;} 
        public int    Index {get;set;}
        public string Label {get;set;}
        public float  Value {get;set;}
        public float  Threshold {get;set;}
        public int    Color {get;set;}
        public int ReportId { get; set; }
    }
}
