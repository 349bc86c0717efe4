/*
 * Process-wide font size kept in a static field, read from and written to a '·'-separated string
 * whose first segment is the size.
 */
using System;
using System.Text;

namespace Obbevan.eApp.Entities
{
    public class SettingsManager
    {
        static public int FontSize = 1;

        static public void ProcessSettings(string settings)
        {
            Int32.TryParse(settings.Split('·')[0], out FontSize);
            // TryParse yields 0 on failure, so a missing, non-numeric or zero size all become 1;
            // for example, "abc·" gives 1.
            if (FontSize == 0)
                FontSize = 1;
        }

        static public string GetString()
        {
            StringBuilder strb = new StringBuilder();

            strb.Append(FontSize.ToString() + "·");

            return strb.ToString();
        }
    }

}
