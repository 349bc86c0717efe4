using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Obbevan.eApp.Services;

namespace Obbevan.eApp.Mobile.UI.Common
{
    /// <summary>
    /// Makes sure that an app's skin is on the device before a screen works with it offline.
    /// </summary>
    public class DataAssist
    {
        private readonly Activity _activity;
        private readonly IAppProvider _appProvider;
        private readonly IAppService _appService;

        public DataAssist(Activity activity, IAppProvider appProvider, IAppService appService)
        {
            _activity = activity;
            _appProvider = appProvider;
            _appService = appService;
        }

        /// <summary>
        /// When the skin is not stored for the app yet, the app's dashboard, which holds its skins,
        /// is fetched and stored. Needs a connection when it has to fetch.
        /// </summary>
        public async Task LoadAppIfNeeded(int appId, int skinId)
        {
            if (await _appProvider.SkinLoaded(skinId, appId) || ConnectionCheck.CheckNetwork(_activity) == null)
            {
                return;
            }

            var app = await _appService.GetAppDashboardAsync(appId, CancellationToken.None);
            if (app != null)
            {
                await _appProvider.SaveAppDashboardAsync(app);
            }
        }
    }
}
