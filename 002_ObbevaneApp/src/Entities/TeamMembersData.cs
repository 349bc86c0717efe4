/*
 * Parses and rebuilds a '±'-separated team string made of three parts: owner, members and all
 * users. The constructor parses each part but also keeps the owner and users text verbatim.
 * GetString writes that stored text back unchanged and rebuilds only the members part from
 * Members, so edits to Owner or AllUsers are not written out.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Obbevan.eApp.Entities
{
    public class TeamMembersData
    {
        public RecordOwner Owner;
        public List<Member> Members = new List<Member>();
        public List<User> AllUsers = new List<User>();

        public string OwnerStorage = "";
        public string AllUsersStorage = "";

       public class RecordOwner
       {
            public int SystemID { get; set; }
            public string Name { get; set; }

            /// <summary>
            /// An empty string leaves SystemID at 0 and Name null; any other value must be
            /// "id|name", e.g. "7|X", or the parse throws.
            /// </summary>
            public RecordOwner(string val)
            {
                if (val != "")
                {
                    this.SystemID = Int32.Parse(val.Split('|')[0]);
                    this.Name =  val.Split('|')[1]; ;
                }
            }
        }

        public class Member
        {
            public int GUID;
            public int ModTeamSystemId { get; set; }
            public int UserID { get; set; }
            public string Name { get; set; }

            /// <summary>
            /// Expects "modTeamId|userId|name", e.g. "3|15|X"; fewer parts or non-numeric ids
            /// throw. GUID comes from a fresh Guid's hash and is never written by GetString.
            /// </summary>
            public Member(string data)
            {
               
                this.ModTeamSystemId = Int32.Parse(data.Split('|')[0]);
                this.UserID = Int32.Parse(data.Split('|')[1]);
                this.Name = data.Split('|')[2];
                this.GUID = System.Guid.NewGuid().GetHashCode();
            }
        }
        public class User
        {
            public int SystemID;
            public string Name = "";
            public Dictionary<string, string> Values = new Dictionary<string, string>();

            /// <summary>
            /// Reads '|'-separated key¶value pairs: SystemID and Name fill fields, and any other
            /// key goes into Values, where a repeated key keeps the last value. A pair without '¶'
            /// throws.
            /// </summary>
            public User(string rec)
            {
                foreach (string kvp in rec.Split('|'))
                {
                    if (kvp != "")
                    {
                        string key = kvp.Split('¶')[0];
                        string val = kvp.Split('¶')[1];
                        if (key == "SystemID")
                        {
                            this.SystemID = Int32.Parse(val);
                        }
                        else if (key == "Name")
                        {
                            this.Name = val;
                        }
                        else
                        {
                            this.Values[key] = val;
                        }
                    }
                }
            }
        }
        public TeamMembersData() { }
        /// <summary>
        /// A null string leaves the object empty; otherwise the string needs at least three '±'
        /// parts, or reading parts[1] or parts[2] throws.
        /// </summary>
        public TeamMembersData(string data)
        {
            if (data != null)
            {
                string[] parts = data.Split('±');
                this.OwnerStorage = parts[0];
                this.Owner = new RecordOwner(parts[0]);
                // Empty segments, such as the one after each trailing '·' that GetString writes,
                // are skipped.
                foreach (string mem in parts[1].Split('·'))
                {
                    if (mem != "")
                    {
                        this.Members.Add(new Member(mem));
                    }
                }
                this.AllUsersStorage = parts[2];
                foreach (string user in parts[2].Split('·'))
                {
                    if (user != "")
                    {
                        this.AllUsers.Add(new User(user));
                    }
                }
            }
        }

        public string GetString()
        {
            StringBuilder strb = new StringBuilder();

            // Example: members 3|15|X and 4|16|Y produce "owner±3|15|X·4|16|Y·±users".
            strb.Append(OwnerStorage + "±");
            foreach (Member mbr in Members)
            {
                strb.Append(mbr.ModTeamSystemId.ToString() + "|" + mbr.UserID.ToString()+"|"+mbr.Name + "·");
            }
            strb.Append("±" + AllUsersStorage);

            return strb.ToString();
        }
    }
}
