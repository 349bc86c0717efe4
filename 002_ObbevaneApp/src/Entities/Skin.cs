/*
 * Typed skin definition with its field list, where TimerMessage, Cached and HideSkin are bools
 * rather than the string and integer forms used in SkinDTO.
 */
using System;
using System.Collections.Generic;

namespace Obbevan.eApp.Entities
{
	public class Skin
	{
		public IList<FieldInfo> Fields { get; set; }

		public int Id { get; set; }

		public int ModuleId { get; set; }

		public string Name { get; set; }

		public SkinType Type { get; set; }

		public bool TimerMessage { get; set; }

		public bool Cached { get; set; }

		public bool HideSkin { get; set; }
		public string MassCloseButtonText { get; set; }
	}
}
