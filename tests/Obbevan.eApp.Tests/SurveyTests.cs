/*
 * Drives the app on a device through Phone.Do commands. Each command returns the screen as text
 * for the asserts to search, and what the server then holds is read back through the REST survey
 * service. Every test signs in first. Helpers walk the common paths: naming a new inspection
 * record, opening Yard check, answering its Daily type and adding a dated record. Row and Block
 * split a screen dump on its numbered row markers to find a report row by its texts. ServerRecord
 * reads the answers and module values stored for the last record of a name under a parent.
 */
using System.Text.RegularExpressions;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Services.Rest;

namespace Obbevan.eApp.Tests;

/// <summary>
/// J24-J26: the survey screen on the device, against the server. Site inspection (skin 20) is opened
/// from Home and from its report; Yard check (skin 21) is a dated survey that requires a type,
/// transfers the type's questions and the type to its record, asks for its permit on Done and
/// allows no duplicate permit.
/// </summary>
public class SurveyTests : DeviceTests
{
    /// <summary>
    /// When this text is on a screen, no records wait for upload, and tests check for it before
    /// reading the server's copy.
    /// </summary>
    private const string NoRecords = "TextView dataProgressText \"No records to upload\"";

    public SurveyTests(ServerFixture server) : base(server)
    {
    }

    [Fact]
    public void ANewRecordIsNamedUnderASearchedParentAndItsQuestionsFilterByTypeAndCategory()
    {
        SignIn();
        Phone.Do("tap addButton:2");
        Phone.Do("tap parentButton");
        // Typing north narrows the parent list to one item, which the next tap picks.
        Assert.Contains("RecyclerView selectableListRecycler 1 item", Phone.Do("type searchText north"));
        Phone.Do("tap textView_displayText:1");
        Phone.Do("tap recordButton");
        Phone.Do("type recordNameText March round");

        // Add returns the screen with both buttons named and the category headers shown, and with
        // no questionOverlay view covering the questions.
        var named = Phone.Do("dialog Add");
        Assert.Contains("Button parentButton \"North plant\"", named);
        Assert.Contains("Button recordButton \"March round\"", named);
        Assert.Contains("TextView \"Safety\"", named);
        Assert.Contains("TextView \"Equipment\"", named);
        Assert.DoesNotContain("View questionOverlay", named);

        Phone.Do("tap typeButton");
        // Picking the second type lists only that type's question.
        var followUp = Phone.Do("tap textView_displayText:2");
        Assert.Contains("Button typeButton \"Follow-up\"", followUp);
        Assert.Contains("TextView itemText \"Extinguishers checked?\"", followUp);
        Assert.DoesNotContain("Fire exits clear?", followUp);

        Phone.Do("tap typeButton");
        // Clear drops the type filter before the category filter is tried on its own.
        Phone.Do("dialog Clear");
        Phone.Do("tap categoryButton");
        var safety = Phone.Do("tap textView_displayText:1");
        Assert.Contains("TextView itemText \"Fire exits clear?\"", safety);
        Assert.DoesNotContain("Extinguishers checked?", safety);

        Phone.Do("tap categoryButton");
        // Clearing the category puts the button's placeholder text back and lists questions of the
        // other category again.
        var cleared = Phone.Do("dialog Clear");
        Assert.Contains("Button categoryButton \"Category\"", cleared);
        Assert.Contains("TextView itemText \"Extinguishers checked?\"", cleared);
    }

