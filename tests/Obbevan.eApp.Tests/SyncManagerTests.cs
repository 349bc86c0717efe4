/*
 * Tests SyncManager end to end: each test builds a device database from the server's apps, saves
 * unsynced survey and asset records with optional picture files, runs a sync, then checks both
 * sides. Device must run first in every test because it fills the fields the helpers and
 * assertions use. Records are written through the SQL providers and read back through the REST
 * services, so each test checks what reached the server and what the device kept. Picture files
 * are temporary and are deleted in Dispose, while each test disposes its own database.
 */
using Obbevan.eApp.Entities;
using Obbevan.eApp.Services;
using Obbevan.eApp.Services.Rest;
using Obbevan.eApp.Sync;
using Xunit;

namespace Obbevan.eApp.Tests;

/// <summary>
/// SyncManager joined as the app joins it: the SQL providers over a temporary database holding the
/// server's apps, the REST classes against the server stand-in.
/// </summary>
public class SyncManagerTests : IClassFixture<ServerFixture>, IDisposable
{
    /// <summary>
    /// Passed unchanged as the log argument of every sync call in these tests.
    /// </summary>
    private const string LogInfo = "<Log><Ping></Ping></Log>";
    /// <summary>
    /// Written into every picture file and compared byte for byte with the content downloaded after
    /// a sync.
    /// </summary>
    private static readonly byte[] Jpeg = { 0xFF, 0xD8, 0xFF, 0xE0, 4, 5, 6 };
    private readonly ServerFixture server;
    /// <summary>
    /// These fields stay null until Device assigns them; xUnit builds a new instance for each test,
    /// so nothing here is shared between tests.
    /// </summary>
    private TestDatabase db;
    private SyncManager sync;
    private Survey survey;
    private RestAppService app;
    private RestSurveyService surveys;
    /// <summary>
    /// Every temporary file a test creates, including the empty one, so Dispose can delete them
    /// all.
    /// </summary>
    private readonly List<string> pictures = new List<string>();

    /// <summary>
    /// xUnit builds one ServerFixture for all tests in the class, so records sent by one test are
    /// still on the server in the next; each test uses record names no other test uses.
    /// </summary>
    public SyncManagerTests(ServerFixture server)
    {
        this.server = server;
    }

    /// <summary>
    /// SyncManager gets media bytes through this loader, and a saved Photo field holds a local file
    /// path, so the loader reads the file at that path.
    /// </summary>
    private sealed class FileImageLoader : IImageLoader
    {
        public Task<byte[]> GetImageBytesAsync(string path) => File.ReadAllBytesAsync(path);
    }

    /// <summary>
    /// Turns each progress report into a Counts string so a test can check how many reports came
    /// and what the last one said.
    /// </summary>
    private sealed class Recorder : IProgress<AllAppsSyncProgressEventArgs>
    {
        public readonly List<string> Reports = new List<string>();
        public void Report(AllAppsSyncProgressEventArgs e) => Reports.Add(Counts(e));
    }

    /// <summary>
    /// Per app: records sent/to send + media sent/to send.
    /// </summary>
    private static string Counts(AllAppsSyncProgressEventArgs e) =>
        string.Join(" ", e.TotalRecordsPerApp.OrderBy(t => t.Key).Select(t => $"app{t.Key}:{At(e.CompletedRecordsPerApp, t.Key)}/{t.Value}" +
            $"+{At(e.CompletedMediaPerApp, t.Key)}/{At(e.TotalMediaPerApp, t.Key)}"));

    /// <summary>
    /// An app missing from a count dictionary reads as 0, so an app with records but no media still
    /// prints "+0/0".
    /// </summary>
    private static short At(IDictionary<int, short> counts, int appId) => counts.TryGetValue(appId, out var count) ? count : (short)0;

    /// <summary>
    /// Signs in, saves the server's apps and the survey's parents on the device and builds the
    /// SyncManager.
    /// </summary>
    private async Task Device()
    {
        // Each call signs in again, and every REST service built here shares that principal.
        var principal = await server.SignInAsync();
        app = new RestAppService(principal);
        surveys = new RestSurveyService(principal);
        db = new TestDatabase();
        // The database file at db.Path is initialized before any provider reads or writes it.
        await ((IDatabaseProvider)db.Database).Initialize(db.Path);
        // Saving the server's own apps gives the device the app ids (1 and 2) that the sync counts
        // and sends under.
        var (apps, skins, quickActions) = await app.GetAppBuildersAsync(CancellationToken.None);
        await db.Apps.SaveAppBuildersAsync(apps, skins, quickActions);
        // 20 is the survey skin id; its parents are saved so records can be stored under parent
        // 202.
        await db.Surveys.SaveSurveyParentsAsync(await surveys.GetSurveyParentsAsync(20, CancellationToken.None), 20);
        // Skin 20 is cast to Survey because SaveSurvey needs its questions.
        survey = (Survey)skins.Single(s => s.Id == 20);
        // The REST services are the remote side and the SQL providers the local side of each app
        // kind.
        sync = new SyncManager(new FileImageLoader(), db.Database, surveys, db.Surveys, new RestMobappService(principal), db.Mobapps, app, db.Apps);
    }

