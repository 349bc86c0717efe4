using System;
using System.Collections.Generic;

namespace Obbevan.eApp.Entities
{
    /// <summary>
    /// Field metadata; the PLI fields are filled by PLIData.
    /// </summary>
    public class FieldInfo
    {
        public string Id { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// Indicates an MSP numeric field that if left empty will increment the field's initial (or last synced) value by one.
        /// </summary>
        public bool Increment { get; set; }
        public bool IsScannable { get; set; }
        public IList<string> Items { get; set; }
        public bool Required { get; set; }
		public bool Retain { get; set; }
        public bool AllowDuplicates { get; set; }
        public bool ReadOnly { get; set; }
        public FieldType Type { get; set; }
        public string PLIAction { get; set; }
        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public string MSG { get; set; } = "";
        public TimerSettings TIMERSETTINGS;
    }
}
