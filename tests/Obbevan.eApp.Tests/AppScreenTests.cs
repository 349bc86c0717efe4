/*
 * Drives the app on the in-process phone with text commands and checks the screen text that each
 * Phone.Do returns, covering an app's dashboard, its report list and filters, the more menu,
 * opening rows, the device cache and sync. Each test signs in on a fresh phone, taps into the
 * first or second app, then asserts substrings of the screen dump. Helpers read that dump: Tags
 * pulls asset tags in the order shown, and Row cuts out one list item. ServerRecord reads a record
 * straight from the server to confirm what a save or sync sent. The Installed table is what the
 * date-filter tests derive their expected tags from, and the presets are checked against
 * DateTime.Today, so those expectations move with the day the tests run.
 */
using System.Text.RegularExpressions;
using Android.StandIn;
using Android.Support.V7.Widget;
using Android.Widget;
using Autofac;
using Obbevan.eApp.Mobile.UI;
using Obbevan.eApp.Mobile.UI.Apps;
using Obbevan.eApp.Services;
using Obbevan.eApp.Services.Rest;

namespace Obbevan.eApp.Tests;

/// <summary>
/// J15-J21: an app's screen on the device, against the server. The tests of this class share one
/// server; a record a test renames keeps its place in the name-sorted report.
/// </summary>
public class AppScreenTests : DeviceTests
{
    /// <summary>
    /// The fill colors a row's small circle is matched against: Gray on a row whose circle was not
    /// tapped, Cached after a tap stores the record, and Pending after an offline save, until a
    /// sync sends it.
    /// </summary>
    private const string Gray = "FillColor=#FF888888";
    private const string Cached = "FillColor=#FF00897B";
    private const string Pending = "FillColor=#FFFF0000";

    /// <summary>
    /// The assets of the seed data by tag, with the day each was installed.
    /// </summary>
    private static readonly (string Tag, DateTime Installed)[] Installed =
    {
        ("A-1001", new DateTime(2025, 4, 2)), ("A-1002", new DateTime(2025, 6, 15)), ("A-1003", new DateTime(2024, 11, 30)),
        ("A-1004", new DateTime(2025, 9, 1)), ("A-1005", new DateTime(2026, 1, 10)), ("A-1006", new DateTime(2026, 2, 5)),
        ("A-1007", new DateTime(2026, 3, 1))
    };

    /// <summary>
    /// The base constructor points the app at this fixture's server and switches the phone's
    /// network on.
    /// </summary>
    public AppScreenTests(ServerFixture server) : base(server)
    {
    }

    [Fact]
    public void TheDashboardShowsGaugesAndSummariesThatPickTheirReports()
    {
        // SignIn starts a phone over a new empty data folder, so each test begins on Home with
        // nothing stored on the device.
        SignIn();

        var app = Phone.Do("tap dashboardButton:1");
        Assert.Contains("activity AppActivity \"Assets\"", app);
        // The dashboard opens with the All assets report even though the gauge is tied to Open
        // assets; the taps below rely on that difference to show a switch.
        Assert.Contains("RadialProgressView gaugeGauge Label=\"5\" LabelSize=50 ProgressColor=#FF2ECC71 Progress=0.5", app);
        Assert.Contains("TextView gaugeText \"Open assets\"", app);
        Assert.Contains("FrameLayout summary1 bg #FFE67E22\n      Button summaryButton \"6140.75\\nAsset value\"", app);
        Assert.Contains("TextView reportTitle \"All assets\"", app);

        // Tapping gauge1 switches the report to Open assets, and tapping summary1 switches it back
        // to All assets.
        Assert.Contains("TextView reportTitle \"Open assets\"", Phone.Do("tap gauge1"));
        Assert.Contains("TextView reportTitle \"All assets\"", Phone.Do("tap summary1"));
        // The toggle hides both the gauge and the summary groups, and a second tap shows them
        // again.
        var hidden = Phone.Do("menu menuActionToggleDashboard");
        Assert.DoesNotContain("gaugeGroup", hidden);
        Assert.DoesNotContain("summaryGroup", hidden);
        Assert.Contains("LinearLayout gaugeGroup", Phone.Do("menu menuActionToggleDashboard"));
    }

