/*
 * Parses and rebuilds a delimited text block. Text before the first 'º' is a header, and text
 * after it holds rows. The header splits on '»' into '·'-separated parent records and
 * '|'-separated field definitions ("id:type:label:action:items"). Each record reads
 * "systemId¬id±value¶id±value...". The constructor builds GetFieldType first so that row parsing
 * can look up each field's type. GetString writes the stored header back unchanged, then the
 * current rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Obbevan.eApp.Entities
{
    public class PLIData
    {
        /// <summary>
        /// One record. The constructor keeps the raw text in OriginalString and splits it into
        /// SystemID and a list of id/value fields.
        /// </summary>
        public class PLIRecord
        {
            public bool Adding = false;
			public int GUID = 0;
            public int SystemID { get; set; }

			public List<Field> Fields = new List<Field>();

			public string OriginalString = "";

			public class Field
			{
				public string ID { get; set; }
				public string Value { get; set; }
			}

			public PLIRecord(string rec, Dictionary<string, FieldInfo> fieldInfoDictionary = null)
			{
				OriginalString = rec;

				// An int taken from a new Guid, so two parses of the same text get different
				// values.
				GUID = Guid.NewGuid().GetHashCode();

				// For "12¬a±x¶b±y", SystemID is 12. A part before '¬' that is not an integer makes
				// int.Parse throw FormatException.
				string nextid = rec.Split('¬')[0];
				SystemID = int.Parse(nextid);

				// Only the segment between the first and second '¬' is kept; anything after a
				// second '¬' is dropped.
				rec = rec.Split('¬')[1];

				foreach (string val in rec.Split('¶'))
				{
					// Without field info (the header's parent records), a value containing 'À'
					// keeps the part after the first 'À'. For example, "7ÀAcme" becomes "Acme".
					if (fieldInfoDictionary == null)
					{
						// A pair with no '±' makes this indexing throw IndexOutOfRangeException.
						string v = val.Split('±')[1];
						v = v.Contains("À") ? v.Split('À')[1] : v;

						Fields.Add(new Field()
                        {
                            ID = val.Split('±')[0],
                            Value = v
                        });
					}
					else
					{
                        string v = val.Split('±')[1];
                        // The indexer throws KeyNotFoundException when a row field id is not
                        // declared in the header, so every row field must appear in the field
                        // list.
                        switch(fieldInfoDictionary[val.Split('±')[0]].Type)
                        {
                            // Relationship values drop the 'À' prefix, and "0" becomes empty:
                            // "7ÀAcme" gives "Acme", and "0" gives "". All other types keep the
                            // raw value.
                            case FieldType.Relationship:
                                v = v.Contains("À") ? v.Split('À')[1] : v;
                                v = (v == "0" ? "" : v);
                                break;
                            case FieldType.Image:
                                break;
                            case FieldType.Signature:
                                break;

                        }

                        Fields.Add(new Field()
                        {
                            
                            ID = val.Split('±')[0],
                            Value = v
                        });
					}
				}
			}
        }

        /// <summary>
        /// Field definitions keyed by id. The constructor fills this map, and each row's
        /// constructor reads it.
        /// </summary>
        public Dictionary<string, FieldInfo> GetFieldType = new Dictionary<string, FieldInfo>();

        public List<PLIRecord> Rows = new List<PLIRecord>();

        /// <summary>
        /// The header text kept verbatim, so GetString re-emits parents and field definitions
        /// without rebuilding them from objects.
        /// </summary>
        public string Info = "";

        /// <summary>
        /// Parent records, parsed without field info, so only the 'À' stripping applies.
        /// </summary>
        public List<PLIRecord> Parents = new List<PLIRecord>();

        /// <summary>
        /// Null data leaves Info empty and all three collections empty.
        /// </summary>
        public PLIData(string data)
        {
            if (data == null)
                return;

            Info = data.Split('º')[0];
            // Takes the part after the first '»'. A header with no '»' makes this indexing throw.
            string Fields = Info.Split('»')[1];

            foreach (string field in Fields.Split('|'))
            {
                // Each definition needs at least five ':'-parts. For "f1:Text Box:Name:none:",
                // this gives Id "f1", type TextField, Label "Name" and Items [""]. A repeated id
                // overwrites the earlier entry.
                GetFieldType[field.Split(':')[0]] = new FieldInfo()
                {
                    Id = field.Split(':')[0],
                    Label = field.Split(':')[2],
                    Type = ToFieldType(field.Split(':')[1]),
                    PLIAction = field.Split(':')[3],
                    Items = field.Split(':')[4].Split('¿')
                };
            }

            // Empty segments, such as those from a leading or trailing '·', are skipped.
            foreach (String s in Info.Split('»')[0].Split('·').ToList())
            {
                if (s != "")
                {
                    Parents.Add(new PLIRecord(s));
                }
            }

            // Rows come from the second 'º' segment. Data with no 'º' makes this indexing throw.
            data = data.Split('º')[1];

            foreach (String s in data.Split('·').ToList())
            {
                if (s != "")
                {
                    Rows.Add(new PLIRecord(s, GetFieldType));
                }
            }
        }

        /// <summary>
        /// Values are written as stored. Relationship values therefore go out with their 'À' prefix
        /// removed, and "0" goes out as empty.
        /// </summary>
        public string GetString()
        {
            var str = new StringBuilder();
            str.Append(Info + "º");
            foreach (PLIRecord rec in Rows)
            {
                str.Append(rec.SystemID + "¬");
                foreach (var field in rec.Fields)
                {
                    str.Append(field.ID + "±" + field.Value + "¶");
                }
                // Removes the trailing '¶' after the row's last field.
                str.Length--;
                str.Append("·");
            }
            // Drops the trailing '·' of the last row; with no rows the 'º' stays.
            if (Rows.Count > 0)
                str.Length--;
            return str.ToString();
        }

        /// <summary>
        /// Maps field type names to FieldType with case-sensitive matching; several names share one
        /// type, and any unmatched name gives Unknown.
        /// </summary>
        private FieldType ToFieldType(string value)
		{
			switch (value)
			{
				case "Check Box":
                    return FieldType.Switch;
				case "Multi-Select List Box":
				case "Check List Box":
                    return FieldType.MultiSelectList;
				case "Phone":
                    return FieldType.Phone;
				case "Currency":
				case "Text Box - Numeric":
                    return FieldType.NumericField;
				case "Date Selection":
                    return FieldType.Date;
				case "Date Time Select":
                    return FieldType.DateTime;
				case "List Box":
				case "Drop Down":
				case "Drop Down Numeric":
                    return FieldType.SingleSelectList;
				case "Email":
                    return FieldType.Email;
				case "Owner":
                    return FieldType.Owner;
				case "Picture":
                    return FieldType.Image;
				case "Radio List Box":
				case "Radio List Box Numeric":
                    return FieldType.RadioList;
				case "Reference":
                    return FieldType.Reference;
				case "Relationship":
                    return FieldType.Relationship;
				case "Secured Text":
                    return FieldType.Password;
				case "Signature":
                    return FieldType.Signature;
				case "Text Box":
                    return FieldType.TextField;
				case "Text Area":
                    return FieldType.TextArea;
				case "Time Selection":
                    return FieldType.Time;
				case "URL":
                    return FieldType.Uri;
                case "Timer":
                    return FieldType.Timer;
                case "Many-To-Many (Template)":
                    return FieldType.PLI;
                case "Team Members":
                    return FieldType.TeamMembers;
                default:
                    return FieldType.Unknown;
            }
        }
    }
}
