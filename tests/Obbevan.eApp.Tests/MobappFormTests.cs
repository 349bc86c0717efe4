/*
 * Drives the mobile-app form on the device by sending text commands through Phone.Do, each of
 * which returns a text dump of the screen that the tests search with Contains or Matches. Each
 * device test signs in, moves through data views, reports and the form's menus, then checks the
 * widgets that the dump shows. Some tests go on to read the saved record or report rows back
 * through the REST services, using a session from Server.SignInAsync. Open launches MobappActivity
 * directly with an intent that carries a serialized Skin, and PickTime walks the date and time
 * dialogs in the fixed order they need.
 */
using Android.Content;
using Android.StandIn;
using Obbevan.eApp.Device;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Mobile.UI.Common;
using Obbevan.eApp.Mobile.UI.Skins.Mobapps;
using Obbevan.eApp.Mobile.UI.Utils;
using Obbevan.eApp.Services.Rest;

namespace Obbevan.eApp.Tests;

/// <summary>
/// J27-J30: the mobile-app form on the device, against the server.
/// </summary>
public class MobappFormTests : DeviceTests
{
    public MobappFormTests(ServerFixture server) : base(server)
    {
    }

    [Fact]
    public void ARecordOpensToViewOrEditWithEachFieldShownByItsType()
    {
        // Every device test starts with SignIn; only the picture test, which never touches the
        // phone, leaves it out.
        SignIn();
        Phone.Do("tap viewDataButton:1");
        Phone.Do("menu menuActionMore");
        Phone.Do("dialog Open assets");

        // Opened from the "Open assets" report, the record is read-only: its fields are disabled
        // and the menu has neither Save nor Delete.
        var view = Phone.Do("tap reportItem:1");
        Assert.Contains("EditText fieldText \"Booster pump\" (disabled)", view);
        Assert.Contains("Button fieldButton \"North pumping station\" (disabled)", view);
        Assert.DoesNotContain("menu mSave", view);
        Assert.DoesNotContain("menu mDelete", view);

        Phone.Do("back");
        Phone.Do("menu menuActionMore");
        Phone.Do("dialog All assets");
        // The same data opened from "All assets" opens in edit mode, with Save in the menu.
        var edit = Phone.Do("tap reportItem:2");
        // The label and its EditText are matched together, newline and indent included, so the
        // value is tied to the Name field and not just found anywhere on the screen.
        Assert.Contains("TextView fieldLabel \"Name *\"\n      EditText fieldText \"Feed pump 1\"", edit);
        Assert.Contains("Button fieldButton \"Jane Doe\"", edit);
        Assert.Contains("Button fieldButton \"Pump\"", edit);
        Assert.Contains("Button fieldButton \"North plant\"", edit);
        // Picker fields show their value as a Button's text, typed fields use an EditText, and
        // note, picture and signature fields show a TextView.
        Assert.Contains("Button fieldButton \"2025-04-02\"", edit);
        Assert.Contains("EditText fieldText \"1200.50\"", edit);
        Assert.Contains("Button fieldButton \"Open\"", edit);
        Assert.Contains("Button fieldButton \"00:45:00\"", edit);
        Assert.Contains("TextView fieldValue \"Seal replaced in March.\"", edit);
        Assert.Contains("TextView fieldValue \"No picture\"", edit);
        Assert.Contains("TextView fieldValue \"No signature\"", edit);
        Assert.Contains("TextView fieldMessage \"Lock out the asset before work.\"", edit);
        Assert.Contains("menu mSave \"Save\"", edit);

        // fieldButton indexes count from 1 in screen order, so 3 is the Site button that showed
        // "North plant"; choosing "South plant" in its dialog updates the button.
        Phone.Do("tap fieldButton:3");
        Assert.Contains("Button fieldButton \"South plant\"", Phone.Do("dialog South plant"));
        // fieldButton:7 takes a date and a time; hour 3 with pm gives 15:30:00, so the button
        // reads "2026-03-05 15:30:00".
        Phone.Do("tap fieldButton:7");
        Phone.Do("tap date1");
        Phone.Do("set date 2026-03-05");
        Phone.Do("dialog OK");
        Phone.Do("set hour 3");
        Phone.Do("set minute 30");
        Phone.Do("set second 0");
        Phone.Do("tap pm");
        Assert.Contains("Button fieldButton \"2026-03-05 15:30:00\"", Phone.Do("dialog OK"));
        Assert.Contains("Switch fieldSwitch \"Yes\"", Phone.Do("tap fieldSwitch"));
        // fieldButton:8 is a multi-select list; picking its first and third items joins them as
        // "Noise, Pressure".
        Phone.Do("tap fieldButton:8");
        Phone.Do("tap textView_displayText:1");
        Phone.Do("tap textView_displayText:3");
        Assert.Contains("Button fieldButton \"Noise, Pressure\"", Phone.Do("dialog OK"));

        // Only Tag forbids duplicates, so the other values that records share do not stop Next.
        Assert.Contains("EditText fieldText \"Feed pump 2\"", Phone.Do("menu mNext"));
    }

