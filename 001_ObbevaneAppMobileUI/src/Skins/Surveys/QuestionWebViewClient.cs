using System;
using Android.Webkit;

namespace Obbevan.eApp.Mobile.UI.Skins.Surveys
{
    /// <summary>
    /// Watches the question screen's hidden template view: once the first question's HTML has
    /// loaded there, its height is what each row's web view needs, so it becomes
    /// QuestionAdapter.WebViewHeight and the screen is told to rebuild its rows.
    /// </summary>
    public class QuestionWebViewClient : WebViewClient
    {
        private readonly Action _onLoaded;
        private bool _loaded;

        public QuestionWebViewClient(Action onLoaded)
        {
            _onLoaded = onLoaded;
        }

        /// <summary>
        /// A page can report finishing more than once (frames, reloads), but the rows are rebuilt
        /// only after the first. A height of 0 means the view has not been laid out yet, and the
        /// rows then keep their layout's height.
        /// </summary>
        public override void OnPageFinished(WebView view, string url)
        {
            base.OnPageFinished(view, url);
            if (_loaded)
            {
                return;
            }

            _loaded = true;
            if (view.Height > 0)
            {
                QuestionAdapter.WebViewHeight = view.Height;
            }

            _onLoaded?.Invoke();
        }
    }
}
