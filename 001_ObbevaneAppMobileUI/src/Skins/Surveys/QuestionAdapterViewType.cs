namespace Obbevan.eApp.Mobile.UI.Skins.Surveys
{
    /// <summary>
    /// The two kinds of row in QuestionAdapter: a group's title, and a question.
    /// </summary>
    public enum QuestionAdapterViewType
    {
        Header = 0,
        Item = 1
    }
}
