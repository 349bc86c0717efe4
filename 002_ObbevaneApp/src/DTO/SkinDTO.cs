/*
 * Flat form of a skin row, where TimerMessage and HideSkin are strings and Cached is an integer;
 * MassCloseButtonText starts as "Close Selected" unless assigned.
 */
using System;

namespace Obbevan.eApp.DTO
{
	public class SkinDTO
	{
		public int Id { get; set; }

		public int AppId { get; set; }

		public string Name { get; set; }

		public int ModuleId { get; set; }

		public string TimerMessage { get; set; }

		public string HideSkin { get; set; }

		public int Type { get; set; }

		public int Cached { get; set; }

		public string MassCloseButtonText { get; set; } = "Close Selected";
	}
}
