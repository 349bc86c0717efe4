/*
 * Flat row describing one field on a skin. Its yes/no style settings, such as Required, Retain and
 * ReadOnly, are plain integers, and Items is kept as one unparsed string.
 */
using System;

namespace Obbevan.eApp.DTO
{
	public class FieldDTO
	{
		public string Id { get; set; }

		public int SkinId { get; set; }

		public int Type { get; set; }

		public string Label { get; set; }

		public int Required { get; set; }

		public int Retain { get; set; }

		public int AllowDuplicates { get; set; }

		public int ReadOnly { get; set; }

		public int Increment { get; set; }

		public int IsScannable { get; set; }

		public string Items { get; set; }

		public string MSG { get; set; }
	}
}
