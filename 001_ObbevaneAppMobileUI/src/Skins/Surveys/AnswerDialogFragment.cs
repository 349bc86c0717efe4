using System.Collections.Generic;
using Obbevan.eApp.Entities;

namespace Obbevan.eApp.Mobile.UI.Skins.Surveys
{
    /// <summary>
    /// The answer to one question: the survey's answer fields (the server's SurveyFields), with
    /// the question as the title. Its FieldValues are the answer's FieldData.
    /// </summary>
    public class AnswerDialogFragment : FieldsDialogFragment
    {
        private Survey _survey;
        private SurveyAnswer _answer;

        public Survey Survey
        {
            set
            {
                _survey = value;
            }
        }

        public SurveyAnswer Answer
        {
            set
            {
                _answer = value;
                FieldValues = value?.FieldData;
            }
        }

        protected override IList<FieldInfo> Fields => _survey?.Fields;

        protected override int SkinId => _survey?.Id ?? 0;

        protected override string Title => _answer?.Question?.Question;
    }
}
