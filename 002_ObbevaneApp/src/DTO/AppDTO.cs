/*
 * Flat data carrier for one app's identity and display settings, with ShowAllReportFilters held as
 * a plain integer.
 */
namespace Obbevan.eApp.DTO
{
    public class AppDTO
    {
        public int     Id {get;set;}
        public string  Name {get;set;}
        public string  Description {get;set;}
        public int     DefaultSkinId {get;set;}
        public int     Color {get;set;}
        public string  IconURI {get;set;}
        public int     ShowAllReportFilters { get; set; }
    }
}
