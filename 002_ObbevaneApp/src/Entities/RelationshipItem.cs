/*
 * Relationship entry parsed from a '·'-separated string, with an optional list of dependent-field
 * rules. Parse uses the generic legacy parser unless dep is true, in which case Parse2 reads the
 * id and name from the first two segments. When there are more than two segments, Parse2 turns
 * every segment containing ':' into a DependentFields rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obbevan.eApp.Entities;

namespace Obbevan.eApp.Entities
{

    public class RelationshipItem : ParsableLegacyEntity
    {
        public RelationshipItem()
            : base()
        {

        }

        public RelationshipItem(int id, string name)
        {
            this.Id = id;
            this.Name = name;

        }

        /// <summary>
        /// One rule: a field value and the ids related to it; Related starts as an empty list.
        /// </summary>
        public class DependentFields
        {
            public String FieldValue { get; set; }
            public List<int> Related { get; set; } = new List<int>();
        }

        public static RelationshipItem Parse(string value, Boolean dep = false)
        {
            if (dep)
            {
               return Parse2(value);
            }
            else
            {
                return Parse<RelationshipItem>(value);
            }
        }

        public List<DependentFields> Dependencies { get; set; }

        public static RelationshipItem Parse2(string value)
        {
            // A null input is treated as "0·", which gives id 0 and an empty name.
            value = value ?? "0·";
            // The fixed two-slot buffer means input without '·', such as "12", leaves the name
            // null instead of throwing an index error.
            var tempValues = new string[2];
            var parsedValues = value.Split('·').Take(2).ToArray();
            Array.Copy(parsedValues, tempValues, parsedValues.Length);
            int id;
            int.TryParse(tempValues[0], out id);

            RelationshipItem dependence = new RelationshipItem { Name = tempValues[1], Id = id };
            // Example: "12·Pump·A:3,4,·B:" has four segments, so "A:3,4," becomes rule A with
            // [3,4], and "B:" becomes rule B with [0].
            if (value.Split('·').Length > 2)
            {
                IEnumerable<string> dep = value.Split('·').Where(p => p.Contains(":"));
                List<int> val = null;
                foreach (string deppie in dep)
                {                   
                    val = new List<int>();
                    try
                    {
                                               
                        // Empty entries are dropped, so trailing commas are harmless. A
                        // non-numeric entry makes int.Parse throw, and the catch then skips that
                        // whole segment.
                        val = deppie.Split(':')[1].Split(',').Where(p=> !String.IsNullOrEmpty(p)).Select(int.Parse).ToList();
                        if (val.Count > 0)
                        {
                            // Dependencies stays null until the first rule is added, so an item
                            // with no rules has null rather than an empty list.
                            if (dependence.Dependencies == null)
                            {
                                dependence.Dependencies = new List<DependentFields>();
                            }
                            dependence.Dependencies.Add(new DependentFields()
                            {
                                Related = val,
                                FieldValue = deppie.Split(':')[0]

                            });
                        }
                        else
                        {
                            // A segment with no ids after ':' is recorded with the single related
                            // id 0.
                            if (dependence.Dependencies == null)
                            {
                                dependence.Dependencies = new List<DependentFields>();
                            }
                            dependence.Dependencies.Add(new DependentFields()
                            {
                                Related = new List<int>() { 0 },
                                FieldValue = deppie.Split(':')[0]

                            });

                        }

                    }
                    catch
                    {
                    }

                }

            }
            return dependence;
        }
    }


}
