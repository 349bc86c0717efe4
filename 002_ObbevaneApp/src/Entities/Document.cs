namespace Obbevan.eApp.Entities
{
    /// <summary>
    /// A document reference, holding its display name and its URL.
    /// </summary>
    public class Document
    {
        public string Name { get; set; }
        public string URL { get; set; }
    }
}
