/*
 * Builds timer settings from a positional string list. Items 0 to 12 must exist, and once the list
 * has more than 13 entries, items 13 to 15 are all read, so it must then hold at least 16. Most
 * values pass through lenient helpers, so bad text becomes 0 or false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obbevan.eApp.Entities
{
    public class TimerSettings
    {
        public int ID { get; set; }
        public int MODULEID { get; set; }
        public int LAYOUTID { get; set; }
        public bool HASTIMER { get; set; }
        public bool HASMANUAL { get; set; }
        public bool HASHOURLY { get; set; }
        public bool CANDELETE { get; set; }
        public bool VIEWOPTION { get; set; }
        public bool SHOWDESCRIPTION { get; set; }
        public string DESCRIPTIONFIELDTYPE { get; set; }
        public int DESCRIPTIONMODULE { get; set; }
        public List<string> DESCRIPTIONITEMS { get; set; }
        public bool HASCOMPLETE { get; set; }
        public string DescriptionValue { get; set; }
        public bool TIMERTYPE { get; set; }
        public string TIMERTYPEITEMS { get; set; } = "";
        public bool TIMERDIVIDE { get; set; }
        
        public TimerSettings(IList<string> items)
        {
            this.ID = INT(items[0]);
            this.MODULEID = INT(items[1]);
            this.LAYOUTID = INT(items[2]);
            this.HASTIMER = BOOL(items[3]);
            this.HASMANUAL = BOOL(items[4]);
            this.HASHOURLY = BOOL(items[5]);
            this.CANDELETE = BOOL(items[6]);
            this.VIEWOPTION = BOOL(items[7]);
            this.SHOWDESCRIPTION = BOOL(items[8]);
            this.DESCRIPTIONFIELDTYPE = items[9];
            this.DESCRIPTIONMODULE = INT(items[10]);
            this.DESCRIPTIONITEMS = LIST(items[11]);
            if (items[12] != null)
            {
                this.HASCOMPLETE = BOOL(items[12]);
            }

            if (items.Count > 13)
            {
                if (items[13] != null)
                {
                    this.TIMERTYPE = BOOL(items[13]);
                }
                if (items[14] != null)
                {
                    // If item 14 is null, TIMERTYPEITEMS keeps its "" default.
                    this.TIMERTYPEITEMS = items[14];
                }
                if (items[15] != null)
                {
                    this.TIMERDIVIDE = BOOL(items[15]);
                }

            }
        }
        /// <summary>
        /// Leaves every property at its default, with TIMERTYPEITEMS as "" and DESCRIPTIONITEMS
        /// null.
        /// </summary>
        public TimerSettings() { }
        /// <summary>
        /// TryParse leaves 0 on failure, so "abc" or null gives 0.
        /// </summary>
        private int INT(string val)
        {
            int integer = 0;
            int.TryParse(val, out integer);
            return integer;
        }
        /// <summary>
        /// Only "true" or "false" in any letter case parse; anything else, including "1", gives
        /// false.
        /// </summary>
        private bool BOOL(string val)
        {
            bool boolean = false;
            bool.TryParse(val, out boolean);
            return boolean;
        }
        /// <summary>
        /// Splits only on '\n', so a value without a newline, e.g. "A", yields an empty list; a
        /// null value throws at Contains.
        /// </summary>
        private List<string> LIST(string val)
        {
            List<String> List = new List<string>();

            if (val != "")
            {
                if (val.Contains("\n"))
                {
                    List = val.Split('\n').ToList();
                }
            }

            return List;
        }
    }
}
