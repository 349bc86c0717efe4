/*
 * Stores the signed-in user's identity as strings in a private shared-preferences file and
 * restores it when an instance is created. SaveCurrentIdentity writes each identity field under
 * its own key, the constructor reads them back, and DeleteCurrentIdentity removes them. Whether
 * any identity is restored depends only on the stored UserName.
 */
using System.Globalization;
using Android.App;
using Android.Content;
using Obbevan.eApp.Security;

namespace Obbevan.eApp.Mobile.UI
{
    /// <summary>
    /// Keeps the signed-in identity in the app's preferences, so a signed-in user stays signed in
    /// when the app starts again.
    /// </summary>
    public class PreferencesPrincipal : Principal
    {
        private const string PreferenceFileKey = "com.obbevan.eapp.identity";

        /// <summary>
        /// These are exactly the keys that SaveCurrentIdentity writes. DeleteCurrentIdentity
        /// removes only these, so a key added to one must be added here too.
        /// </summary>
        private static readonly string[] Keys =
        {
            "UserName", "UserId", "AccountId", "RoleId", "AuthenticationType", "Company", "Email", "FirstName", "LastName", "Title"
        };

        public PreferencesPrincipal()
        {
            using (var preferences = Preferences())
            {
                var userName = preferences.GetString("UserName", null);
                // With no stored user name, Identity is left unset and the other keys are not
                // read.
                if (userName == null)
                {
                    return;
                }

                // A missing number reads as "0". The text is parsed with the same invariant
                // culture it was written in.
                Identity = new UserIdentity(
                    userName,
                    int.Parse(preferences.GetString("UserId", "0"), CultureInfo.InvariantCulture),
                    int.Parse(preferences.GetString("AccountId", "0"), CultureInfo.InvariantCulture),
                    int.Parse(preferences.GetString("RoleId", "0"), CultureInfo.InvariantCulture),
                    preferences.GetString("AuthenticationType", null))
                {
                    Company = preferences.GetString("Company", null),
                    Email = preferences.GetString("Email", null),
                    FirstName = preferences.GetString("FirstName", null),
                    LastName = preferences.GetString("LastName", null),
                    Title = preferences.GetString("Title", null)
                };
            }
        }

        public override void DeleteCurrentIdentity()
        {
            using (var preferences = Preferences())
            using (var editor = preferences.Edit())
            {
                foreach (var key in Keys)
                {
                    editor.Remove(key);
                }

                // Commit writes the removals synchronously, so a Principal created right after
                // this finds no user.
                editor.Commit();
            }
        }

        /// <summary>
        /// This reads Identity, so Identity must be set before the call.
        /// </summary>
        public override void SaveCurrentIdentity()
        {
            using (var preferences = Preferences())
            using (var editor = preferences.Edit())
            {
                editor.PutString("UserName", Identity.UserName);
                // The invariant culture keeps the digits plain, as the constructor's int.Parse
                // expects, whatever the device's culture; for example, UserId 1234 is stored as
                // "1234".
                editor.PutString("UserId", Identity.UserId.ToString(CultureInfo.InvariantCulture));
                editor.PutString("AccountId", Identity.AccountId.ToString(CultureInfo.InvariantCulture));
                editor.PutString("RoleId", Identity.RoleId.ToString(CultureInfo.InvariantCulture));
                editor.PutString("AuthenticationType", Identity.AuthenticationType);
                editor.PutString("Company", Identity.Company);
                editor.PutString("Email", Identity.Email);
                editor.PutString("FirstName", Identity.FirstName);
                editor.PutString("LastName", Identity.LastName);
                editor.PutString("Title", Identity.Title);
                editor.Commit();
            }
        }

        /// <summary>
        /// Every member opens the same file by name, in private mode, which makes it readable by
        /// this app only.
        /// </summary>
        private static ISharedPreferences Preferences() => Application.Context.GetSharedPreferences(PreferenceFileKey, FileCreationMode.Private);
    }
}
