/*
 * Drives the Home screen: the app list online and from the local copy, unsent counts and the sync
 * progress, sync on resume and from the toolbar, purge, going offline and online, the add, title
 * and view-data buttons, recovery of an unsaved record, the no-network bar and the drawer's quick
 * actions. Several tests hold a named server request with Server.Hold, run Phone.Do on a
 * background task, and read the screen mid-wait with ScreenWhen before calling Release.
 * Server.Fail makes a request fail instead. SaveUnsentAsset leaves the network off, so tests turn
 * it back on before they sync, and ServerReport reads the server's rows to confirm what was sent.
 */
using System.Text.RegularExpressions;
using Android.StandIn;
using Obbevan.eApp.Device;
using Obbevan.eApp.Mobile.UI.Common;
using Obbevan.eApp.Services.Rest;

namespace Obbevan.eApp.Tests;

/// <summary>
/// J5-J14: the Home screen on the device, against the server.
/// </summary>
public class HomeTests : DeviceTests
{
    /// <summary>
    /// The line an app shows when it has nothing left to upload.
    /// </summary>
    private const string NoRecords = "TextView dataProgressText \"No records to upload\"";

    public HomeTests(ServerFixture server) : base(server)
    {
    }

    [Fact]
    public void TheAppListComesFromTheServerThenFromTheLocalCopyOffline()
    {
        Assert.Contains("Button titleButton \"Inspections\"", SignIn());

        // The server holds the app list request: a list shown now comes from the device.
        Server.Hold("GetAppBuilders");
        // With the network off, back and start relaunch Home, and the list is read before Release
        // lets the held request answer.
        Phone.Do("network off");
        Phone.Do("back");
        var offline = Phone.Do("start");
        Server.Release();

        Assert.Contains("LinearLayout noNetworkRedBar", offline);
        Assert.Contains("Button titleButton \"Assets\"", offline);
        Assert.Contains("Button titleButton \"Inspections\"", offline);
    }

    [Fact]
    public async Task UnsentCountsShowPerAppAndInAllThenTheSyncProgress()
    {
        SignIn();
        // The helper turns the network off before each save, so both records stay unsent.
        SaveUnsentAsset("Pump 20");
        Phone.Do("network on");
        SaveUnsentAsset("Pump 21");

        // After both apps are expanded, the Assets line and the All line each read 2, and
        // Inspections shows no records.
        Phone.Do("tap expandButton:1");
        var home = Phone.Do("tap expandButton:2");
        Assert.Contains("RadialProgressView mainProgress Label=\"2\"", home);
        Assert.Equal(2, Count(home, "TextView dataProgressText \"2 records to upload\""));
        Assert.Contains(NoRecords, home);

        Phone.Do("network on");
        // Holding api/data pauses the sync at its first upload; Phone.Do runs on a task because it
        // waits for the app to settle.
        Server.Hold("api/data");
        var sync = Task.Run(() => Phone.Do("menu syncButton"));
        var syncing = ScreenWhen("Syncing record");
        Server.Release();

        // Mid-sync the screen shows record 1 of 2 and the sync button disabled and animating;
        // after Release, it reaches 100% with nothing left.
        Assert.Contains("TextView dataProgressText \"Syncing record 1 of 2\"", syncing);
        Assert.Contains("menu syncButton \"Sync\" (disabled) (animating)", syncing);
        var synced = await sync;
        Assert.Contains("RadialProgressView mainProgress Label=\"100%\"", synced);
        Assert.Contains(NoRecords, synced);
    }

