using System;
using System.Globalization;
using System.Xml.Linq;
using Android.Content;
using Obbevan.eApp.Services;

namespace Obbevan.eApp.Mobile.UI.Common
{
    /// <summary>
    /// The log that goes with each record a sync sends: when it was sent, with an empty Ping that
    /// the sync fills for each record.
    /// </summary>
    public class DataLogInfo
    {
        /// <summary>
        /// Returned by ToXML in place of the log when the device has no connection.
        /// </summary>
        public const string NoConnection = "No Connection";

        private readonly Context _context;

        public DataLogInfo(Context context, IAppService appService)
        {
            _context = context;
        }

        public string ToXML()
        {
            if (ConnectionCheck.CheckNetwork(_context) == null)
            {
                return NoConnection;
            }

            return new XElement("Log",
                new XElement("Date", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)),
                new XElement("Ping", string.Empty)).ToString(SaveOptions.DisableFormatting);
        }
    }
}
