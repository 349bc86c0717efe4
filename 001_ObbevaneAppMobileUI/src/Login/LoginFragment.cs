/*
 * Shows a user name and password form, authenticates through AuthenticationService, then opens the
 * user's own database and starts the home activity. OnCreate logs out when the launching intent
 * asks for it and saves the user name to private preferences. OnActivityCreated then either logs
 * in straight away for an already authenticated principal or shows the form prefilled with that
 * saved name. The _task field holds the running authentication so that repeated taps and recreated
 * views never start a second one. ShowProgress switches between the form and a progress bar, so it
 * needs the views that OnCreateView finds.
 */
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Text;
using Android.Runtime;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Obbevan.eApp.Mobile.UI.Common;
using Obbevan.eApp.Security;
using Obbevan.eApp.Services;
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xamarin;

namespace Obbevan.eApp.Mobile.UI.Login
{
    /// <summary>
    /// LoginFragment
    /// </summary>
    public class LoginFragment : BaseFragment
    {
        /// <summary>
        /// Preference key that Logout writes the user name under and OnActivityCreated reads it
        /// back from.
        /// </summary>
        private const string LastUserNameKey = "lastUserName";
        private const string PreferenceFileKey = "com.obbevan.eapp.login";
        private Button _loginButton;
        private View _loginLayout;
        private EditText _passwordField;
        private ProgressBar _progressBar;
        /// <summary>
        /// Non-null and not completed means an authentication is in progress.
        /// </summary>
        private Task<bool> _task;
        private EditText _userNameField;

        /// <summary>
        /// Gets or sets the <see cref="IAuthenticationService"/> instance.
        /// </summary>
        public IAuthenticationService AuthenticationService { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="IDatabaseProvider"/> instance.
        /// </summary>
        public IDatabaseProvider DatabaseProvider { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="Principal"/> instance.
        /// </summary>
        public Principal Principal { get; set; }

        /// <summary>
        /// <see cref="Fragment.OnActivityCreated(Bundle)"/>
        /// </summary>
        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            // Progress stays visible when neither branch below runs, which happens when a
            // recreated view arrives while _task is still running.
            ShowProgress(true);

            if (Principal.Identity != null && Principal.Identity.IsAuthenticated)
            {
                Login();
            }
            else if (_task == null || _task.IsCompleted)
            {
                ShowProgress(false);

                using (var preferences = Activity.GetSharedPreferences(PreferenceFileKey, FileCreationMode.Private))
                {
                    // GetString returns null when no name was saved, which leaves the field empty.
                    _userNameField.Text = preferences.GetString(LastUserNameKey, null);
                }
            }

        }// OnActivityCreated() //

        /// <summary>
        /// <see cref="Fragment.OnCreate(Bundle)"/>
        /// </summary>
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Keeps this instance, with _task and the injected services, across activity
            // recreation. The logout check below then runs once per fragment rather than on each
            // rotation.
            RetainInstance = true;

            if (Activity.Intent.GetBooleanExtra("logout", false))
            {
                Logout();
            }
        }// OnCreate() //


        /// <summary>
        /// <see cref="Fragment.OnCreateView(LayoutInflater, ViewGroup, Bundle)"/>
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.LoginFragment, container, false);

            _loginButton = view.FindViewById<Button>(Resource.Id.buttonLogin);
            _loginButton.Click += OnLoginButtonClick;

            _loginLayout = view.FindViewById<View>(Resource.Id.loginLayout);

            _passwordField = view.FindViewById<EditText>(Resource.Id.fieldPassword);
            // The Enabled check stops the keyboard action from submitting while either field is
            // blank.
            _passwordField.EditorAction += (sender, e) =>
            {
                // Perform the login when the keyboard's "Done" button is pressed.
                if (e.ActionId == ImeAction.Done && _loginButton.Enabled)
                {
                    OnLoginButtonClick(_loginButton, EventArgs.Empty);
                }
            };

            _passwordField.TextChanged += OnInputFieldTextChanged;

            _progressBar = view.FindViewById<ProgressBar>(Resource.Id.loginProgress);

            _userNameField = view.FindViewById<EditText>(Resource.Id.fieldUserName);
            // Both fields share one handler, so editing either one re-evaluates the button.
            _userNameField.TextChanged += OnInputFieldTextChanged;