    [Fact]
    public async Task AnswersAndModuleFieldsAreSavedOnDoneAndSyncedButAQuestionOnlyTappedIsNot()
    {
        SignIn();
        NameNewInspection(2, "April round");
        // The first question's dialog shows its required Result field. Cancel leaves it
        // unanswered, so it must not reach the server.
        var tapped = Phone.Do("tap containerLayout:1");
        Assert.Contains("dialog \"Fire exits clear?\"", tapped);
        Assert.Contains("TextView fieldLabel \"Result *\"", tapped);
        Phone.Do("dialog Cancel");

        Phone.Do("tap containerLayout:2");
        Phone.Do("tap fieldButton:1");
        Phone.Do("dialog No");
        Phone.Do("type fieldText:1 Pump two leaks.");
        // The second question is answered No with a comment, and the dialog's Done shows the
        // answer on the list.
        Assert.Contains("TextView answerText \"No\"", Phone.Do("dialog Done"));
        // Module fields are entered from the menu and saved with the record.
        Phone.Do("menu menuActionModuleFields");
        Phone.Do("type fieldText:1 Pat Lee");
        Phone.Do("dialog Done");

        // Done saves and uploads, returning Home with nothing left to upload.
        var home = Phone.Do("menu menuActionDone");
        Assert.Contains("activity HomeActivity", home);
        Assert.Contains(NoRecords, home);
        // The server parent id follows the list position picked: the second parent is 202 here and
        // the first is 201 elsewhere in these tests.
        var stored = await ServerRecord(20, 202, "April round");
        var answer = stored.Answers.Single();
        // Only the answered question is stored, so Single holds. The tuple compares question,
        // result and comment in one assert.
        Assert.Equal(("Pumps running?", "No", "Pump two leaks."), (answer.Question.Question, answer.FieldData["Result"], answer.FieldData["Comment"]));
        Assert.Equal("Pat Lee", stored.ModuleFieldValues["Inspector"]);
    }

    [Fact]
    public async Task NewRecordsOfTwoParentsAreEachSavedUnderTheirOwnParent()
    {
        SignIn();
        NameNewInspection(2, "Two S");
        Phone.Do("tap containerLayout:2");
        Phone.Do("tap fieldButton:1");
        Phone.Do("dialog Yes");
        Phone.Do("dialog Done");
        // The first record's answer stays pending while a record is named under the first parent.
        Phone.Do("tap parentButton");
        Phone.Do("tap textView_displayText:1");
        Phone.Do("tap recordButton");
        Phone.Do("type recordNameText Two N");
        Phone.Do("dialog Add");
        Phone.Do("tap containerLayout:1");
        Phone.Do("tap fieldButton:1");
        Phone.Do("dialog No");
        Phone.Do("dialog Done");

        // One Done stores both records, each under its own parent, as the two server reads show.
        Assert.Contains(NoRecords, Phone.Do("menu menuActionDone"));
        var south = (await ServerRecord(20, 202, "Two S")).Answers.Single();
        var north = (await ServerRecord(20, 201, "Two N")).Answers.Single();
        Assert.Equal(("Pumps running?", "Yes"), (south.Question.Question, south.FieldData["Result"]));
        Assert.Equal(("Fire exits clear?", "No"), (north.Question.Question, north.FieldData["Result"]));
    }

    [Fact]
    public void AnAnswerLeftUnsavedIsRecoveredAfterTheAppIsKilledAndLeavingDropsIt()
    {
        SignIn();
        NameNewInspection(2, "June round");
        Phone.Do("tap containerLayout:1");
        Phone.Do("tap fieldButton:1");
        Phone.Do("dialog Yes");
        Phone.Do("dialog Done");
        // quit ends the app after the answer dialog's Done but before the survey's Done.
        Phone.Do("quit");

        // Start relaunches the app, which reopens the survey on its record with the answer and a
        // notice that it was recovered.
        var recovered = Start();
        Assert.Contains("activity SurveyActivity", recovered);
        Assert.Contains("dialog \"Unsaved answers recovered\"", recovered);
        Assert.Contains("Button recordButton \"June round\"", recovered);
        Assert.Contains("TextView answerText \"Yes\"", recovered);

        Phone.Do("dialog OK");
        // Leaving with back drops the recovered answers, so the next launch does not reopen the
        // survey.
        Assert.Contains("activity HomeActivity", Phone.Do("back"));
        Phone.Do("quit");
        Assert.DoesNotContain("SurveyActivity", Start());
    }

    [Fact]
    public void AReportRowOpensItsRecordWithItsAnswersModuleValuesAndRelatedDocuments()
    {
        SignIn();
        // Row finds the report line that shows that record name.
        var report = Phone.Do("tap viewDataButton:2");

        var opened = Phone.Do("tap reportItem:" + Row(report, "February round"));
        // A record opened from a report has its record button disabled.
        Assert.Contains("Button recordButton \"February round\" (disabled)", opened);
        Assert.Contains("TextView answerText \"Yes\"", opened);
        Assert.Contains("EditText fieldText \"Jane Doe\"", Phone.Do("menu menuActionModuleFields"));
        Phone.Do("dialog Cancel");

        var documents = Phone.Do("menu menuActionRelatedDocuments");
        Assert.Contains("TextView relatedDocumentModule \"Photo\"", documents);
        // Tapping the document name makes the device report opening the document's address.
        Assert.Contains("opened http://docs.example/north-plant-february.jpg", Phone.Do("tap relatedDocumentName:1"));
    }

