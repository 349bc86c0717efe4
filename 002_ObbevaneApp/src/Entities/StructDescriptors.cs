/*
 * Shared array named NumericFieldTypes holding five field types; readonly fixes the array
 * reference, but its elements can still be changed.
 */
namespace Obbevan.eApp.Entities
{
    public class StructDescriptors
    {
        public static readonly FieldType[] NumericFieldTypes = new[]
        {
            FieldType.Currency, FieldType.NumericField, FieldType.Owner, FieldType.Relationship, FieldType.Reference
        };
    }
}