            Button forgotPasswordButton = view.FindViewById<Button>(Resource.Id.buttonForgot);
            // Opens the password reset page in an external viewer through an ACTION_VIEW intent.
            forgotPasswordButton.Click += (a, b) =>
            {
                string uri = System.Uri.UnescapeDataString("http://login.example/lb/ResetPassword.aspx");
                Android.Net.Uri url = Android.Net.Uri.Parse(uri);
                Intent intent = new Intent(Intent.ActionView, url);
                StartActivity(intent);
            };

            return view;
        }

        private async void Login()
        {
            try
            {
                // Each user gets a separate database file named by user id. For example, id 42
                // gives "42.db" in the app's files directory.
                string fileName = Path.Combine(Activity.FilesDir.AbsolutePath, string.Format("{0}.db", Principal.Identity.UserId));

                await DatabaseProvider.Initialize(fileName);
            }
            catch (Exception ex)
            {
                // Without its database the user cannot go on, so the form is shown again.
                ShowError(ex);
                ShowProgress(false);
                return;
            }

            // On success the progress bar is left showing and the home activity takes over.
            StartActivity(new Intent(Activity, typeof(Obbevan.eApp.Mobile.UI.Home.HomeActivity)));
        }

        private void Logout()
        {
            using (var preferences = Activity.GetSharedPreferences(PreferenceFileKey, FileCreationMode.Private))
            {
                using (var editor = preferences.Edit())
                {
                    // The name is read and saved before AuthenticationService.Logout runs, so the
                    // form can be prefilled next time. Commit writes synchronously.
                    editor.PutString(LastUserNameKey, Principal.Identity.Name);
                    editor.Commit();
                }
            }

            AuthenticationService.Logout();
        }

        private void OnInputFieldTextChanged(object sender, TextChangedEventArgs e)
        {
            // Enabled only when both fields contain non-whitespace text.
            _loginButton.Enabled = !string.IsNullOrWhiteSpace(_userNameField.Text) && !string.IsNullOrWhiteSpace(_passwordField.Text);
        }

        private async void OnLoginButtonClick(object sender, EventArgs e)
        {
            // Ignores taps while an earlier authentication has not finished.
            if (_task != null && !_task.IsCompleted)
            {
                return;
            }

            DrawerActivity.FirstTime = true;
            var authenticated = false;
            var failed = false;
            var inputMethodManager = (InputMethodManager)_passwordField.Context.GetSystemService(Context.InputMethodService);
            // Hides the soft keyboard so that the progress bar is not covered.
            inputMethodManager.HideSoftInputFromWindow(_passwordField.WindowToken, HideSoftInputFlags.NotAlways);

            ShowProgress(true);

            try
            {
                // The task is stored before it is awaited so that the guard above and
                // OnActivityCreated can see it is running.
                _task = AuthenticationService.AuthenticateAsync(_userNameField.Text, _passwordField.Text, CancellationToken.None);
                authenticated = await _task;
            }
            catch (System.Net.WebException wex)
            {
                // Network failures get their own message. The more general catch below handles any
                // other exception.
                failed = true;
                ShowNetworkError(wex);
            }
            catch (Exception ex)
            {
                failed = true;
                ShowError(ex);
            }

            // If authenticated is false and failed is false, the service answered false, which is
            // treated as wrong credentials.
            if (authenticated)
            {
                //Insights: user identification
                var userId = Principal.Identity.UserId.ToString(CultureInfo.InvariantCulture);
                // Registers the user id, account id, email and user name with Insights.
                Insights.Identify(userId, new System.Collections.Generic.Dictionary<string, string>() { { "AccountId", Principal.Identity.AccountId.ToString(CultureInfo.InvariantCulture) }, { "Email", Principal.Identity.Email }, { "UserName", Principal.Identity.UserName } });

                Login();
            }
            else
            {
                if (!failed) // Invalid Username/Password.
                {
                    ShowError(GetString(Resource.String.error_InvalidLogin), null);
                }

                ShowProgress(false);

                // Clearing the password raises TextChanged, which disables the login button until
                // a new password is typed.
                _passwordField.Text = null;
            }

        }

        private void ShowProgress(bool show)
        {
            // The form and the progress bar are never visible at the same time.
            _loginLayout.Visibility = show ? ViewStates.Gone : ViewStates.Visible;
            _progressBar.Visibility = show ? ViewStates.Visible : ViewStates.Gone;
        }
    }
}
