/*
 * Lists of skin and report ids plus a dashboard id. QARs, QAs and ExtraSkinReps pair a skin id
 * with a report id and an optional skin type.
 */
using System.Collections.Generic;

namespace Obbevan.eApp.Entities
{
	public class TOC
	{
		public class SkinAndRep
		{
			public int SkinId { get; set; }
			public int ReportId { get; set; }
			public eSkinType? SkinType { get; set; }
		}

		/// <summary>
		/// Each value is set explicitly, so reordering the members leaves the numbers unchanged;
		/// All is 0, the enum's default.
		/// </summary>
		public enum eSkinType
		{
			MobileApp = 1,
			Survey = 2,
			Wizard = 3,
			All = 0,
			ConnectedSurvey = 4,
			AuctionApp = 5,
			View = 6,
			MatrixSurvey = 7,
			Beacon = 8,
			MassClose = 9
		}

		public List<SkinAndRep> QARs { get; set; }
		public List<SkinAndRep> QAs { get; set; }
		public int Dashboard { get; set; }
		public List<int> ARs { get; set; }
		public List<int> SKINs { get; set; }
		public List<int> Parents { get; set; }
		public List<int> ExtraReps { get; set; }
		public List<SkinAndRep> ExtraSkinReps { get; set; }
	}
}
