using System;
using System.Collections.Generic;
using System.Linq;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Obbevan.eApp.Entities;
using System.Security.Cryptography;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Views.InputMethods;
using System.Reflection.Emit;
using Plugin.CurrentActivity;
using Obbevan.eApp.Mobile.UI.Apps;
using Android.Webkit;

namespace Obbevan.eApp.Mobile.UI.Skins.Surveys
{
    public class QuestionAdapter : RecyclerView.Adapter
    {
        private IList<SurveyAnswer> _answers;
        private  IList<IGrouping<string, SurveyQuestion>> _questions;
        private readonly Survey _survey;
        public static int WebViewHeight = 0;
        private InputMethodManager _imm;
        private FragmentActivity _activity;
        private int _selectedPosition = -1;
        private int _tappedPosition = -1;
        Dictionary<string, QuestionWebViewClient> heights = new Dictionary<string, QuestionWebViewClient>();

        public QuestionAdapter(Survey survey, InputMethodManager imm, FragmentActivity activity)
        {
            _survey = survey;
            _imm = imm;
            _activity = activity;
           
        }

       

        /// <summary>
        /// With more than one group, each group adds one header row ahead of its questions. Sizes 2
        /// and 3 give 2 + 5 = 7 rows; a single group gives just its question count. A null
        /// _questions gives 0.
        /// </summary>
        public override int ItemCount
        {
            get
            {
                int total = 0;

                // Check if data exists
                if (_questions?.Count == 0)
                {
                    total = 0;
                }
                // Check if there is only one grouping
                else if (_questions?.Count == 1)
                {
                    total = 0; // No header for a single grouping
                }
                else
                {
                    // Include count for number of groupings
                    total = _questions?.Count ?? 0;
                }
                // If summing the groups throws, only the header count is returned.
                try
                {
                    // Add count of each grouping
                    total += _questions?.Sum(q => q.Count()) ?? 0;
                }
                catch
                {

                }
                return total;
            }
        }

        /// <summary>
        /// Must use the same layout as GetGroupPosition and ItemCount. Each step jumps over one
        /// header and that group's questions to reach the next header.
        /// </summary>
        public override int GetItemViewType(int position)
        {
            // Check if there is only one group
            if (_questions.Count == 1) // Just return standard item view type for all positions
            {
                return (int)QuestionAdapterViewType.Item;
            }

            // Position of the header of the group being evaluated
            int headerPosition = 0;

            // Iterate each group in collection of grouped questions
            for (int i = 0, l = _questions.Count; i < l; i++)
            {
                // Check if position is a header
                if (position == headerPosition)
                {
                    return (int)QuestionAdapterViewType.Header;
                }

                // Move past the header and items of the current group
                headerPosition += _questions[i].Count() + 1;
            }

            // Return item at current position
            return (int)QuestionAdapterViewType.Item;
        }