    [Fact]
    public async Task AnOpenedRecordEditedOfflineIsSavedUnsentAndThenSyncedWithItsOtherAnswers()
    {
        SignIn();
        var report = Phone.Do("tap viewDataButton:2");
        var row = Row(report, "January round", "North plant");
        Phone.Do("tap small_circle:" + row);
        // The edit and Done from here on happen offline, so the save stays local and unsent.
        Phone.Do("network off");

        var opened = Phone.Do("tap reportItem:" + row);
        Assert.Contains("TextView answerText \"Yes\"", opened);
        Assert.Contains("TextView answerText \"No\"", opened);
        Phone.Do("tap containerLayout:2");
        Phone.Do("tap fieldButton:1");
        Phone.Do("dialog Yes");
        Phone.Do("type fieldText:1 Replaced both.");
        Phone.Do("dialog Done");

        // Done returns to the report screen, where the row's circle is filled red (ARGB FFFF0000)
        // while the edit is unsent.
        var caller = Phone.Do("menu menuActionDone");
        Assert.Contains("activity AppActivity", caller);
        Assert.Contains("CircleView small_circle FillColor=#FFFF0000", Block(caller, Row(caller, "January round", "North plant")));
        Phone.Do("network on");
        // With the network back, going back leaves nothing to upload. The server then holds the
        // new answer beside the earlier one that was not touched.
        Assert.Contains(NoRecords, Phone.Do("back"));
        var answers = (await ServerRecord(20, 201, "January round")).Answers;
        Assert.Equal(("Yes", "All clear."), Values(answers, "Fire exits clear?"));
        Assert.Equal(("Yes", "Replaced both."), Values(answers, "Extinguishers checked?"));
    }

    [Fact]
    public void ADatedSurveyNamesItsRecordForTodayAndAQuestionWaitsForAType()
    {
        SignIn();
        // Dated records are named with today's date in MM/dd/yyyy form.
        var today = DateTime.Today.ToString("MM/dd/yyyy");
        Assert.Contains("Button recordButton \"" + today + "\"", OpenYardCheck());
        var records = Phone.Do("tap recordButton");
        Assert.Contains("RecyclerView recordRecycler 1 item", records);
        Assert.Contains("TextView textView_displayText \"" + today + "\"", records);
        Phone.Do("dialog Add");
        // Add for today, which already has a record, leaves the list at one item.
        Assert.Contains("RecyclerView recordRecycler 1 item", Phone.Do("tap recordButton"));
        Phone.Do("dialog Cancel");

        // With no type chosen, tapping a question shows a toast and opens no dialog.
        var refused = Phone.Do("tap containerLayout:1");
        Assert.Contains("toast \"Type must be selected\"", refused);
        Assert.DoesNotContain("dialog \"Gate locked?\"", refused);

        Phone.Do("tap typeButton");
        // The first type, Daily, sets the category and shows only its questions, and then the
        // question opens.
        var daily = Phone.Do("tap textView_displayText:1");
        Assert.Contains("Button categoryButton \"Perimeter\"", daily);
        Assert.Contains("TextView itemText \"Lights working?\"", daily);
        Assert.DoesNotContain("Fence intact?", daily);
        Assert.Contains("dialog \"Gate locked?\"", Phone.Do("tap containerLayout:1"));
    }

