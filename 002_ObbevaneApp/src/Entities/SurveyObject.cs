/*
 * Bundles a survey's answers, its questions and its records, with the records paired with their
 * record type in a Tuple.
 */
using System;
using System.Collections.Generic;

namespace Obbevan.eApp.Entities
{
	public class SurveyObject
	{
		public int sid { get; set; }

		public SurveyRecord SurveyAnswers { get; set; }

		public IList<SurveyQuestion> SurveyQuestions { get; set; }

		public Tuple<SurveyRecordType, IList<SurveyRecordPrimitives>> SurveyRecords { get; set; }
	}
}