        /// <summary>
        /// Only tags written as "&lt;a " with attributes are rewritten; a bare "&lt;a&gt;" stays
        /// unchanged.
        /// </summary>
        public string changeHTMLFormat(string htmlObject)
        {
            string webViewTxt = htmlObject;

            if (webViewTxt.Contains("<a "))
            {

                webViewTxt = webViewTxt.Replace("<a ", "<u ");
                webViewTxt = webViewTxt.Replace("</a>", "</u>");
            }
            return webViewTxt;
        }


        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            // Check type of view being bound
            if (GetItemViewType(position) == (int)QuestionAdapterViewType.Header)
            {
                    // Get casted view holder
                    var headerHolder = (Android.Widget.TextView)holder.ItemView;

                    // Get group
                    var group = _questions[GetGroupPosition(position)];

                    // Set text based in group key
                    headerHolder.Text = group.Key;
            }
            else
            {
                var question = GetItem(position);
                // An answer matches on its own Id or on OriginalQuestionId; the first match wins.
                var answer = _answers?.FirstOrDefault(a => a.Id == question.Id || a.OriginalQuestionId == question.Id);
                bool isSelected = _selectedPosition == position;
                var itemHolder = (GroupItemViewHolder)holder;

                if (_survey.ShowPrimaryAnswerFieldValue)
                {
                    if (answer != null && answer.FieldData.ContainsKey(_survey.PrimaryAnswerFieldId))
                    {
                        itemHolder.AnswerText.Text = answer.FieldData[_survey.PrimaryAnswerFieldId];
                        itemHolder.AnswerText.Visibility = ViewStates.Visible;
                    }
                    else
                    {
                        itemHolder.AnswerText.Text = null;
                        // Invisible rather than Gone keeps the row's layout space stable whether
                        // or not an answer exists.
                        itemHolder.AnswerText.Visibility = ViewStates.Invisible;
                    }
                }
                else
                {
                    var checkMarkVisiblity = answer != null && answer.FieldData.ContainsKey("completedx") && answer.FieldData["completedx"] == "1" ? ViewStates.Visible : ViewStates.Invisible;
                    itemHolder.CheckmarkImage.Visibility = checkMarkVisiblity;
                }

                itemHolder.ItemText.Text = question.Question;
               
                var webViewText = question.AdditionalQuestions;
                // With no extra details, or a Walkthrough survey whose details carry the
                // placeholder marker, the arrow is shrunk to zero size instead of hidden, and the
                // WebView is emptied back to the layout's height, as a recycled row may still
                // show another question's details.
                if (question.AdditionalQuestions == "" || question.AdditionalQuestions == null || (question.AdditionalQuestions.Contains("thiswillbereplaced.txt") && _survey.Type == SkinType.Walkthrough))
                {
                    itemHolder.ArrowImage.LayoutParameters.Height = 0;
                    itemHolder.ArrowImage.LayoutParameters.Width = 0;
                    itemHolder.WebView.LayoutParameters.Height = ViewGroup.LayoutParams.WrapContent;
                    itemHolder.WebView.LoadDataWithBaseURL(null, "", "text/html", "utf-8", null);
                }
                else
                {
                    webViewText = webViewText.Replace("thiswillbereplaced.txt", "");
                    
                    // Rows other than the tapped one show links as plain underlined text; only the
                    // tapped row keeps real anchors and a colored arrow.
                    if (_tappedPosition != position)
                    {
                        webViewText = changeHTMLFormat(webViewText);
                        itemHolder.ArrowImage.SetColorFilter(Android.Graphics.Color.Gray);
                    }
                    else
                    {
                        itemHolder.ArrowImage.SetColorFilter(new Android.Graphics.Color(ContextCompat.GetColor(itemHolder.ArrowImage.Context, Resource.Color.markAsNAButtonTextColor)));
                    }

                    // WebViewHeight is static and shared by every adapter. 0 means no height is
                    // known yet, so the layout's own height is kept; otherwise it gets a 50-pixel
                    // margin.
                    if (WebViewHeight != 0)
                    {
                        itemHolder.WebView.LayoutParameters.Height = WebViewHeight+50;
                    }

                    itemHolder.WebView.LoadDataWithBaseURL(null, webViewText, "text/html", "utf-8", null);

                    itemHolder.ArrowImage.LayoutParameters.Height = 35;
                    itemHolder.ArrowImage.LayoutParameters.Width = 35;


                }
                
                // A selected row turns transparent so whatever sits behind it shows through; every
                // other row is white. The WebView is painted to match.
                itemHolder.ItemView.SetBackgroundColor(isSelected ? Android.Graphics.Color.Transparent : Android.Graphics.Color.White);
                itemHolder.WebView.SetBackgroundColor(isSelected ? Android.Graphics.Color.Transparent : Android.Graphics.Color.White);
            }
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            // Get inflater
            var inflater = LayoutInflater.FromContext(parent.Context);

            // Return properly created view holder based on type
            if (viewType == (int)QuestionAdapterViewType.Header)
            {

                // Create view
                var itemView = inflater.Inflate(Resource.Layout.surveyquestionaaa_header, parent, false);

               return new GroupTitleViewHolder(itemView);
            }
            else
            {
                // Create view
                var itemView = inflater.Inflate(Resource.Layout.surveyquestionaaah, parent, false);

                return new GroupItemViewHolder(itemView, RaiseQuestionSelectedEvent);
            }
        }

        /// <summary>
        /// Raised after the keyboard is hidden and the highlight has been redrawn.
        /// </summary>
        public event EventHandler<QuestionAdapter.QuestionSelectedEventArgs> QuestionSelected;

        public void NotifySelectedItemChanged()
        {
            // -1 means nothing is selected yet, so there is no row to redraw.
            if (_selectedPosition != -1)
            {
                NotifyItemChanged(_selectedPosition);
            }
        }

        public void SetData(IEnumerable<SurveyQuestion> questions, IList<SurveyAnswer> answers, bool groupByType = false)
        {
            _answers = answers;
            // The sort is stable and GroupBy keeps first-appearance order, so groups come out in
            // sorted key order and questions keep their incoming order within a group. Categories
            // missing from QuestionCategoryOrder (or all of them, when it is null or empty) sort
            // with int.MaxValue and land after the listed ones.
            _questions = (groupByType
                    ? questions.OrderBy(question => question.Type)
                    : questions.OrderBy(question =>
                    {
                        if (_survey.QuestionCategoryOrder == null || _survey.QuestionCategoryOrder.Count == 0)
                        {
                            return int.MaxValue;
                        }
                        else
                        {
                            int index = _survey.QuestionCategoryOrder.IndexOf(question.Category);
                            if (index != -1)
                            {
                                return index;
                            }
                            else
                            {
                                return int.MaxValue;
                            }
                        }
                    })).GroupBy(question => groupByType ? question.Type : question.Category).ToList();
        }

