/*
 * Drives the signed-in app on the device through Phone.Do commands and checks the screen text each
 * command returns, for the quick report and the asset scan opened from the drawer. Each test signs
 * in, then navigates, taps, types or hands the camera a code, and asserts on activity titles, view
 * ids and values. The report test also toggles the network and reads the saved record straight
 * from the server over HTTP, using the fixture's server address.
 */
using Android.Content;
using Android.StandIn;
using Obbevan.eApp.Mobile.UI.Apps;
using Obbevan.eApp.Services.Rest;
using static Obbevan.eApp.Tests.AppScreenTests;

namespace Obbevan.eApp.Tests;

/// <summary>
/// J22-J23: the quick report and the code scan that the drawer opens, on the device, against the
/// server.
/// </summary>
public class QuickReportAndScanTests : DeviceTests
{
    /// <summary>
    /// Expected toast when a scanned code matches no record; three tests look for it.
    /// </summary>
    private const string NotFound = "toast \"Record Does Not Exist\"";

    public QuickReportAndScanTests(ServerFixture server) : base(server)
    {
    }

    [Fact]
    public async Task TheQuickReportFiltersPagesOpensCachesAndSyncs()
    {
        SignIn();

        var report = Phone.Do("nav nav_report:1");
        Assert.Contains("activity ReportActivity \"Quick Report\"", report);
        Assert.Contains("TextView report_title \"All assets\"\n    Button app_filter_1 \"Installed on\"\n    Button app_filter_2 \"Status\"", report);
        // The unfiltered report lists seven asset tags.
        Assert.Equal(7, Tags(report).Count);
        Phone.Do("tap app_filter_2");
        // Opening the Status filter and picking its first option leaves only the two matching
        // assets.
        Assert.Equal(new[] { "A-1003", "A-1007" }, Tags(Phone.Do("tap textView_displayText:1")));
        Phone.Do("tap app_filter_2");
        // The filter is cleared so that the row positions used below are those of the full list.
        Phone.Do("dialog Clear");

        // The fourth row's circle has this fill before any offline change, and the same fill is
        // expected again after syncing.
        Assert.Contains("FillColor=#FF00897B", Row(Phone.Do("tap small_circle:4"), 4));
        Phone.Do("network off");
        // With the network off, tapping the fourth row still opens its record, A-1005, in the
        // form.
        Assert.Contains("EditText fieldText \"A-1005\"", Phone.Do("tap reportItem:4"));
        Phone.Do("type fieldText:1 Flow meter (read)");
        // Saving while offline turns that row's circle red.
        Assert.Contains("FillColor=#FFFF0000", Row(Phone.Do("menu mSave"), 4));

        Phone.Do("network on");
        // Once the network is back, sync shows its toast and the fourth row returns to the
        // original fill.
        var synced = Phone.Do("menu menu_sync");
        Assert.Contains("toast \"Syncing...\"", synced);
        Assert.Contains("FillColor=#FF00897B", Row(synced, 4));
        using var client = new HttpClient();
        // The server's copy of the record now holds the text typed while offline.
        Assert.Contains("Flow meter (read)", await client.GetStringAsync($"{Server.Url}{BaseService.DIR}GetMobileAppRecord/1/10/1005/7"));
    }

