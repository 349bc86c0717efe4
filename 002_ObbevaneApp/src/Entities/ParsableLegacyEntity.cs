/*
 * Base for entities held as "id·name" text. Parse fills Id and/or Name from such text, and
 * ToString writes them back in the same form.
 */
using System;

namespace Obbevan.eApp.Entities
{
    public abstract class ParsableLegacyEntity
    {
        protected const char Delimiter = '·';

        public int Id { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Cases: "·Bob" gives Name "Bob" and Id 0; "5·" gives Id 5; "5·Bob" gives both; "Bob"
        /// gives Name only. Parts after the second are ignored, and a non-integer id makes
        /// int.Parse throw. T needs a public parameterless constructor.
        /// </summary>
        protected static T Parse<T>(string value) where T : ParsableLegacyEntity
        {
            if (value == null)
                throw new ArgumentNullException("value");

            var entity = Activator.CreateInstance<T>();
            if (value.Contains(Delimiter.ToString()))
            {
                var parts = value.Split(Delimiter);
                if (value.StartsWith(Delimiter.ToString()))
                {
                    entity.Name = parts[1];
                }
                else if (value.EndsWith(Delimiter.ToString()))
                {
                    entity.Id = int.Parse(parts[0]);
                }
                else
                {
                    entity.Id = int.Parse(parts[0]);
                    entity.Name = parts[1];
                }
            }
            else
            {
                entity.Name = value;
            }
            return entity;
        }

        public override string ToString()
        {
            // An Id of 0 is written as empty, so Id 0 with "Bob" gives "·Bob", which Parse reads
            // back the same way.
            return string.Format("{1}{0}{2}", Delimiter, Id == 0 ? null : Id.ToString(), Name);
        }
    }
}
