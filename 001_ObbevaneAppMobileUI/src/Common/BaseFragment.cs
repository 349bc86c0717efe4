/*
 * Base for ordinary support fragments, giving them the same service wiring and error alerts as
 * BaseDialogFragment. OnAttach caches the connectivity service behind IsConnected, and OnCreate
 * fills unset properties from the application's Autofac container. Errors are shown through a
 * nested alert dialog fragment whose title and message travel in its Arguments bundle.
 * ShowNetworkError maps a WebException's status to showing nothing, a generic exception alert, or
 * the service-failure text.
 */
using System;
using System.Net;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V7.App;
using Autofac;
using SQLite;
using Xamarin;
using AlertDialog = Android.Support.V7.App.AlertDialog;
using Fragment = Android.Support.V4.App.Fragment;

namespace Obbevan.eApp.Mobile.UI.Common
{
	public abstract class BaseFragment : Fragment
	{
		private ConnectivityManager _connectivityManager;


		public override void OnAttach(Context context)
		{
			base.OnAttach(context);
			_connectivityManager = (ConnectivityManager)context.GetSystemService(Context.ConnectivityService);
		}


		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			((MainApplication)Activity.Application).Container.InjectUnsetProperties(this);
		}

		internal void ShowError(Exception exception)
		{
			Insights.Report(exception);

            // SQLite errors are reported but show no dialog.
            if (exception is SQLiteException)
                return;

			var message = exception is WebException ? 
				"A network related issue has occurred" : 
					"An unexpected issue has occurred.";

			// Unlike the dialog base, every exception alert here carries this fixed title and a
			// shorter message.
			ShowError(message, "Something went wrong...");
		}


		private class ErrorDialogFragment : BaseDialogFragment
		{
			public override Dialog OnCreateDialog(Bundle savedInstanceState)
			{
				var alertDialogBuilder = new AlertDialog.Builder(Activity);
				alertDialogBuilder.SetTitle(Arguments.GetString("title"));
				alertDialogBuilder.SetMessage(Arguments.GetString("message"));
				alertDialogBuilder.SetPositiveButton(Android.Resource.String.Ok, (sender, e) => { });
				return alertDialogBuilder.Create();
			}
		}


		internal void ShowError(string message, string title = null)
		{
			var fragment = new ErrorDialogFragment { Arguments = new Bundle() };
			fragment.Arguments.PutString("message", message);

			if (!string.IsNullOrWhiteSpace(title))
				fragment.Arguments.PutString("title", title);

			// Skipped when there is no FragmentManager, such as when the fragment is not attached,
			// so the error is then not shown.
			if (FragmentManager != null)
				fragment.Show(FragmentManager, "ErrorDialogFragment");
		}

		internal void ShowNetworkError(WebException exception)
		{
			switch (exception.Status)
			{
				// Connection and name-resolution failures show nothing here.
				case WebExceptionStatus.ConnectFailure:
				case WebExceptionStatus.NameResolutionFailure:
					break;
				case WebExceptionStatus.ProtocolError:
				case WebExceptionStatus.ServerProtocolViolation:
					ShowError(exception);
					break;
				default:
					// Any other status, such as Timeout, shows the resource text plus the
					// exception message on a new line, with no title.
					ShowError(GetString(Resource.String.service_call_failed_message) + System.Environment.NewLine + exception.Message);
					break;
			}
		}

		/// <summary>
		/// Requires OnAttach to have run; false when there is no active network.
		/// </summary>
		internal bool IsConnected => _connectivityManager.ActiveNetworkInfo != null && _connectivityManager.ActiveNetworkInfo.IsConnected;
	}
}