    [Fact]
    public async Task SyncSendsTheUnsentRecordsOnResumeAndFromTheToolbar()
    {
        SignIn();
        Phone.Do("tap addButton:1");
        Phone.Do("type fieldText:1 Pump 22");
        // Saving online returns to Home, whose resume starts the sync that puts Pump 22 on the
        // server.
        var resumed = Phone.Do("menu mSave");
        Assert.Contains("toast \"Syncing apps...\"", resumed);
        Assert.Contains("Pump 22", await ServerReport(101));

        SaveUnsentAsset("Pump 23");
        Phone.Do("network on");
        // Pump 23 was saved offline, so it is sent only by the toolbar sync.
        Assert.Contains(NoRecords, Phone.Do("menu syncButton"));
        Assert.Contains("Pump 23", await ServerReport(101));
    }

    [Fact]
    public async Task PurgeEmptiesTheLocalDataAndReloadsTheApps()
    {
        SignIn();
        SaveUnsentAsset("Pump 24");
        Phone.Do("network on");

        Assert.Contains("message \"Delete the app data stored on this device?\"", Phone.Do("tap purgeButton"));
        // Confirming the purge drops the unsent record, so it never reaches the server, and then
        // reloads the app list.
        var purged = Phone.Do("dialog Yes");

        Assert.Contains(NoRecords, purged);
        Assert.Contains("Button titleButton \"Assets\"", purged);
        Assert.DoesNotContain("Pump 24", await ServerReport(101));
    }

    [Fact]
    public void GoingOfflineCachesEveryAppWithItsPercentageThenWorksWithoutNetwork()
    {
        SignIn();
        Assert.Contains("message \"Go offline?", Phone.Do("tap offlineButton"));

        // Holding the dashboard request freezes the caching partway, so its percentage can be read
        // before it finishes.
        Server.Hold("GetAppDashboard");
        var caching = Task.Run(() => Phone.Do("dialog Yes"));
        // The indicator starts at "0%"; a share written "n %" is the caching's own progress.
        var progress = ScreenWhen(" %\"");
        Server.Release();

        // Partway through, the share is between 1 and 99, and the scan entry is not in the drawer
        // yet.
        Assert.Matches("TextView progress_percentage \"[1-9][0-9]? %\"", progress);
        Assert.DoesNotContain("drawer nav_scan", progress);
        var offline = caching.Result;
        Assert.Contains("Button offlineButton \"Go Online\"", offline);
        Assert.Contains("toast \"You are now offline\"", offline);
        Assert.Contains("drawer nav_scan", offline);

        // With the network off, the dashboard and its rows open from what the caching stored.
        Phone.Do("network off");
        var dashboard = Phone.Do("tap titleButton:1");
        Assert.Contains("activity AppActivity \"Assets\"", dashboard);
        Assert.Contains("TextView gaugeText \"Open assets\"", dashboard);
        // Every page was stored: the last row is listed and no loader row is left.
        Assert.Contains("TextView \"Tank meter\"", dashboard);
        Assert.DoesNotContain("ProgressBar", dashboard);

        // Each survey parent's questions were stored with it: a new record can be answered.
        Phone.Do("back");
        Phone.Do("tap titleButton:2");
        Phone.Do("menu menuActionMore");
        Phone.Do("dialog Site inspection");
        Phone.Do("tap parentButton");
        Assert.Contains("TextView itemText \"Pumps running?\"", Phone.Do("tap textView_displayText:2"));
    }

    [Fact]
    public void GoingOfflineCompletesWhenAQuickActionReportsFormIsNotInTheAppList()
    {
        SignIn();
        // The quick actions' reports are of the Asset form; the app list now lacks it.
        UiThread.Run(() => DrawerActivity.AppBuilders.Item2.Remove(DrawerActivity.AppBuilders.Item2.Single(s => s.Id == 10)));
        Phone.Do("tap offlineButton");

        var offline = Phone.Do("dialog Yes");
        Assert.Contains("toast \"You are now offline\"", offline);
        Assert.Contains("Button offlineButton \"Go Online\"", offline);
    }

