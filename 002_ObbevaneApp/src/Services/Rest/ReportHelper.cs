/*
 * Turns a report reply into a ReportSet, taking sort settings and row count from the root, column
 * metadata from Columns, and row values from the Table elements of NewDataSet. Element names that
 * encode characters as _xHHHH_ are decoded into column ids, so a column's Id matches the keys of
 * each row dictionary.
 */
namespace Obbevan.eApp.Services.Rest
{
    using Obbevan.eApp.Entities;
    using Obbevan.eApp.Extensions;
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;

    internal static class ReportHelper
    {
        #region Constants

        private const string ColumnHeaderEncodingPattern = @"_x([0-9a-fA-F]{4})_";

        #endregion

        #region Methods

        internal static ReportSet ParseReportSet(string xml)
        {
            // Parsing uses the escaped text, while XML keeps the string as received. The sorting
            // element and TotalRows are required, and Convert.ToBoolean accepts only true or false
            // in any letter case.
            XElement root = XElement.Parse(xml.EscapeXmlCharacters());
            var reportSet = new ReportSet
            {
                SortAscending = Convert.ToBoolean(BaseService.GetElementValue(root.Element("sorting"), "asc")),
                SortColumnId = BaseService.GetElementValue(root.Element("sorting"), "column"),
                TotalItemCount = int.Parse(BaseService.GetElementValue(root, "TotalRows")),
                XML = xml
            };

            XElement columns = root.Element("Columns");

            // Columns and NewDataSet are optional; when either is absent, the matching property is
            // left unset here.
            if (columns != null)
            {
                reportSet.Columns = columns.Elements().Select(column => new ReportColumnInfo
                {
                    DataType = ToReportColumnDataType(BaseService.GetElementValue(column, "DataType", false)),
                    Field = BaseService.GetElementValue(column, "Field"),
                    Id = DecodeColumnHeader(column.Name.LocalName),
                    Visible = BaseService.GetElementValue(column, "Hidden") == "0",
                }).ToList();
            }

            XElement data = root.Element("NewDataSet");

            if (data != null)
            {
                // Each row maps decoded child names to sanitized text, so two children with the
                // same decoded name throw ArgumentException.
                reportSet.Values = data.Elements("Table").Select(row => row.Elements().ToDictionary
                (
                    column => DecodeColumnHeader(column.Name.LocalName),
                    column => column.Value.SanitizeMixedEncoding()
                )).ToList();
            }

            return reportSet;
        }

        private static ReportColumnDataType ToReportColumnDataType(string value)
        {
            switch (value)
            {

                case "DateTime": return ReportColumnDataType.DateTime;
                case "Number": return ReportColumnDataType.Numeric;
                // Any other value, including null from a missing DataType, is treated as text.
                default: return ReportColumnDataType.String;
            }
        }

        /// <summary>
        /// Replaces each _x followed by four hex digits and an underscore with that UTF-16 code
        /// unit; for example, Order_x0020_Date becomes Order Date.
        /// </summary>
        private static string DecodeColumnHeader(string header)
        {
            return Regex.Replace(header, ColumnHeaderEncodingPattern, match =>
            {
                return ((char)int.Parse(match.Groups[1].Value, NumberStyles.HexNumber)).ToString();
            });
        }

        #endregion
    }
}
