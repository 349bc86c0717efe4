/*
 * Holds one static flag, FlushReload, which starts as false and is shared process-wide.
 */
namespace Obbevan.eApp.Entities
{
	public class DeleteAllData
	{
        public static bool FlushReload = false;
	}
}
