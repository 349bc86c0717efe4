/*
 * A user's identity: id, login name, first and last names, and integer ReportsTo, role and
 * location ids.
 */
namespace Obbevan.eApp.Models
{
	public class UserData
	{
        public int UserId {get;set;}
        public string UserName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int ReportsTo { get; set; }
        public int RoleId {get;set;}
        public int LocationId { get; set; }
	}
}
