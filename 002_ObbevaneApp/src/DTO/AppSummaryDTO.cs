/*
 * Flat record of one summary value for an app; IsFromDevice is an integer here, while Summary
 * holds it as a bool.
 */
using System;

namespace Obbevan.eApp.DTO
{
    public class AppSummaryDTO
    {
        public int AppId {get;set;} 
        public int Index {get;set;}
        public string Title {get;set;}
        public float Value {get;set;}
        public int IsFromDevice {get;set;}
        public int Color {get;set;}
        public int ReportId { get; set; }
    }
}
