/*
 * Owner item read from legacy "id·name" text by calling the shared ParsableLegacyEntity.Parse.
 */
namespace Obbevan.eApp.Entities
{
    public class OwnerItem : ParsableLegacyEntity
    {
        public static OwnerItem Parse(string value)
        {
            return Parse<OwnerItem>(value);
        }
    }
}
