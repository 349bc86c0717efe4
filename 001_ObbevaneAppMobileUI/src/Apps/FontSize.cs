namespace Obbevan.eApp.Mobile.UI.Apps
{
    /// <summary>
    /// Levels of the font size setting (SettingsManager.FontSize), used to cap how far a label
    /// grows.
    /// </summary>
    public enum FontSize
    {
        Medium = 2
    }
}