    [Fact]
    public async Task DoneAsksForThePermitRefusesAMissingTypeAndADuplicateThenSavesTheTypesQuestions()
    {
        SignIn();
        OpenYardCheck();
        // Under the Daily type, the first question is answered OK. The type is then cleared again.
        Phone.Do("tap typeButton");
        Phone.Do("tap textView_displayText:1");
        Phone.Do("tap containerLayout:1");
        Phone.Do("tap fieldButton:1");
        Phone.Do("dialog OK");
        Phone.Do("dialog Done");
        Phone.Do("tap typeButton");
        Phone.Do("dialog Clear");

        // Done first asks for the permit, and OK opens the module field form.
        Assert.Contains("message \"Enter the yard permit.\"", Phone.Do("menu menuActionDone"));
        Assert.Contains("TextView fieldLabel \"Permit\"", Phone.Do("dialog OK"));
        Phone.Do("type fieldText:1 P-100");
        Phone.Do("dialog Done");
        // Even with the permit entered, Done refuses while no type is chosen.
        Assert.Contains("toast \"Type must be selected\"", Phone.Do("menu menuActionDone"));

        Phone.Do("tap typeButton");
        Phone.Do("tap textView_displayText:1");
        // With the type back, Done rejects P-100 as a duplicate. A new permit is then entered
        // through the module fields menu.
        Assert.Contains("message \"\"Permit\" is a duplicate. Please enter a new value.\"", Phone.Do("menu menuActionDone"));
        Phone.Do("dialog OK");
        Phone.Do("menu menuActionModuleFields");
        Phone.Do("type fieldText:1 P-200");
        Phone.Do("dialog Done");

        // Saved offline, so the app screen that gets the record back does not sync it itself.
        Phone.Do("network off");
        Assert.Contains("activity AppActivity", Phone.Do("menu menuActionDone"));
        Phone.Do("back");
        Phone.Do("network on");
        // The sync button on the app screen uploads the record that was saved offline.
        Assert.Contains(NoRecords, Phone.Do("menu syncButton"));
        var stored = await ServerRecord(21, 211, DateTime.Today.ToString("MM/dd/yyyy"));
        // Both Daily questions are stored in order, the unanswered one with no field data. The
        // type is stored as a module value next to the permit.
        Assert.Equal(new[] { "Gate locked?", "Lights working?" }, stored.Answers.Select(a => a.Question.Question));
        Assert.Equal("OK", stored.Answers[0].FieldData["Status"]);
        Assert.Empty(stored.Answers[1].FieldData);
        Assert.Equal(("P-200", "Daily"), (stored.ModuleFieldValues["Permit"], stored.ModuleFieldValues["type"]));
    }

    [Fact]
    public void DoneBeforeAParentIsPickedLeavesTheDatedSurveyWithoutSaving()
    {
        SignIn();
        Phone.Do("tap viewDataButton:2");
        // The survey is opened without picking a parent. Done shows the prompt, and OK then Cancel
        // dismiss it and the form that follows.
        Phone.Do("menu menuActionMore");
        Phone.Do("dialog Yard check");
        Phone.Do("tap typeButton");
        Phone.Do("tap textView_displayText:1");
        Phone.Do("menu menuActionDone");
        Phone.Do("dialog OK");
        Phone.Do("dialog Cancel");

        // With no parent picked, Done leaves for the app screen without saving.
        Assert.Contains("activity AppActivity", Phone.Do("menu menuActionDone"));
    }

    [Fact]
    public async Task TodaysAnswersAreSavedWhenDoneIsPressedOnAnotherDateLeftUnanswered()
    {
        SignIn();
        OpenYardCheck();
        // Today's record gets an OK answer and then its permit.
        AnswerDaily(1, "OK");
        Phone.Do("menu menuActionDone");
        Phone.Do("dialog OK");
        Phone.Do("type fieldText:1 P-300");
        Phone.Do("dialog Done");
        // The added date gets the type but no answers, and Done while it is selected still saves
        // today's record.
        AddYardDate("2020-01-02");
        Phone.Do("tap typeButton");
        Phone.Do("tap textView_displayText:1");

        Assert.Contains("activity AppActivity", Phone.Do("menu menuActionDone"));
        Assert.Contains(NoRecords, Phone.Do("back"));
        var stored = await ServerRecord(21, 211, DateTime.Today.ToString("MM/dd/yyyy"));
        Assert.Equal(("OK", "P-300"), (stored.Answers[0].FieldData["Status"], stored.ModuleFieldValues["Permit"]));
    }