    [Fact]
    public void TheMoreMenuPicksAReportCachesAFormAndOpensANewRecord()
    {
        SignIn();
        Phone.Do("tap viewDataButton:1");

        // The more menu lists the app's reports and forms; this report comes back with zero rows.
        Assert.Contains("TextView \"Retired assets\"", Phone.Do("menu menuActionMore"));
        var empty = Phone.Do("dialog Retired assets");
        Assert.Contains("TextView reportTitle \"Retired assets\"", empty);
        Assert.Contains("RecyclerView reportRecycler 0 items", empty);

        // The more menu shows the form's circle gray until a tap recolors it, which stores the
        // form on the device.
        Assert.Contains("CircleView skinCircle " + Gray, Phone.Do("menu menuActionMore"));
        Assert.Contains("CircleView skinCircle FillColor=#FF1565C0", Phone.Do("tap skinCircle"));
        Phone.Do("back");
        Phone.Do("network off");
        Phone.Do("menu menuActionMore");
        // The form opens after the network is turned off, so it must come from the copy stored by
        // the skinCircle tap.
        var form = Phone.Do("dialog Asset");
        Assert.Contains("activity MobappActivity \"Asset\"", form);
        Assert.Contains("EditText fieldText \"\"", form);

        // The form's lists were cached with it: with the network off they come from the device.
        var types = Phone.Do("tap fieldButton:2");
        Assert.Contains("dialog \"Type\"", types);
        Assert.Contains("item \"Valve\"", types);
    }

    [Fact]
    public void TheReportShowsItsVisibleColumnsAndPagesToItsTotal()
    {
        SignIn();

        // Four columns at most, the filter columns among them; the id column stays hidden. The
        // server pages five rows at a time.
        var report = Phone.Do("tap viewDataButton:1");
        // With five rows per page, the seven items mean a page of five and then a page of two were
        // loaded; no ProgressBar means no loader row is left behind.
        Assert.Contains("LinearLayout reportHeader\n    TextView \"Asset Name\"\n    TextView \"Tag\"\n    TextView \"Installed on\"\n"
                        + "    TextView \"Status\"\n  RecyclerView reportRecycler 7 items", report);
        // Both sides are sorted, because this test does not fix the row order.
        Assert.Equal(Installed.Select(a => a.Tag).OrderBy(t => t), Tags(report).OrderBy(t => t));
        // A-1001, installed on 2025-04-02, is shown month first as 04/02/2025.
        Assert.Contains("TextView \"A-1001\"\n        TextView \"04/02/2025\"\n        TextView \"Open\"", report);
        Assert.DoesNotContain("ProgressBar", report);
    }

    [Fact]
    public void FiltersNarrowTheRowsByValueAndByDatesAndClear()
    {
        SignIn();
        Phone.Do("tap viewDataButton:1");

        // Picking the first value of the Status filter leaves only A-1003 and A-1007.
        Assert.Contains("dialog \"Filter by Status\"", Phone.Do("tap filter2Button"));
        Assert.Equal(new[] { "A-1003", "A-1007" }, Tags(Phone.Do("tap textView_displayText:1")));

        // Item 14 of the date filter is the entry these tests tap before they enter a custom
        // range.
        Assert.Contains("TextView textView_displayText \"Custom dates\"", Phone.Do("tap filter1Button"));
        Phone.Do("tap textView_displayText:14");
        // The Status filter still applies: A-1001 and A-1002 also fall in the range but are
        // dropped by status, and A-1007 (2026-03-01) falls outside it, which leaves A-1003
        // (2024-11-30).
        Assert.Equal(new[] { "A-1003" }, Tags(CustomDates("2024-01-01", "2025-06-30", "Done")));

        // A cancelled range changes nothing and leaves the last one done in the dialog.
        Phone.Do("tap filter1Button");
        // The 1990 range, cancelled here, would match no asset, so the unchanged A-1003 shows that
        // it was not applied.
        Phone.Do("tap textView_displayText:14");
        Assert.Equal(new[] { "A-1003" }, Tags(CustomDates("1990-01-01", "1990-12-31", "Cancel")));
        Phone.Do("tap filter1Button");
        // On reopening, the end date still reads 06/30/2025, from the last range that was
        // confirmed with Done.
        Assert.Contains("TextView textView_displayText \"06/30/2025\"", Phone.Do("tap textView_displayText:14"));
        Assert.Contains("RecyclerView reportRecycler 0 items", CustomDates("1990-01-01", "1990-12-31", "Done"));

        Phone.Do("tap filter2Button");
        // Clearing Status and then the dates brings back all seven rows.
        Phone.Do("dialog Clear");
        Phone.Do("tap filter1Button");
        Assert.Equal(7, Tags(Phone.Do("dialog Clear")).Count);
    }

