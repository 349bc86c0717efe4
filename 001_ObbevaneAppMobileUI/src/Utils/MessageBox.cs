/*
 * Shows an alert with a message and a chosen button set without waiting for it. Every button's
 * handler is empty, so a press just closes the dialog and the caller cannot tell which button was
 * pressed.
 */
using Android.App;
using Android.Content;

namespace Obbevan.eApp.Mobile.UI.Utils
{
    public static class MessageBox
    {
        public enum MessageBoxButtons { Ok = 1, OkCancel = 2, YesNo = 3, Close = 4}

        public static void Show(Activity activity, string message, MessageBoxButtons buttons)
        {
            var dialog = new AlertDialog.Builder(activity);
            dialog.SetMessage(message);

            switch (buttons)
            {
                case MessageBoxButtons.Ok:
                    {
                        dialog.SetPositiveButton("OK", delegate (object senderAlert, DialogClickEventArgs args) { });
                        break;
                    }
                case MessageBoxButtons.OkCancel:
                    {
                        // Cancel uses the neutral button slot rather than the negative one.
                        dialog.SetCancelable(true);
                        dialog.SetPositiveButton("OK", delegate (object senderAlert, DialogClickEventArgs args) { });
                        dialog.SetNeutralButton("Cancel", delegate (object senderAlert, DialogClickEventArgs args) { });
                        break;
                    }
                case MessageBoxButtons.YesNo:
                    {
                        dialog.SetPositiveButton("Yes", (sender, e) => { });
                        dialog.SetNegativeButton("No", (sender, e) => { });
                        break;
                    }
            }

            // MessageBoxButtons.Close has no case, so that choice shows the message with no button
            // at all.
            Dialog dlg = dialog.Create();
            dlg.Show();
        }
    }
}