        /// <summary>
        /// With a single group no header rows exist, so the position is the index into that group
        /// directly.
        /// </summary>
        private SurveyQuestion GetItem(int position)
        {
            // Check if there is only one grouping
            if (_questions.Count == 1) // If so, total count is equal to first and only grouping count
            {
                return _questions[0].ElementAt(position);
            }

            // Save group position
            var groupPosition = GetGroupPosition(position);

            // Return question at position
            return _questions[groupPosition].ElementAt(GetPositionInGroup(position, groupPosition));

        }

        /// <summary>
        /// Maps a flat position to its group, counting one header row per group. Sizes 2 and 3 give
        /// rows 0=H, 1-2, 3=H, 4-6; position 5 passes groupEnd 3, then 7 &gt; 5, so it returns
        /// group 1. Returns -1 when the position is past the end.
        /// </summary>
        private int GetGroupPosition(int position)
        {
            // End position of the groupings evaluated so far
            int groupEnd = 0;

            // Iterate each group in collection
            for (int i = 0, l = _questions.Count; i < l; i++)
            {
                // Add count of grouping and its header
                groupEnd += _questions[i].Count() + 1;

                // Check if position is in range of grouping
                if (groupEnd > position)
                {
                    // Return current group
                    return i;
                }
            }

            // Return -1 to indicate no match
            return -1;
        }

        /// <summary>
        /// Subtracts every earlier group plus its header, and the current group's header. For
        /// position 5 in group 1 with sizes 2 and 3: placeHolders = 1 + (2+1) = 4, giving index 1.
        /// </summary>
        private int GetPositionInGroup(int position, int groupPosition)
        {
            // Add one place holder for top
            var placeHolders = 1;

            // Iterate target number of times
            for (int i = 0; i < groupPosition; i++)
            {
                // Add count of grouping
                placeHolders += _questions[i].Count() + 1;
            }

            // Return original group position - place holders
            return position - placeHolders;
        }

        private void RaiseQuestionSelectedEvent(int position)
        {
            // Clears focus and hides the soft keyboard before selection, and only when an input is
            // currently accepting text.
            if (_imm.IsAcceptingText) // verify if the soft keyboard is open 
            {
                var focusedView = _activity.CurrentFocus;
                if (focusedView != null)
                {
                    focusedView.ClearFocus();
                    _imm.HideSoftInputFromWindow(focusedView.WindowToken, HideSoftInputFlags.None);
                }
            }
            // _tappedPosition is set before the first notify, so the previously selected row rebinds
            // with the new value and its arrow turns gray again.
            _tappedPosition = position;
            // Notifies once for the old row and once for the new one, so both are redrawn with
            // their new highlight.
            NotifySelectedItemChanged();
            _selectedPosition = position;
            NotifySelectedItemChanged();
            QuestionSelected?.Invoke(this, new QuestionSelectedEventArgs(GetItem(position)));
        }

        public class QuestionSelectedEventArgs : EventArgs
        {
            public SurveyQuestion Question { get; }

            public QuestionSelectedEventArgs(SurveyQuestion question)
            {
                Question = question;
            }
        }

        private class GroupItemViewHolder : RecyclerView.ViewHolder
        {
            public GroupItemViewHolder(View itemView, Action<int> clickCallback) : base(itemView)
            {
                AnswerText = itemView.FindViewById<TextView>(Resource.Id.answerText);
                FontHelper.SetFontSize(AnswerText, 3);
                CheckmarkImage = itemView.FindViewById<ImageView>(Resource.Id.checkmarkImage);
                ItemText = itemView.FindViewById<TextView>(Resource.Id.itemText);
                FontHelper.SetFontSize(ItemText, 0);
                WebView = itemView.FindViewById<WebView>(Resource.Id.webview);
                ArrowImage = itemView.FindViewById<ImageView>(Resource.Id.arrowImage1);

                var containerLayout = itemView.FindViewById(Resource.Id.containerLayout);
                // AdapterPosition is read when the click happens, not at bind time, so it stays
                // correct after rows shift.
                containerLayout.Click += (sender, e) => clickCallback(AdapterPosition);

            }

            public TextView AnswerText { get; }

            public ImageView CheckmarkImage { get; }

            public TextView ItemText { get; }

            public WebView WebView { get; set; }

            public ImageView ArrowImage { get; set; }

        }

        private class GroupTitleViewHolder : RecyclerView.ViewHolder
        {
            public GroupTitleViewHolder(View itemView) : base(itemView)
            {
            }
        }
    }
}