    [Fact]
    public void AnOpenEndedDateRangeListsTheRowsOnItsSide()
    {
        SignIn();
        Phone.Do("tap viewDataButton:1");

        // Only a start date is set, so the range has no end, and the expected tags are A-1005,
        // A-1006 and A-1007.
        Phone.Do("tap filter1Button");
        Phone.Do("tap textView_displayText:14");
        Phone.Do("tap textView_displayText:1");
        Phone.Do("set date 2026-01-01");
        Phone.Do("dialog OK");
        Assert.Equal(TagsInstalled(d => d >= new DateTime(2026, 1, 1)), Tags(Phone.Do("dialog Done")).OrderBy(t => t));

        // The second range is set with the network off: the start is deleted and only an end is
        // set, so the rows on or before 2025-06-30 (A-1001, A-1002, A-1003) must be filtered from
        // what the device holds.
        Phone.Do("network off");
        Phone.Do("tap filter1Button");
        Phone.Do("tap textView_displayText:14");
        Phone.Do("tap imageButton_delete:1");
        Phone.Do("tap textView_displayText:2");
        Phone.Do("set date 2025-06-30");
        Phone.Do("dialog OK");
        Assert.Equal(TagsInstalled(d => d <= new DateTime(2025, 6, 30)), Tags(Phone.Do("dialog Done")).OrderBy(t => t));
    }

    [Fact]
    public void DatePresetsRunFromToday()
    {
        SignIn();
        Phone.Do("tap viewDataButton:1");
        var today = DateTime.Today;

        // AddMonths(-1) moves from January back to December of the previous year, which is why
        // preset 7 is checked on both the year and the month.
        var lastMonth = today.AddMonths(-1);

        // Expected results: preset 10 leaves the rows from the previous calendar year, preset 11
        // those from the current year, and preset 13 those from the current year up to today.
        Assert.Equal(TagsInstalled(d => d.Year == today.Year - 1), Preset(10));
        Assert.Equal(TagsInstalled(d => d.Year == today.Year), Preset(11));
        Assert.Equal(TagsInstalled(d => d.Year == today.Year && d <= today), Preset(13));
        Assert.Equal(TagsInstalled(d => d.Year == lastMonth.Year && d.Month == lastMonth.Month), Preset(7));
    }

    [Fact]
    public void DayAndWeekPresetsEndOnTheirLastDay()
    {
        SignIn();
        Phone.Do("tap viewDataButton:1");
        var today = DateTime.Today;
        // DayOfWeek counts Sunday as 0, so this is today itself on a Sunday and three days back on
        // a Wednesday.
        var sunday = today.AddDays(-(int)today.DayOfWeek);

        // The filter keeps the rows up to the day that a range ends on: yesterday ends yesterday,
        // and a week runs from its Sunday to its Saturday.
        Assert.Equal((today.AddDays(-1), today.AddDays(-1)), PresetDays(1));
        // Preset 4 is expected to cover the previous Sunday-to-Saturday week, preset 5 the current
        // one, and preset 6 the next one.
        Assert.Equal((sunday.AddDays(-7), sunday.AddDays(-1)), PresetDays(4));
        Assert.Equal((sunday, sunday.AddDays(6)), PresetDays(5));
        Assert.Equal((sunday.AddDays(7), sunday.AddDays(13)), PresetDays(6));
    }

    [Fact]
    public async Task AFontSizeSettingScalesTheFilterButtonsOnceHoweverOftenAReportIsPicked()
    {
        SignIn();
        // The setting string is saved through the provider in the app's container before the
        // dashboard opens, so the report reads it when it is created.
        await ((MainApplication)Os.Application).Container.Resolve<IAppProvider>().SaveSettings("3·");

        Phone.Do("tap dashboardButton:1");
        // The size after the first report is loaded is the baseline; picking the gauge report and
        // then the summary report must not scale it a second time.
        var scaled = TextSize(Resource.Id.filter1Button);
        Phone.Do("tap gauge1");
        Phone.Do("tap summary1");
        Assert.Equal(scaled, TextSize(Resource.Id.filter1Button));
    }