    [Fact]
    public async Task GoingOnlineAgainSyncsWhatWasSavedOffline()
    {
        SignIn();
        Phone.Do("tap offlineButton");
        Phone.Do("dialog Yes");
        Phone.Do("tap addButton:1");
        Phone.Do("type fieldText:1 Pump 25");
        // The offline save counts one record to upload.
        Assert.Contains("TextView dataProgressText \"1 record to upload\"", Phone.Do("menu mSave"));

        Assert.Contains("message \"Are you sure you want to go online", Phone.Do("tap offlineButton"));
        var online = Phone.Do("dialog Yes");

        Assert.Contains("toast \"You are now online\"", online);
        Assert.Contains("Button offlineButton \"Go Offline\"", online);
        Assert.Contains(NoRecords, online);
        Assert.Contains("Pump 25", await ServerReport(101));

        // A record that the server does not take when going online stays to be synced.
        Phone.Do("tap offlineButton");
        Phone.Do("dialog Yes");
        Phone.Do("tap addButton:1");
        Phone.Do("type fieldText:1 Pump 26");
        Phone.Do("menu mSave");
        Phone.Do("tap offlineButton");
        // The upload made while going online fails, so the record stays, and the later toolbar
        // sync sends it.
        Server.Fail("api/data");
        Phone.Do("dialog Yes");
        Server.Release();
        Assert.Contains(NoRecords, Phone.Do("menu syncButton"));
        Assert.Contains("Pump 26", await ServerReport(101));
    }

    [Fact]
    public void AddOpensTheAppsFormForANewRecord()
    {
        SignIn();

        // The first app's add button opens a blank form; the second app's opens the survey screen
        // with its parent button.
        var asset = Phone.Do("tap addButton:1");
        Assert.Contains("activity MobappActivity \"Asset\"", asset);
        Assert.Contains("EditText fieldText \"\"", asset);

        Phone.Do("back");
        var inspection = Phone.Do("tap addButton:2");
        Assert.Contains("activity SurveyActivity \"Site inspection\"", inspection);
        Assert.Contains("Button parentButton", inspection);
    }

    [Fact]
    public void TheTitleAndDashboardButtonsOpenTheDashboardAndViewDataItsReport()
    {
        SignIn();

        // A title button opens the dashboard, while view data opens the report alone, with its
        // three rows.
        var dashboard = Phone.Do("tap titleButton:2");
        Assert.Contains("activity AppActivity \"Inspections\"", dashboard);
        Assert.Contains("LinearLayout gaugeGroup", dashboard);

        Phone.Do("back");
        var data = Phone.Do("tap viewDataButton:2");
        Assert.DoesNotContain("gaugeGroup", data);
        Assert.Contains("TextView reportTitle \"Inspections\"", data);
        Assert.Contains("RecyclerView reportRecycler 3 items", data);
    }

    [Fact]
    public void ARecordLeftUnsavedIsOfferedAgainOnceWhereItWas()
    {
        SignIn();
        Phone.Do("tap addButton:1");
        Phone.Do("type fieldText:1 Pump 26");
        // Quitting before the save leaves the typed record for the next Start, which uses the same
        // data folder.
        Phone.Do("quit");

        var recovered = Start();
        Assert.Contains("activity MobappActivity \"Asset\"", recovered);
        Assert.Contains("dialog \"Unsaved record recovered\"", recovered);
        // Confirming the dialog puts the typed text back into the form.
        Assert.Contains("EditText fieldText \"Pump 26\"", Phone.Do("dialog OK"));

        Assert.Contains("activity HomeActivity", Phone.Do("menu mSave"));
        // After the save, a fresh start lands on Home: the record is offered only once.
        Phone.Do("back");
        Assert.Contains("activity HomeActivity", Phone.Do("start"));
    }

