/*
 * Flat row carrying one report value tied to a record, with SkinAction, Type, Synced, RecordCached
 * and ParentCached stored as integers.
 */
using System;

namespace Obbevan.eApp.DTO
{
        public class ReportDataCommandDTO
        {
           	public string ColumnId {get;set;}
		public string Value { get; set; }
		public int RecordId {get;set;}
		public int SkinAction { get; set; }
		public int Type {get;set;}
		public int Synced {get;set;}
		public int RecordCached {get;set;}
		public int ParentCached { get; set; }
        }
}