    [Fact]
    public void NextCarriesRetainedAndIncrementedValuesOverAndDeleteAsksFirst()
    {
        SignIn();
        // addButton:1 starts a new, blank record of the first app.
        Phone.Do("tap addButton:1");
        Phone.Do("type fieldText:1 Pump A");
        Phone.Do("tap fieldButton:5");
        Phone.Do("dialog Open");
        // fieldText:4 is the "Visit no." field, and fieldButton:5 is Status.
        Phone.Do("type fieldText:4 5");

        // Next keeps this record and opens a new one: Name is cleared, Status keeps "Open", and
        // Visit no. goes from 5 to 6.
        var second = Phone.Do("menu mNext");
        Assert.Contains("TextView fieldLabel \"Name *\"\n      EditText fieldText \"\"", second);
        Assert.Contains("Button fieldButton \"Open\"", second);
        Assert.Contains("TextView fieldLabel \"Visit no.\"\n      EditText fieldText \"6\"", second);
        Phone.Do("type fieldText:1 Pump B");
        // Previous and Next move through the records entered in this session, and each record
        // keeps its typed values.
        Assert.Contains("EditText fieldText \"Pump A\"", Phone.Do("menu mPrevious"));
        Assert.Contains("EditText fieldText \"Pump B\"", Phone.Do("menu mNext"));

        // A value that is not a number is not incremented.
        Phone.Do("type fieldText:4 two");
        Assert.Contains("TextView fieldLabel \"Visit no.\"\n      EditText fieldText \"\"", Phone.Do("menu mNext"));
        Phone.Do("type fieldText:1 Pump C");
        Assert.Contains("EditText fieldText \"Pump B\"", Phone.Do("menu mPrevious"));
        // Delete asks before it acts; answering Yes removes Pump B and shows the record before it,
        // Pump A.
        Assert.Contains("message \"Delete this record?\"", Phone.Do("menu mDelete"));
        Assert.Contains("EditText fieldText \"Pump A\"", Phone.Do("dialog Yes"));

        // Pump B, deleted after Next and Previous left it, is not saved: only A and C are.
        Phone.Do("network off");
        // With the network off, Save leaves the records waiting and shows their count in
        // dataProgressText, which is how the test counts what was kept.
        Assert.Contains("TextView dataProgressText \"2 records to upload\"", Phone.Do("menu mSave"));
    }

