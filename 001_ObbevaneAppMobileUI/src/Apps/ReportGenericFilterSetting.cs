namespace Obbevan.eApp.Mobile.UI.Apps
{
    /// <summary>
    /// A report filter set to one of its column's values.
    /// </summary>
    public class ReportGenericFilterSetting : ReportFilterSetting
    {
        public string Value { get; set; }
    }
}