    [Fact]
    public void PagedRowsAndFiltersComeFromTheDeviceOffline()
    {
        SignIn();
        Phone.Do("tap viewDataButton:1");
        Phone.Do("network off");

        // Every page seen online is kept on the device, once.
        Phone.Do("menu menuActionMore");
        // Two reports are picked offline, so the rows for All assets must come from pages that
        // were stored while online.
        Phone.Do("dialog Open assets");
        Phone.Do("menu menuActionMore");
        var offline = Phone.Do("dialog All assets");
        Assert.Equal(Installed.Select(a => a.Tag).OrderBy(t => t), Tags(offline).OrderBy(t => t));

        // Offline, the Status filter offers two values, built from the stored rows, and Open is
        // the first.
        Assert.Contains("recyclerView 2 items\n    #1\n      TextView textView_displayText \"Open\"", Phone.Do("tap filter2Button"));
        Assert.Equal(new[] { "A-1006", "A-1001", "A-1002", "A-1005", "A-1004" }, Tags(Phone.Do("tap textView_displayText:1")));
        Phone.Do("tap filter1Button");
        Phone.Do("tap textView_displayText:14");
        // The rows installed in 2025 are A-1001, A-1002 and A-1004; A-1003 is from 2024 and the
        // rest are from 2026.
        Assert.Equal(new[] { "A-1001", "A-1002", "A-1004" }, Tags(CustomDates("2025-01-01", "2025-12-31", "Done")));
    }

    [Fact]
    public async Task ARowOpensItsRecordAndASaveRefreshesTheReport()
    {
        SignIn();
        Phone.Do("tap viewDataButton:1");

        // The second report item opens A-1001's record, and the first fieldText is the name that
        // is typed over.
        var form = Phone.Do("tap reportItem:2");
        Assert.Contains("activity MobappActivity \"Asset\"", form);
        Assert.Contains("EditText fieldText \"A-1001\"", form);
        Phone.Do("type fieldText:1 Feed pump 1 (oiled)");
        // Saving goes back to the report, which is reloaded with the new name beside A-1001;
        // ServerRecord then confirms the server has it too.
        var saved = Phone.Do("menu mSave");
        Assert.Contains("activity AppActivity \"Assets\"", saved);
        Assert.Contains("TextView \"Feed pump 1 (oiled)\"\n        TextView \"A-1001\"", saved);
        Assert.Contains("Feed pump 1 (oiled)", await ServerRecord(1001));

        Phone.Do("back");
        // In the second app, a row opens the survey screen instead, with its record button
        // disabled.
        Phone.Do("tap viewDataButton:2");
        var survey = Phone.Do("tap reportItem:1");
        Assert.Contains("activity SurveyActivity \"Site inspection\"", survey);
        Assert.Contains("Button recordButton \"February round\" (disabled)", survey);
        Assert.Contains("activity AppActivity \"Inspections\"", Phone.Do("back"));
    }

    [Fact]
    public void ACachedRowOpensWithTheNetworkOff()
    {
        SignIn();
        Phone.Do("tap viewDataButton:1");

        // Tapping row 4's circle stores only that record, so row 3 stays gray.
        var cached = Phone.Do("tap small_circle:4");
        Assert.Contains(Cached, Row(cached, 4));
        Assert.Contains(Gray, Row(cached, 3));

        // The mark comes from the record stored on the device: it stays after leaving the screen
        // and after a restart.
        Phone.Do("back");
        Assert.Contains(Cached, Row(Phone.Do("tap viewDataButton:1"), 4));
        Phone.Do("quit");
        // Start reuses the same data folder, so what the device stored survives like a restart.
        Start();
        Phone.Do("tap viewDataButton:1");
        Phone.Do("network off");

        // Row 3 was never stored, so with the network off the report stays open and shows the
        // no-network layout; row 4 opens from the device.
        var refused = Phone.Do("tap reportItem:3");
        Assert.Contains("activity AppActivity", refused);
        Assert.Contains("LinearLayout noNetworkLinearLayout", refused);
        var form = Phone.Do("tap reportItem:4");
        Assert.Contains("activity MobappActivity \"Asset\"", form);
        Assert.Contains("EditText fieldText \"A-1005\"", form);
    }

    [Fact]
    public void ACachedSurveyRecordOpensWithTheNetworkOff()
    {
        SignIn();
        Phone.Do("tap viewDataButton:2");

        // A survey row whose circle was tapped opens offline in the same way.
        Assert.Contains(Cached, Row(Phone.Do("tap small_circle:2"), 2));
        Phone.Do("network off");
        var survey = Phone.Do("tap reportItem:2");
        Assert.Contains("activity SurveyActivity", survey);
        Assert.Contains("Button recordButton \"January round\" (disabled)", survey);
    }