    [Fact]
    public async Task TheTimerFieldTakesEachKindOfEntryWithADescription()
    {
        SignIn();
        Phone.Do("tap addButton:1");
        Phone.Do("type fieldText:1 Timed pump");

        // fieldButton:6 is the timer field; tapping it opens the timer view.
        var timer = Phone.Do("tap fieldButton:6");
        Assert.Contains("LinearLayout timerView", timer);
        Phone.Do("tap descriptionTimer");
        Phone.Do("type descriptionEntry Pump check");
        Phone.Do("dialog OK");
        // The old idle timeout is kept so that the finally block puts it back even when the
        // assertion fails.
        var idleTimeout = Phone.IdleTimeout;
        try
        {
            // The running timer's label refreshes for ever, so the phone never falls idle.
            Phone.IdleTimeout = TimeSpan.FromSeconds(2);
            // The pattern takes any final seconds digit, because the timer has only just started.
            Assert.Matches("Button fieldButton \"00:00:0\\d \\(running\\)\"", Phone.Do("tap startTimer"));
        }
        finally
        {
            Phone.IdleTimeout = idleTimeout;
        }

        // A second tap stops the timer, and the button goes back to "Start".
        Assert.Contains("Button startTimer \"Start\"", Phone.Do("tap startTimer"));
        Phone.Do("tap typeManual");
        // The manual entry from 09:00 to 10:30 adds 1:30:00; the total shown also holds the few
        // seconds the timer ran, hence the wildcard digit.
        PickTime("startDate", "2026-03-01", 9, 0, "Am");
        PickTime("endDate", "2026-03-01", 10, 30, "Am");
        Phone.Do("tap descriptionManual");
        Phone.Do("type descriptionEntry Manual work");
        Phone.Do("dialog OK");
        Assert.Matches("Button fieldButton \"01:30:0\\d\"", Phone.Do("tap saveDate"));
        Phone.Do("tap typeHourly");
        Phone.Do("type hourlyHours 2");
        Phone.Do("tap descriptionHourly");
        Phone.Do("type descriptionEntry Hourly work");
        Phone.Do("dialog OK");
        // Two hourly hours add 7200 seconds, which brings the total to about 03:30.
        Assert.Matches("Button fieldButton \"03:30:0\\d\"", Phone.Do("tap hourlyDate"));
        Phone.Do("dialog Close");

        // The Travel field's settings, from the server, allow complete entries alone.
        var complete = Phone.Do("tap fieldButton:9");
        // fieldButton:9 is Travel; it opens the multi-entry view, which has no timer type.
        Assert.Contains("LinearLayout multiView", complete);
        Assert.DoesNotContain("typeTimer", complete);
        // A start of 08:15 plus 1 h 45 min ends at 10:00, which is 6300 seconds.
        PickTime("startDateTile", "2026-03-02", 8, 15, "Am");
        Phone.Do("type hoursTileText 1");
        Phone.Do("type minutesTileText 45");
        Phone.Do("tap descriptionComplete");
        Phone.Do("dialog Drive");
        Assert.Contains("Button fieldButton \"01:45:00\"", Phone.Do("tap saveDateTile"));
        Phone.Do("dialog Close");
        Phone.Do("menu mSave");

        // The saved record is fetched from the server by its Name value.
        var record = await ServerRecord("Timed pump");
        // Each entry starts with "·" and holds start|end|seconds|description. The timer entry's
        // seconds are a single digit, the manual entry is 5400 (90 min) and the hourly entry is
        // 7200.
        Assert.Matches("^·¬·(\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d)\\|\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d\\|\\d\\|Pump check" +
                       "·2026-03-01 09:00:00\\|2026-03-01 10:30:00\\|5400\\|Manual work" +
                       "·(\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d)\\|\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d\\|7200\\|Hourly work$", record.Values["Worked"]);
        // Travel holds a single entry: 08:15 plus 6300 s gives an end of 10:00.
        Assert.Equal("·¬2026-03-02 08:15:00|2026-03-02 10:00:00|6300|Drive", record.Values["Travel"]);
    }