    [Fact]
    public void TheNoNetworkBarRetriesTheSyncAndTheDrawerOpensTheQuickActions()
    {
        SignIn();
        Phone.Do("network off");
        // Add is tapped while offline; the no-network bar it shows is tapped again once the
        // network is back, to retry the sync.
        Assert.Contains("LinearLayout noNetworkRedBar", Phone.Do("tap addButton:1"));
        Phone.Do("network on");
        var retried = Phone.Do("tap noNetworkRedBar");
        Assert.DoesNotContain("noNetworkRedBar", retried);
        Assert.Contains("toast \"Syncing apps...\"", retried);

        // The drawer holds the quick actions: a new record, a report and a scan that waits on the
        // camera.
        Assert.Contains("drawer nav_scan \"Scan asset\"", retried);
        Assert.Contains("drawer nav_record \"New Asset\"", retried);
        Assert.Contains("drawer nav_report \"All assets\"", retried);
        Assert.Contains("activity MobappActivity \"Asset\"", Phone.Do("nav nav_record"));
        Phone.Do("back");
        Assert.Contains("activity ReportActivity \"Quick Report\"", Phone.Do("nav nav_report"));
        Phone.Do("back");
        Assert.Contains("camera waiting", Phone.Do("nav nav_scan"));
    }

    [Fact]
    public void TheToolbarSyncRunsWhileTheAppListIsStillLoading()
    {
        SignIn();
        Phone.Do("back");
        // While GetAppBuilders is held, a toolbar sync is sent during the load and must not crash.
        Server.Hold("GetAppBuilders");
        var idleTimeout = Phone.IdleTimeout;
        try
        {
            // The app waits on the held list, so the phone does not fall idle.
            Phone.IdleTimeout = TimeSpan.FromSeconds(2);
            Phone.Do("start");
            Assert.DoesNotContain("crash", Phone.Do("menu syncButton"));
        }
        finally
        {
            Phone.IdleTimeout = idleTimeout;
            Server.Release();
        }

        // Once the request is released, wait lets the list finish loading.
        Assert.Contains("Button titleButton \"Assets\"", Phone.Do("wait"));
    }

    [Fact]
    public void OfflineModeOutlivesARestartAndRefusesTheToolbarSync()
    {
        SignIn();
        Phone.Do("tap offlineButton");
        Phone.Do("dialog Yes");

        // Offline mode is read back after a restart, and the toolbar sync then refuses to run.
        var again = Start();
        Assert.Contains("toast \"You are offline\"", again);
        Assert.Contains("Button offlineButton \"Go Online\"", again);
        Assert.Contains("message \"Cannot sync while offline\"", Phone.Do("menu syncButton"));
    }

    /// <summary>
    /// Adds an asset and saves it with the network off, so that it stays on the device unsent.
    /// </summary>
    private string SaveUnsentAsset(string name)
    {
        // The network is still off after this, so callers that sync must turn it back on.
        Phone.Do("tap addButton:1");
        Phone.Do("type fieldText:1 " + name);
        Phone.Do("network off");
        return Phone.Do("menu mSave");
    }

    /// <summary>
    /// The screen once it shows the text, read while the app still waits on a held request.
    /// </summary>
    private string ScreenWhen(string text)
    {
        // Polls every 100 ms for up to 100 tries, about ten seconds, and returns the screen either
        // way, so a text that never appears shows up as a failure of the following assertion.
        for (var i = 0; i < 100 && !Phone.Screen().Contains(text); i++)
        {
            Thread.Sleep(100);
        }

        return Phone.Screen();
    }

    /// <summary>
    /// The rows of a report as the server holds them.
    /// </summary>
    private async Task<string> ServerReport(int reportId)
    {
        using var client = new HttpClient();
        // Reads the report's rows from the server directly, to check what a sync or purge left
        // there.
        return await client.GetStringAsync($"{Server.Url}{BaseService.DIR}GetReportDataXML/1/{reportId}/10/7");
    }

    /// <summary>
    /// Escape makes the quotes and dots in the line match literally.
    /// </summary>
    private static int Count(string screen, string line) => Regex.Matches(screen, Regex.Escape(line)).Count;
}