    private string Picture()
    {
        // GetTempFileName creates the file, and the next line fills it with the picture bytes.
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, Jpeg);
        pictures.Add(path);
        return path;
    }

    public void Dispose()
    {
        // Only picture files are deleted here; each test disposes the database itself.
        pictures.ForEach(File.Delete);
    }

    /// <summary>
    /// A survey record answered and saved as the survey screen saves it (unsynced), under South
    /// plant unless another parent is named.
    /// </summary>
    private async Task<SurveyRecordPrimitives> SaveSurvey(string name, string result, string photo = "", int parentId = 202)
    {
        // The record gets a fresh GUID as its TempId, since it has no server id yet.
        var record = new SurveyRecordPrimitives { Name = name, TempId = Guid.NewGuid().ToString() };
        // A single answer to question 303; Photo holds a local file path, or an empty string when
        // no picture is given.
        var answer = new SurveyAnswer
        {
            TempId = Guid.NewGuid().ToString(), ParentId = parentId, OriginalQuestionId = 303, Question = survey.Questions.Single(q => q.Id == 303),
            AddDate = DateTime.Now, LastUpdateDate = DateTime.Now, FieldData = new Dictionary<string, string> { { "Result", result }, { "Photo", photo } }
        };
        var answers = new SurveyRecord { Answers = new List<SurveyAnswer> { answer }, ModuleFieldValues = new Dictionary<string, string> { { "Inspector", "Jane Doe" } } };
        // Record and answers are saved with the same trailing false, which keeps them unsynced.
        await db.Surveys.SaveSurveyRecordsAsync(new List<SurveyRecordPrimitives> { record }, survey, parentId, false);
        await db.Surveys.SaveSurveyAnswersAsync(answers, 20, record, false);
        return record;
    }

    private async Task SaveAsset(string name, string photo)
    {
        var record = new MobappRecord { TempId = Guid.NewGuid().ToString(), Values = new Dictionary<string, string> { { "Name", name }, { "Tag", name }, { "Photo", photo } } };
        // 10 is the form app's mobile-app skin.
        await db.Mobapps.SaveMobappRecordAsync(record, 0, 10, false);
    }

    /// <summary>
    /// The server's ids of the rows of the report whose column holds the value.
    /// </summary>
    private async Task<int[]> ServerIds(int reportId, int skinId, string column, string value) =>
        (await app.GetReportSetXMLAsync(reportId, skinId, CancellationToken.None)).Values.Where(v => v[column] == value).Select(v => int.Parse(v["pvsid"])).ToArray();

    /// <summary>
    /// Both apps get one record with one picture, and everything must end up sent and marked
    /// synced.
    /// </summary>
    [Fact]
    public async Task SyncAllAppsSendsRecordsAndMediaAndMarksThemSynced()
    {
        await Device();
        // Declared after Device because db is only assigned there; it deletes the database file
        // when the test ends.
        using var _ = db;
        await SaveSurvey("April round", "Yes", Picture());
        await SaveAsset("Crane", Picture());
        var events = new List<string>();
        // Records the event value and the property together, so a mismatch between them shows up.
        sync.SyncStatusChanged += (s, e) => events.Add("available " + e.IsAppSyncAvailable + " " + sync.IsAppSyncAvailable);
        sync.SyncProgress += (s, e) => events.Add(Counts(e));
        var progress = new Recorder();

        // Before the sync, only the survey picture is counted, as one image under app 2.
        Assert.Equal(new Dictionary<int, int> { { 2, 1 } }, await sync.GetUnsyncedImages());
        await sync.SyncAllApps(LogInfo, CancellationToken.None, progress);

        // The sync first reports itself unavailable, then the starting counts: each app has 1
        // record and 1 picture, none sent.
        Assert.Equal(new[] { "available False False", "app1:0/1+0/1 app2:0/1+0/1" }, events.Take(2));
        // It finishes with every count complete and then becomes available again.
        Assert.Equal(new[] { "app1:1/1+1/1 app2:1/1+1/1", "available True True" }, events.TakeLast(2));
        Assert.Equal(4, progress.Reports.Count);
        Assert.Equal("app1:1/1+1/1 app2:1/1+1/1", progress.Reports.Last());
        Assert.Empty(await sync.GetUnsyncedImages());
        Assert.Empty(await db.Apps.GetUnsyncedRecordCountPerApp());

        // The server holds both records and the files; the device holds the server's ids and files.
        var id = (await ServerIds(201, 20, "Record", "April round")).Single();
        // After the sync, the local record carries the server's id, which the next assertion
        // compares.
        var local = (await db.Surveys.GetSurveyRecordsAsync(20, 202)).Item2.Single(r => r.Name == "April round");
        var saved = await db.Surveys.GetSurveyAnswersAsync(20, local, CancellationToken.None);
        var stored = await surveys.GetSurveyAnswersAsync(id, survey, CancellationToken.None);
        Assert.Equal((id, stored.Answers.Single().Id, "Yes"), (local.Id, saved.Answers.Single().Id, stored.Answers.Single().FieldData["Result"]));
        using var client = new HttpClient();
        // The answer's Photo field now names server content instead of a temp path, and
        // downloading it returns the same bytes.
        Assert.Equal(Jpeg, await client.GetByteArrayAsync(server.Url + "/docshare/content/" + saved.Answers.Single().FieldData["Photo"]));
        var asset = await new RestMobappService(await server.SignInAsync()).GetMobappRecordAsync(10, (await ServerIds(101, 10, "Asset Name", "Crane")).Single(), CancellationToken.None);
        Assert.Equal("Crane", asset.Values["Tag"]);
        // The asset's Photo value in the local table is now an address the client can download
        // from.
        using (var connection = await db.Database.Connect())
            Assert.Equal(Jpeg, await client.GetByteArrayAsync(connection.ExecuteScalar<string>("SELECT Value FROM MobappFieldValues WHERE FieldId = 'Photo';")));
    }

    /// <summary>
    /// Only app 2 is synced; the asset in app 1 and a record the server refuses both stay unsynced.
    /// </summary>
    [Fact]
    public async Task SyncAppSendsOnlyItsAppAndARefusedRecordStaysUnsynced()
    {
        await Device();
        using var _ = db;
        // The record under parent 299, with an empty result, is the one the server refuses.
        await SaveSurvey("Refused round", "", parentId: 299);
        await SaveSurvey("May round", "No");
        await SaveAsset("Hoist", Picture());
        var status = new List<string>();
        sync.SyncStatusChanged += (s, e) => status.Add(e.AppId + " " + e.IsAppSyncAvailable);

        await sync.SyncApp(LogInfo, 2, CancellationToken.None, new Recorder());

        // The status change before the sync reports app 0, and the one after it reports app 2.
        Assert.Equal(new[] { "0 False", "2 True" }, status);
        Assert.Single(await ServerIds(201, 20, "Record", "May round"));
        Assert.Empty(await ServerIds(201, 20, "Record", "Refused round"));
        Assert.Empty(await ServerIds(101, 10, "Asset Name", "Hoist"));
        Assert.Equal("Refused round", (await db.Surveys.GetUnsyncedSurveyAnswersAsync(CancellationToken.None)).Single().Item4.Name);
        Assert.Equal("Hoist", (await db.Mobapps.GetUnsyncedMobappsAsync(CancellationToken.None)).Single().Item3.Values["Name"]);
    }

    /// <summary>
    /// Two syncs are started without awaiting, and Flush is awaited before either finishes.
    /// </summary>
    [Fact]
    public async Task SecondSyncSendsNothingTwiceAndFlushWaitsThenEmptiesTheDevice()
    {
        await Device();
        using var _ = db;
        await SaveSurvey("June round", "Yes", Picture());
        await SaveSurvey("Refused round", "", parentId: 299);

        var first = sync.SyncAllApps(LogInfo, CancellationToken.None, new Recorder());
        var second = sync.SyncAllApps(LogInfo, CancellationToken.None, new Recorder());
        await sync.Flush();

        // Flush has waited until the record was sent once.
        Assert.Single(await ServerIds(201, 20, "Record", "June round"));
        await Task.WhenAll(first, second);
        // Once both syncs finish, the record is still there only once, so the second sync did not
        // send it again.
        Assert.Single(await ServerIds(201, 20, "Record", "June round"));
        Assert.Empty(await db.Surveys.GetUnsyncedSurveyAnswersAsync(CancellationToken.None));
        // After Flush, the device holds no unsynced answers, not even the refused one, and no
        // apps.
        Assert.Empty((await db.Apps.GetAppBuildersAsync(CancellationToken.None)).Item1);
    }

    [Fact]
    public async Task RecordsWhosePictureFileIsEmptyStayUnsynced()
    {
        await Device();
        using var _ = db;
        // GetTempFileName leaves a zero-length file, which is the picture under test here.
        var empty = Path.GetTempFileName();
        pictures.Add(empty);
        await SaveSurvey("Blank round", "Yes", empty);
        await SaveAsset("Blank", empty);

        await sync.SyncAllApps(LogInfo, CancellationToken.None, new Recorder());

        Assert.Equal("Blank round", (await db.Surveys.GetUnsyncedSurveyAnswersAsync(CancellationToken.None)).Single().Item4.Name);
        Assert.Equal("Blank", (await db.Mobapps.GetUnsyncedMobappsAsync(CancellationToken.None)).Single().Item3.Values["Name"]);
    }
}
