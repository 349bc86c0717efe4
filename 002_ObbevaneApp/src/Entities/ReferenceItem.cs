/*
 * Adds a typed Parse entry point that hands off to the generic parser of ParsableLegacyEntity.
 */
namespace Obbevan.eApp.Entities
{
    public class ReferenceItem : ParsableLegacyEntity
    {
        public static ReferenceItem Parse(string value)
        {
            return Parse<ReferenceItem>(value);
        }
    }
}
