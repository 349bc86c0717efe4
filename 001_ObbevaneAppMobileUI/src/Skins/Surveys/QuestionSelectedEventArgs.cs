using System;
using Obbevan.eApp.Entities;

namespace Obbevan.eApp.Mobile.UI.Skins.Surveys
{
    /// <summary>
    /// Raised by QuestionFragment when a question is tapped, with the answer that the tap made or
    /// found for it; the answer is already registered under the selected record, so editing its
    /// values edits what is saved.
    /// </summary>
    public class QuestionSelectedEventArgs : EventArgs
    {
        public QuestionSelectedEventArgs(SurveyAnswer answer)
        {
            Answer = answer;
        }

        public SurveyAnswer Answer { get; }
    }
}
