using Newtonsoft.Json;

namespace Obbevan.eApp.Mobile.UI.Common
{
    /// <summary>
    /// Carries objects between screens as intent extras, which hold only plain values: the object
    /// travels as JSON text.
    /// </summary>
    public static class Parameter
    {
        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// Reads the text back as T; a skin written as its subclass reads back as that subclass.
        /// </summary>
        public static T Deserialize<T>(string value)
        {
            return JsonConvert.DeserializeObject<T>(value);
        }
    }
}