    [Fact]
    public void AScannedCodeShowsItsRecordReportsAndButtons()
    {
        SignIn();

        Assert.Contains("camera waiting for a code", Phone.Do("nav nav_scan:1"));
        // A known tag shows its record header, labels and values, and both reports on the screen
        // list that tag once each.
        var record = Phone.Do("scan A-1002");
        Assert.Contains("activity ScanActivity \"Scan asset\"", record);
        Assert.Contains("TextView skin_name \"A-1002\"\n  ImageView skin_record_pic_offline", record);
        Assert.Contains("TextView skin_record_Labels \"\\nName:\\nStatus:\\nInstalled on:\"", record);
        Assert.Contains("TextView skin_record_Values \"\\nFeed pump 2\\nOpen\\n2025-06-15\"", record);
        Assert.Contains("TextView report_title \"All assets\"", record);
        Assert.Contains("TextView report_title2 \"Open assets\"", record);
        Assert.Equal(new[] { "A-1002", "A-1002" }, Tags(record));

        // The three quick buttons open, in turn, the record's edit form, a survey, and a child
        // form whose Asset field holds the record's numeric id rather than its tag.
        var edit = Phone.Do("tap quick_skin_button:1");
        Assert.Contains("activity MobappActivity \"Asset\"", edit);
        Assert.Contains("EditText fieldText \"A-1002\"", edit);
        Phone.Do("back");
        var survey = Phone.Do("tap quick_skin_button:2");
        Assert.Contains("activity SurveyActivity \"Site inspection\"", survey);
        Assert.Contains("Button recordButton \"Record\"", survey);
        Phone.Do("back");
        var child = Phone.Do("tap quick_skin_button:3");
        Assert.Contains("activity MobappActivity \"Finding\"", child);
        Assert.Contains("TextView fieldLabel \"Asset\"\n      EditText fieldText \"1002\"", child);
    }

    [Fact]
    public void AnUnknownCodeIsRefusedAndACancelledCameraClosesTheScreen()
    {
        SignIn();

        Phone.Do("nav nav_scan:1");
        // Cancelling the first camera, before any record is shown, closes the scan screen and
        // returns to home.
        Assert.Contains("activity HomeActivity", Phone.Do("scan cancel"));
        Phone.Do("nav nav_scan:1");
        // An unknown code on that first scan shows the toast and also returns to home.
        var unknown = Phone.Do("scan Z-9");
        Assert.Contains(NotFound, unknown);
        Assert.Contains("activity HomeActivity", unknown);

        // Scanning again keeps the screen: a cancel, or a code that names no record, leaves it.
        Phone.Do("nav nav_scan:1");
        Phone.Do("scan A-1001");
        // Refresh opens the camera again over the record already shown.
        Phone.Do("menu refresh");
        Assert.Contains("TextView skin_name \"A-1001\"", Phone.Do("scan cancel"));
        Phone.Do("menu refresh");
        Assert.Contains("TextView skin_name \"A-1003\"", Phone.Do("scan A-1003"));
        Phone.Do("menu refresh");
        var again = Phone.Do("scan Z-9");
        Assert.Contains(NotFound, again);
        Assert.Contains("activity ScanActivity", again);
    }

    [Fact]
    public void APassedCodeOpensItsRecordWithoutTheCamera()
    {
        SignIn();

        // Starting ScanActivity with a ScanCodeId extra looks the code up directly, so no camera
        // prompt appears on the screen that follows.
        UiThread.Run(() => Os.Current.StartActivity(new Intent(Os.Current, typeof(ScanActivity)).PutExtra("ScanCodeId", "A-1005")));
        var record = Phone.Do("wait");
        Assert.DoesNotContain("camera", record);
        Assert.Contains("TextView skin_name \"A-1005\"", record);
        Assert.Equal(new[] { "A-1005", "A-1005" }, Tags(record));
    }

    [Theory]
    [InlineData("https://etrk.io/s/A-1004", "A-1004")]
    [InlineData("https://assets.example/tag?rf=A-1006", "A-1006")]
    [InlineData("http://assets.example/t?from=mail&sid=A-1001", "A-1001")]
    [InlineData("A-1003", "A-1003")]
    public void LinkCodesFindTheRecordTheyName(string code, string tag)
    {
        SignIn();

        Phone.Do("nav nav_scan:1");
        // A link carrying the code as an rf or sid query value, or in the short-link path form of
        // the first case, resolves to that tag; a bare code is used as it is.
        Assert.Contains($"TextView skin_name \"{tag}\"", Phone.Do("scan " + code));
    }

    [Theory]
    [InlineData("https://assets.example/A-1004")]
    [InlineData("https://assets.example/tag?id=A-1004")]
    [InlineData("https://assets.example/tag?rf")]
    public void LinksWithoutACodePartAreLookedUpWhole(string code)
    {
        SignIn();

        Phone.Do("nav nav_scan:1");
        // Links of other shapes, including an rf key with no value, are looked up as the whole
        // string and find no record.
        Assert.Contains(NotFound, Phone.Do("scan " + code));
    }
}