    [Fact]
    public async Task ARecordEditedFromItsReportIsSyncedToTheServersRowsAndRecord()
    {
        SignIn();
        Phone.Do("tap viewDataButton:1");
        // reportItem:6 in the first data view is the "Outlet valve" record.
        Assert.Contains("EditText fieldText \"Outlet valve\"", Phone.Do("tap reportItem:6"));
        // fieldText:3 is Cost and fieldButton:5 is Status; the test changes both before saving.
        Phone.Do("type fieldText:3 333");
        Phone.Do("tap fieldButton:5");
        Phone.Do("dialog Closed");

        // Saving an edit that was opened from a report returns to AppActivity, not HomeActivity.
        Assert.Contains("activity AppActivity", Phone.Do("menu mSave"));

        // The server copy of record 1004 of app 10 must now hold both new values.
        var record = await new RestMobappService(await Server.SignInAsync()).GetMobappRecordAsync(10, 1004, CancellationToken.None);
        Assert.Equal(("333", "Closed"), (record.Values["Cost"], record.Values["Status"]));
        var reports = new RestAppService(await Server.SignInAsync());
        // Report 101 is read with a second argument of 0 and then 5, and both results are joined,
        // so the row is found in either result.
        var all = (await reports.GetReportSetAsync(101, 0, CancellationToken.None)).Values.Concat((await reports.GetReportSetAsync(101, 5, CancellationToken.None)).Values);
        var open = (await reports.GetReportSetAsync(102, 0, CancellationToken.None)).Values;
        Assert.Contains(all, r => r["Asset Name"] == "Outlet valve" && r["Status"] == "Closed");
        // Report 102 lists open records, so the valve must drop out of it once it is Closed.
        Assert.DoesNotContain(open, r => r["Asset Name"] == "Outlet valve");
    }

    [Fact]
    public void RequiredAndDuplicateValuesHoldTheFormUntilMended()
    {
        SignIn();
        Phone.Do("tap addButton:1");
        Phone.Do("type fieldText:2 A-1001");
        // Tag A-1001 is already in use, so Next is refused. The duplicate message comes before the
        // message about the empty required Name.
        Assert.Contains("message \"\"Tag\" is a duplicate. Please enter a new value.\"", Phone.Do("menu mNext"));
        Phone.Do("dialog OK");
        Phone.Do("type fieldText:2 A-3001");
        Assert.Contains("message \"Please fill in \"Name\".\"", Phone.Do("menu mNext"));
        Phone.Do("dialog OK");
        // Save applies the same required-field check as Next.
        Assert.Contains("message \"Please fill in \"Name\".\"", Phone.Do("menu mSave"));
        Phone.Do("dialog OK");

        Phone.Do("type fieldText:1 Tagged pump");
        // A valid new record saves and returns to HomeActivity.
        Assert.Contains("activity HomeActivity", Phone.Do("menu mSave"));
    }

    [Fact]
    public void ATimersTotalAddsNewEntriesToTheDurationTheServerHolds()
    {
        SignIn();
        Phone.Do("tap viewDataButton:1");
        Phone.Do("tap reportItem:2");
        Phone.Do("tap fieldButton:6");
        Phone.Do("tap typeHourly");
        // 1.5 hours is 1:30:00; added to the 00:45:00 that this record already had on the server,
        // the total becomes 02:15:00.
        Phone.Do("type hourlyHours 1.5");

        Assert.Contains("Button fieldButton \"02:15:00\"", Phone.Do("tap hourlyDate"));
    }

    [Fact]
    public void ARecordAddedForARelationshipItemKeepsItWhenTheFieldIsAlsoRetained()
    {
        SignIn();
        // The Skin with Id 10 is serialized and deserialized on the UI thread, and Retain is set
        // on the resulting object, which is what Open passes to the activity.
        var asset = UiThread.Run(() => Parameter.Deserialize<Skin>(Parameter.Serialize(DrawerActivity.AppBuilders.Item2.Single(s => s.Id == 10))));
        asset.Fields.Single(f => f.Id == "Site").Retain = true;

        // recordIds "[2]" with Add opens a new record for relationship item 2 of the selected
        // field Site, which shows as "South plant".
        var first = Open(asset, "[2]", SkinAction.Add, false);
        Assert.Contains("Button fieldButton \"South plant\"", first);
        Phone.Do("type fieldText:1 Pump D");
        var second = Phone.Do("menu mNext");
        // Next must carry both the relationship value and the retained Site over to the next
        // record without a crash; Name is cleared as usual.
        Assert.DoesNotContain("crash", second);
        Assert.Contains("TextView fieldLabel \"Name *\"\n      EditText fieldText \"\"", second);
        Assert.Contains("Button fieldButton \"South plant\"", second);
    }

