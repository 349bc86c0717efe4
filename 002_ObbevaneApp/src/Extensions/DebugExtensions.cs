/*
 * Small helpers for diagnostics: a short tick-based id and readable error text built from an
 * exception's message and stack trace.
 */
using System.Diagnostics;
using System;

namespace Obbevan.eApp.Extensions
{
	public static class DebugExtensions
    {
		public static string ToDcGuid(this DateTime source)
        {
			var fullTicks = source.Ticks.ToString();
			// Ticks are 100-nanosecond units, so the last nine digits repeat every 10^9 ticks,
			// which is 100 seconds.
			return fullTicks.Substring(fullTicks.Length-9);//loses some precision but is within acceptable bounds
        }

        public static void LogEndPoint(this string endPoint)
        {
            
        }

        public static void LogEndPoint(this Uri endPoint)
        {
            
        }

		public static string ToObviousErrorMessage(this Exception ex)
		{
			return BuildErrorResponse(ex);
		}

		/// <summary>
		/// Adds the extra text after the standard message and stack trace, wrapped in " *** "
		/// markers.
		/// </summary>
		public static string ToObviousErrorMessage(this Exception exception, string additions)
		{
			return BuildErrorResponse(exception)+" *** "+additions+" ***";
		}

		public static string BuildErrorResponse(Exception exception)
		{
			return "*** MESSAGE *** " + exception.Message + "  *** STACKTRACE *** " + exception.StackTrace;
		}
    }
}
