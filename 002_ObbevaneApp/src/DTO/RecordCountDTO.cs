/*
 * Pairs an app id with the number of records counted for it.
 */
namespace Obbevan.eApp.DTO
{
    public class RecordCountDTO
    {
        public int AppId { get; set; }
        public int RecordCount { get; set; }
    }
}