    [Fact]
    public async Task TwoDatesAnsweredInTurnAreBothSavedWithTheType()
    {
        SignIn();
        OpenYardCheck();
        Phone.Do("menu menuActionDone");
        Phone.Do("dialog OK");
        Phone.Do("type fieldText:1 P-400");
        Phone.Do("dialog Done");
        AnswerDaily(1, "OK");
        AddYardDate("2020-01-03");
        Phone.Do("tap recordButton");
        Phone.Do("tap textView_displayText:1");
        Phone.Do("tap recordButton");
        Phone.Do("tap textView_displayText:2");
        AnswerDaily(1, "Fault");

        Assert.Contains("activity AppActivity", Phone.Do("menu menuActionDone"));
        Assert.Contains(NoRecords, Phone.Do("back"));
        var today = await ServerRecord(21, 211, DateTime.Today.ToString("MM/dd/yyyy"));
        var other = await ServerRecord(21, 211, "01/03/2020");
        // Each date keeps its own status, and both records carry the Daily type as a module value.
        Assert.Equal(("OK", "Daily"), (today.Answers[0].FieldData["Status"], today.ModuleFieldValues["type"]));
        Assert.Equal(("Fault", "Daily"), (other.Answers[0].FieldData["Status"], other.ModuleFieldValues["type"]));
    }

    [Fact]
    public void ModuleValuesAreGivenToARecordAndAfterTheParentChangesToNoRecord()
    {
        SignIn();
        NameNewInspection(2, "May round");
        Phone.Do("menu menuActionModuleFields");
        Phone.Do("type fieldText:1 Pat Lee");
        Phone.Do("dialog Done");
        // Module values were given to May round, and the parent now changes to the first one,
        // where no record is selected.
        Phone.Do("tap parentButton");

        Assert.Contains("TextView itemText \"Extinguishers checked?\"", Phone.Do("tap textView_displayText:1"));
        Phone.Do("menu menuActionModuleFields");
        Phone.Do("type fieldText:1 Kim Roe");
        // Entering module values with no record selected must not crash the screen.
        Assert.DoesNotContain("crash", Phone.Do("dialog Done"));
    }

    [Fact]
    public void ARecoveryWhoseLastRecordHasOnlyModuleValuesOpensForTheParentToBePicked()
    {
        SignIn();
        NameNewInspection(2, "A round");
        Phone.Do("tap containerLayout:1");
        Phone.Do("tap fieldButton:1");
        Phone.Do("dialog Yes");
        Phone.Do("dialog Done");
        // A second record is added and given only module values.
        Phone.Do("tap recordButton");
        Phone.Do("type recordNameText B round");
        Phone.Do("dialog Add");
        Phone.Do("menu menuActionModuleFields");
        Phone.Do("type fieldText:1 Pat Lee");
        Phone.Do("dialog Done");
        // Back on the first record, a question is opened and cancelled before the app is killed.
        Phone.Do("tap recordButton");
        Phone.Do("tap textView_displayText:1");
        Phone.Do("tap containerLayout:1");
        Phone.Do("dialog Cancel");
        Phone.Do("quit");

        // Recovery must open without a crash and let the parent be picked, after which the first
        // record's answer is shown.
        var recovered = Start();
        Assert.Contains("dialog \"Unsaved answers recovered\"", recovered);
        Assert.DoesNotContain("crash", recovered);
        Phone.Do("dialog OK");
        Phone.Do("tap parentButton");
        Phone.Do("tap textView_displayText:2");
        Phone.Do("tap recordButton");
        Assert.Contains("TextView answerText \"Yes\"", Phone.Do("tap textView_displayText:1"));
    }

    [Fact]
    public async Task ADoneWhoseLocalSaveFailsKeepsTheScreenAndTheNextDoneSaves()
    {
        SignIn();
        NameNewInspection(2, "July round");
        Phone.Do("tap containerLayout:1");
        Phone.Do("tap fieldButton:1");
        Phone.Do("dialog No");
        Phone.Do("dialog Done");
        // Opens the app's database file in the device data directory and takes SQLite's exclusive
        // lock, so the next Done's local save fails.
        using (var database = new SQLite.SQLiteConnection(Path.Combine(DataDir, "files", "7.db")))
        {
            database.Execute("BEGIN EXCLUSIVE");
            // A failed local save keeps SurveyActivity open.
            Assert.Contains("activity SurveyActivity", Phone.Do("menu menuActionDone"));
            // COMMIT releases the lock, so the next Done can save and upload with the answer
            // intact.
            database.Execute("COMMIT");
        }

        Assert.Contains(NoRecords, Phone.Do("menu menuActionDone"));
        Assert.Equal("No", (await ServerRecord(20, 202, "July round")).Answers.Single().FieldData["Result"]);
    }