    [Fact]
    public void AReportFormWithoutRecordIdsAddsANewRecordOrCloses()
    {
        SignIn();
        var asset = UiThread.Run(() => Parameter.Serialize(DrawerActivity.AppBuilders.Item2.Single(s => s.Id == 10)));

        // In report mode, Add with an empty recordIds list opens a blank Asset form whose Site
        // still shows [Choose].
        var added = Open(Parameter.Deserialize<Skin>(asset), "[]", SkinAction.Add, true);
        Assert.Contains("activity MobappActivity \"Asset\"", added);
        Assert.Contains("TextView fieldLabel \"Site\"\n      Button fieldButton [Choose]", added);

        Phone.Do("back");
        // View with no record ids has nothing to show, so the form closes and HomeActivity is on
        // screen.
        var viewed = Open(Parameter.Deserialize<Skin>(asset), "[]", SkinAction.View, true);
        Assert.DoesNotContain("crash", viewed);
        Assert.Contains("activity HomeActivity", viewed);
    }

    [Fact]
    public async Task APictureGivenByAFileLinkLoads()
    {
        // A Guid in "N" format gives a unique file name in the temp folder.
        var picture = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        File.WriteAllBytes(picture, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));
        try
        {
            // The file path is turned into a file URI string, so this checks that LoadImageAsync
            // accepts file links.
            Assert.NotNull(await ImageUtil.LoadImageAsync(new Uri(picture).AbsoluteUri));
        }
        finally
        {
            // The file is deleted in finally so that it is removed whatever the assertion does.
            File.Delete(picture);
        }
    }

    /// <summary>
    /// Opens the form as a report or scan screen does, with the records and the selected field
    /// "Site" that the intent names.
    /// </summary>
    private string Open(Skin skin, string recordIds, SkinAction action, bool isReport)
    {
        // StartActivity runs through UiThread.Run because Android needs it on the UI thread. The
        // action enum is sent as an int and the skin as its serialized string.
        UiThread.Run(() => Os.Current.StartActivity(new Intent(Os.Current, typeof(MobappActivity))
            .PutExtra("isReport", isReport)
            .PutExtra("recordIds", recordIds)
            .PutExtra("selectedFieldId", "Site")
            .PutExtra("selectedIndex", 0)
            .PutExtra("action", (int)action)
            .PutExtra("appId", 1)
            .PutExtra("skin", Parameter.Serialize(skin))));
        // "wait" returns the screen once the new activity has settled.
        return Phone.Do("wait");
    }

    /// <summary>
    /// Picks a date and a 12-hour time with DatePickerFragment, opened from the button with the id.
    /// </summary>
    private void PickTime(string buttonId, string date, int hour, int minute, string halfDay)
    {
        // The steps follow the dialogs' order: the date dialog first, then hour, minute, second
        // and AM/PM, and the final OK writes the value to the button.
        Phone.Do("tap " + buttonId);
        Phone.Do("tap date1");
        Phone.Do("set date " + date);
        Phone.Do("dialog OK");
        Phone.Do("set hour " + hour);
        Phone.Do("set minute " + minute);
        Phone.Do("set second 0");
        Phone.Do("tap " + halfDay);
        Phone.Do("dialog OK");
    }

    private async Task<MobappRecord> ServerRecord(string name)
    {
        // The record is found on the server by matching the "Name" field to the given value.
        return await new RestMobappService(await Server.SignInAsync()).GetMobappByFieldValue(100, "Name", name, CancellationToken.None);
    }
}