    [Fact]
    public async Task SyncSendsTheAppsUnsentRecordOnceAndItsRowOpensAgain()
    {
        SignIn();
        Phone.Do("tap viewDataButton:1");
        // Row 3 is stored first so that it can be opened and edited with the network off.
        Phone.Do("tap small_circle:3");
        Phone.Do("network off");
        Phone.Do("tap reportItem:3");
        Phone.Do("type fieldText:1 Feed pump 2 (serviced)");

        // The offline save marks only row 3 as pending; tapping it shows a message instead of
        // opening the form, and the server still has the old name.
        var unsent = Phone.Do("menu mSave");
        Assert.Contains(Pending, Row(unsent, 3));
        Assert.Contains(Gray, Row(unsent, 2));
        Assert.Contains("message \"This record has not completed the sync process\"", Phone.Do("tap reportItem:3"));
        Phone.Do("dialog OK");
        Assert.DoesNotContain("Feed pump 2 (serviced)", await ServerRecord(1002));

        Phone.Do("network on");
        // The single toast shows that the sync started once; afterwards row 3 is marked Cached
        // again, the server has the new name, and the row opens.
        var synced = Phone.Do("menu menuActionSync");
        Assert.Single(Regex.Matches(synced, "toast \"Sync in progress...\""));
        Assert.DoesNotContain("still busy", synced);
        Assert.Contains(Cached, Row(synced, 3));
        Assert.Contains("Feed pump 2 (serviced)", await ServerRecord(1002));
        Assert.Contains("activity MobappActivity", Phone.Do("tap reportItem:3"));
    }

    /// <summary>
    /// Expects the custom range dialog to be open; items 1 and 2 set the start and end dates, each
    /// confirmed with OK, and the button given (Done or Cancel) closes the range.
    /// </summary>
    private string CustomDates(string from, string to, string button)
    {
        Phone.Do("tap textView_displayText:1");
        Phone.Do("set date " + from);
        Phone.Do("dialog OK");
        Phone.Do("tap textView_displayText:2");
        Phone.Do("set date " + to);
        Phone.Do("dialog OK");
        return Phone.Do("dialog " + button);
    }

    /// <summary>
    /// The tags of the rows that the n-th preset of the date filter leaves, sorted.
    /// </summary>
    private List<string> Preset(int n)
    {
        Phone.Do("tap filter1Button");
        return Tags(Phone.Do("tap textView_displayText:" + n)).OrderBy(t => t).ToList();
    }

    /// <summary>
    /// The first and the last day of the range that the n-th preset of the date filter sets.
    /// </summary>
    private (DateTime, DateTime) PresetDays(int n)
    {
        // Reads the first filter setting, the date range, from the report's adapter on the UI
        // thread; Run has to finish before range is read on the next line.
        Preset(n);
        ReportDateFilterSetting range = null;
        UiThread.Run(() => range = (ReportDateFilterSetting)((ReportAdapter)Os.Current.FindViewById<RecyclerView>(Resource.Id.reportRecycler).GetAdapter()).FilterSettings[0]);
        // Date drops any time of day from the end, so it compares with a plain day.
        return (range.StartDate.Value, range.EndDate.Value.Date);
    }

    private static float TextSize(int id)
    {
        // The view is read on the UI thread, and the value is written back through the captured
        // local.
        var size = 0f;
        UiThread.Run(() => size = Os.Current.FindViewById<TextView>(id).TextSize);
        return size;
    }

    /// <summary>
    /// Sorted, so it can be compared with the sorted output of Preset and Tags.
    /// </summary>
    private static List<string> TagsInstalled(Func<DateTime, bool> when) =>
        Installed.Where(a => when(a.Installed)).Select(a => a.Tag).OrderBy(t => t).ToList();

    /// <summary>
    /// The tags of the report's rows, in the order shown.
    /// </summary>
    internal static List<string> Tags(string screen) =>
        Regex.Matches(screen, "TextView \"(A-\\d+)\"").Select(m => m.Groups[1].Value).ToList();

    /// <summary>
    /// The lines of the n-th item of the screen's first list.
    /// </summary>
    internal static string Row(string screen, int n) =>
        Regex.Match(screen, $"\n *#{n}\n(.*?)(?=\n *#\\d+\n|$)", RegexOptions.Singleline).Groups[1].Value;

    /// <summary>
    /// Fetches the record from the server directly, without going through the app, so a test sees
    /// what a save or sync actually sent.
    /// </summary>
    private async Task<string> ServerRecord(int id)
    {
        // A client is created for each call and disposed by the using declaration.
        using var client = new HttpClient();
        return await client.GetStringAsync($"{Server.Url}{BaseService.DIR}GetMobileAppRecord/1/10/{id}/7");
    }
}
