using System;
using Android.App;
using Android.OS;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Mobile.UI.Common;

namespace Obbevan.eApp.Mobile.UI.Skins.Surveys
{
    /// <summary>
    /// The survey screen: QuestionFragment in the drawer layout's content, reading the "skin",
    /// "action", "appId", "selectedId" and "shouldRecover" extras itself. A question tapped there
    /// opens its answer's fields here; Done in that dialog writes them back into the answer and
    /// tells the fragment. Started for a result: the fragment sets it when Done saves the records.
    /// </summary>
    [Activity(Theme = "@style/Theme.eApp")]
    public class SurveyActivity : DrawerActivity
    {
        private const string QuestionFragmentTag = "QuestionFragment";
        private const string AnswerDialogTag = "answerDialog";

        private QuestionFragment _questionFragment;
        private Survey _survey;
        private bool _readOnly;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // The same extras that the fragment reads: the answer fields are the survey's, and a
            // record opened to view is not edited.
            _survey = Parameter.Deserialize<Survey>(Intent.GetStringExtra("skin"));
            _readOnly = (SkinAction)Intent.GetIntExtra("action", 0) == SkinAction.View;

            // The fragment retains its instance, so one that the manager still holds is kept
            // rather than replaced.
            _questionFragment = SupportFragmentManager.FindFragmentByTag(QuestionFragmentTag) as QuestionFragment;
            if (_questionFragment == null)
            {
                _questionFragment = new QuestionFragment();
#pragma warning disable CS0618 // Type or member is obsolete
                SupportFragmentManager.BeginTransaction().Replace(Resource.Id.flContent, _questionFragment, QuestionFragmentTag).Commit();
#pragma warning restore CS0618 // Type or member is obsolete
            }

            _questionFragment.QuestionSelected += OnQuestionSelected;
        }

        protected override void OnDestroy()
        {
            // A retained fragment outlives this activity and must not call back into it.
            _questionFragment.QuestionSelected -= OnQuestionSelected;
            base.OnDestroy();
        }

        /// <summary>
        /// The answer is the one that the fragment keeps under the selected record, so values
        /// written into it are the ones that are backed up and saved.
        /// </summary>
        private void OnQuestionSelected(object sender, QuestionSelectedEventArgs e)
        {
            var answer = e.Answer;
            var answerDialog = new AnswerDialogFragment
            {
                Survey = _survey,
                Answer = answer,
                ReadOnly = _readOnly
            };
            answerDialog.DoneButtonClick += values =>
            {
                answer.FieldData = values;
                answer.LastUpdateDate = DateTime.Now;
                _questionFragment.NotifySelectedAnswerChanged(answer);
            };
            answerDialog.Show(SupportFragmentManager, AnswerDialogTag);
        }
    }
}
