/*
 * Base for dialog fragments that handles service wiring and error alerts. OnAttach caches the
 * connectivity service that IsConnected reads. OnCreate fills unset properties from the
 * application's Autofac container. The ShowError overloads turn an exception or plain text into a
 * nested alert dialog fragment, and ShowNetworkError picks one of them by the WebException's
 * status.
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
using DialogFragment = Android.Support.V4.App.DialogFragment;

namespace Obbevan.eApp.Mobile.UI.Common
{
	public abstract class BaseDialogFragment : DialogFragment
	{
		/// <summary>
		/// Assigned in OnAttach and null before it, so IsConnected must only be read after
		/// attachment.
		/// </summary>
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


		public override void OnDestroyView()
		{
			// For retained instances, clearing the dismiss message keeps the dialog from being
			// dismissed when its view is destroyed during a configuration change.
			if (this.RetainInstance)
			{
				if (this.Dialog != null)
				{
					this.Dialog.SetDismissMessage(null);
				}
			}

			base.OnDestroyView();
		}


		internal void ShowError(Exception exception)
		{
			Insights.Report(exception);

			// SQLite errors are still reported above but show no dialog.
			if (exception is SQLiteException)
				return;

			var message = exception is WebException ?
				"We're sorry, an unhandled error has occurred on our server." :
				"We're sorry, an unhandled error has occurred.";

			message += " The error has been reported and we will look into it shortly.";

			ShowError(message);
		}


		private class ErrorDialogFragment : BaseDialogFragment
		{
			public override Dialog OnCreateDialog(Bundle savedInstanceState)
			{
				// Title and message come from the Arguments bundle filled by ShowError; a missing
				// title key gives null, so the alert has no title.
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

			// Blank or whitespace titles are not stored.
			if (!string.IsNullOrWhiteSpace(title))
				fragment.Arguments.PutString("title", title);

			fragment.Show(FragmentManager, "ErrorDialogFragment");
		}
		

		internal void ShowNetworkError(WebException exception)
		{
			switch (exception.Status)
			{
				// A connection failure shows nothing.
				case WebExceptionStatus.ConnectFailure:
					break;
				case WebExceptionStatus.ProtocolError:
				case WebExceptionStatus.ServerProtocolViolation:
					ShowError(exception);
					break;
				default:
					// Other statuses, such as Timeout, show the resource text, a line break and
					// the exception's own message, with no title.
					ShowError(GetString(Resource.String.service_call_failed_message) + System.Environment.NewLine + exception.Message);
					break;
			}
		}

		internal bool IsConnected => _connectivityManager.ActiveNetworkInfo != null && _connectivityManager.ActiveNetworkInfo.IsConnected;
	}
}
