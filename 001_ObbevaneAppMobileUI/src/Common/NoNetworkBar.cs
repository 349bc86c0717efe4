using System;
using Android.Content;
using Android.Views;
using Android.Widget;
using Obbevan.eApp.Services;

namespace Obbevan.eApp.Mobile.UI.Common
{
    /// <summary>
    /// The red bar that tells the user the device has no connection. Tapping it once the
    /// connection is back hides it and retries the sync that the screen passed in.
    /// </summary>
    public class NoNetworkBar
    {
        private readonly Context _context;
        private readonly IAppProvider _appProvider;
        private readonly Action _trySync;
        private LinearLayout _bar;

        /// <summary>
        /// The bar's view. Screens create the NoNetworkBar before their view exists and set this
        /// once they have inflated it.
        /// </summary>
        public LinearLayout BarView
        {
            get => _bar;
            set
            {
                if (_bar != null)
                {
                    _bar.Click -= OnBarClick;
                }

                _bar = value;

                if (_bar != null)
                {
                    _bar.Click += OnBarClick;
                }
            }
        }

        public NoNetworkBar(LinearLayout bar, Context context, IAppProvider appProvider, Action trySync)
        {
            _context = context;
            _appProvider = appProvider;
            _trySync = trySync;
            BarView = bar;
        }

        /// <summary>
        /// True when the device has no connection. The answer is also handed to the app provider,
        /// whose GetAppOnline the screens check before they go to the server.
        /// </summary>
        public bool NoConnection()
        {
            var noConnection = ConnectionCheck.CheckNetwork(_context) == null;
            _appProvider.SetAppOnline(noConnection ? 0 : 1);

            return noConnection;
        }

        public void ShowOfflineMessage()
        {
            if (_bar != null)
            {
                _bar.Visibility = ViewStates.Visible;
            }
        }

        private void OnBarClick(object sender, EventArgs e)
        {
            if (NoConnection())
            {
                return;
            }

            _bar.Visibility = ViewStates.Gone;
            _trySync();
        }
    }
}
