/*
 * Keeps one static status string, empty by default and shared process-wide.
 */
namespace Obbevan.eApp.Entities
{
    public class OfflineManager
    {
        public OfflineManager()
        {
        }
        public static string Offline_Status = "";
    }
}
