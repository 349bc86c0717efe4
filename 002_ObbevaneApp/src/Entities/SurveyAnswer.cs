/*
 * One answer to a survey question. It holds the question, field values by string key, any
 * secondary value sets, add and update audit fields, and both a numeric Id and a TempId.
 */
using System;
using System.Collections.Generic;

namespace Obbevan.eApp.Entities
{
	public class SurveyAnswer
	{
		public DateTime AddDate { get; set; }

		public int AddedBy { get; set; }

		public IDictionary<string, string> FieldData { get; set; }

		public int Id { get; set; }

		public DateTime LastUpdateDate { get; set; }

		public int LastUpdatedBy { get; set; }

		public int OriginalQuestionId { get; set; }

		public int ParentId { get; set; }

		public SurveyQuestion Question { get; set; }

		public IList<SurveySecondaryValueSet> SecondaryFieldData { get; set; }

		public string TempId { get; set; }
	}
}
