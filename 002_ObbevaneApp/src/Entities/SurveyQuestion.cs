/*
 * One survey question with its category, order and text; Type and AnswerDefault are kept as raw
 * strings.
 */
using System;

namespace Obbevan.eApp.Entities
{
	public class SurveyQuestion
	{
		public string Category { get; set; }

		public int Id { get; set; }

		public int Order { get; set; }

		public string Question { get; set; }

		public string Type { get; set; }

		public string AdditionalQuestions { get; set; }
		public string AnswerDefault { get; set; }
	}
}