    /// <summary>
    /// Home's Add on Inspections, the N-th parent and a new record's name.
    /// </summary>
    private string NameNewInspection(int parent, string name)
    {
        Phone.Do("tap addButton:2");
        Phone.Do("tap parentButton");
        Phone.Do("tap textView_displayText:" + parent);
        Phone.Do("tap recordButton");
        Phone.Do("type recordNameText " + name);
        return Phone.Do("dialog Add");
    }

    /// <summary>
    /// Yard check from the Inspections screen's More menu, with its one parent picked.
    /// </summary>
    private string OpenYardCheck()
    {
        Phone.Do("tap viewDataButton:2");
        Phone.Do("menu menuActionMore");
        Phone.Do("dialog Yard check");
        Phone.Do("tap parentButton");
        return Phone.Do("tap textView_displayText:1");
    }

    /// <summary>
    /// Yard check's Daily type, and the N-th question answered with a status.
    /// </summary>
    private void AnswerDaily(int question, string status)
    {
        Phone.Do("tap typeButton");
        Phone.Do("tap textView_displayText:1");
        Phone.Do("tap containerLayout:" + question);
        Phone.Do("tap fieldButton:1");
        Phone.Do("dialog " + status);
        Phone.Do("dialog Done");
    }

    /// <summary>
    /// A Yard check record added for another date (YYYY-MM-DD), which is then the selected one.
    /// </summary>
    private void AddYardDate(string date)
    {
        Phone.Do("tap recordButton");
        Phone.Do("tap recordDateButton");
        Phone.Do("set date " + date);
        Phone.Do("dialog OK");
        Phone.Do("dialog Add");
    }

    /// <summary>
    /// The number of the first recycler row that shows every text; records synced by other tests
    /// come first in the report.
    /// </summary>
    private static int Row(string screen, params string[] texts)
    {
        // Because the pattern captures the row number, Split yields the text before the first
        // marker and then number and block in turn. For example, [pre, 1, block1, 2, block2] is
        // checked at i = 1 and i = 3.
        var parts = Regex.Split(screen, @"^\s+#(\d+)$", RegexOptions.Multiline);
        for (var i = 1; i + 1 < parts.Length; i += 2)
        {
            // Each text must appear as a quoted TextView in the same block.
            if (texts.All(t => parts[i + 1].Contains("TextView \"" + t + "\"")))
            {
                return int.Parse(parts[i]);
            }
        }

        // The whole screen goes into the failure message, so the text that was searched can be
        // seen.
        throw new Xunit.Sdk.XunitException("no row shows " + string.Join(", ", texts) + " in\n" + screen);
    }

    private static string Block(string screen, int row)
    {
        var parts = Regex.Split(screen, @"^\s+#(\d+)$", RegexOptions.Multiline);
        // The block follows its number entry. If the number is absent, IndexOf gives -1 and
        // parts[0], the text before the first marker, is returned.
        return parts[Array.IndexOf(parts, row.ToString()) + 1];
    }

    private static (string, string) Values(IList<SurveyAnswer> answers, string question)
    {
        // Single throws if the question is missing or listed twice, and both Result and Comment
        // must be present.
        var answer = answers.Single(a => a.Question.Question == question);
        return (answer.FieldData["Result"], answer.FieldData["Comment"]);
    }

    /// <summary>
    /// The answers and module values that the server holds for the parent's last record of that name.
    /// </summary>
    private async Task<SurveyRecord> ServerRecord(int skin, int parent, string name)
    {
        // A separate sign-in gives this service its own session on the server.
        var service = new RestSurveyService(await Server.SignInAsync());
        // The survey skin is fetched because GetSurveyAnswersAsync takes it as an argument.
        var survey = (Survey)(await service.GetSkinForCachingAsync(skin, CancellationToken.None)).Skin;
        var records = await service.GetSurveyRecordsAsync(skin, parent, CancellationToken.None);
        // Last reads the final record listed under that name when several share it.
        return await service.GetSurveyAnswersAsync(records.Item2.Last(r => r.Name == name).Id, survey, CancellationToken.None);
    }
}
