/*
 * Tests the SQL survey provider on a test database. It covers parents, questions, records and
 * answers saved and read back, and unsynced listing and counting until the sync steps mark a
 * record synced. It also covers related documents kept apart for records that have only temp ids,
 * failed writes surfacing as SQLiteException, and the recovery backup saved, read and deleted.
 * Answers builds one answer with a picture value and one secondary value set, so that media and
 * nested data go through every save that uses it.
 */
using Obbevan.eApp.Entities;
using Xunit;

namespace Obbevan.eApp.Tests;

public class SqlSurveyProviderTests
{
    /// <summary>
    /// Question 5 belongs to parent 1 and is used both in the question save and inside each answer,
    /// so answer and question agree.
    /// </summary>
    private static readonly SurveyQuestion Question = new SurveyQuestion { Id = 5, Question = "Clean?", AdditionalQuestions = "", Category = "Rooms", Type = "Check", Order = 1 };

    /// <summary>
    /// The value argument marks which save a test reads back, as in the backup test's maybe.
    /// </summary>
    private static SurveyRecord Answers(string value) => new SurveyRecord
    {
        Answers = new List<SurveyAnswer>
        {
            new SurveyAnswer
            {
                TempId = "a1", OriginalQuestionId = 5, ParentId = 1, Question = Question, AddDate = DateTime.Today, LastUpdateDate = DateTime.Today,
                FieldData = new Dictionary<string, string> { { "answer", value }, { "picture", "sig.png" } },
                SecondaryFieldData = new List<SurveySecondaryValueSet> { new SurveySecondaryValueSet { TempId = "i1", ValueDictionary = new Dictionary<string, string> { { "note", "n" } } } }
            }
        },
        ModuleFieldValues = new Dictionary<string, string> { { "site", "HQ" } }
    };

    [Fact]
    public async Task SurveyIsSavedReadBackAndListedUnsyncedUntilSynced()
    {
        using var db = await TestDatabase.Open();
        var surveys = db.Surveys;
        var survey = TestDatabase.SurveySkin();
        var record = new SurveyRecordPrimitives { TempId = "r1", Name = "Visit" };

        // Parents, the questions of parent 1, the record and then its answers are all saved under
        // survey 20, in that order.
        await surveys.SaveSurveyParentsAsync(new List<SurveyParent> { new SurveyParent { Id = 1, Name = "Kitchen" }, new SurveyParent { Id = 2, Name = "Hall" } }, 20);
        await surveys.SaveSurveyQuestionsAsync(new List<SurveyQuestion> { Question }, 20, 1);
        await surveys.SaveSurveyRecordsAsync(new List<SurveyRecordPrimitives> { record }, survey, 1, false);
        // false keeps the answers unsynced, so they appear in the listings and counts below.
        await surveys.SaveSurveyAnswersAsync(Answers("yes"), 20, record, false);

        Assert.Equal(new[] { "Kitchen", "Hall" }, (await surveys.GetSurveyParentsAsync(20)).Select(p => p.Name));
        Assert.Equal("Clean?", (await surveys.GetSurveyQuestionsAsync(20, 1)).Single().Question);
        // Parent 2 has no questions saved, which shows that questions are filtered by parent.
        Assert.Empty(await surveys.GetSurveyQuestionsAsync(20, 2));
        Assert.Equal("r1", (await surveys.GetSurveyRecordsAsync(20, 1)).Item2.Single().TempId);
        var saved = await surveys.GetSurveyAnswersAsync(20, record, CancellationToken.None);
        Assert.Equal("yes", saved.Answers.Single().FieldData["answer"]);
        Assert.Equal("n", saved.Answers.Single().SecondaryFieldData.Single().ValueDictionary["note"]);
        Assert.Equal("HQ", saved.ModuleFieldValues["site"]);

        // Unsynced: listed for its app only, and counted with its media.
        var unsynced = (await surveys.GetUnsyncedSurveyAnswersAsync(2, CancellationToken.None)).Single();
        Assert.Equal("Kitchen", unsynced.Item2.Name);
        Assert.Equal("yes", unsynced.Item4.Answers.Single().FieldData["answer"]);
        Assert.Equal("n", unsynced.Item4.Answers.Single().SecondaryFieldData.Single().ValueDictionary["note"]);
        Assert.Equal("HQ", unsynced.Item4.ModuleFieldValues["site"]);
        Assert.Empty(await surveys.GetUnsyncedSurveyAnswersAsync(1, CancellationToken.None));
        Assert.Equal(2, (await surveys.GetUnsyncedSurveyAnswersAsync(CancellationToken.None)).Single().Item1);
        Assert.Equal(1, (await db.Apps.GetUnsyncedRecordCountPerApp())[2]);
        Assert.Equal(1, (await db.Apps.GetUnsyncedMediaCountPerApp())[2]);

        // Synced as the sync does it: server ids first, media path, then the synced state.
        await surveys.UpdateSurveyRecordAsync(new SurveyRecordPrimitives { Id = 40, TempId = "r1" }, 20, new Dictionary<string, int> { { "a1", 50 } }, null, false);
        var answer = (await surveys.GetUnsyncedSurveyAnswersAsync(2, CancellationToken.None)).Single().Item4.Answers.Single();
        Assert.Equal(50, answer.Id);
        // Points the picture field at a server path. The read after syncing shows that only the
        // file name server.png is kept.
        await surveys.UpdateMediaPath("/nowhere/server.png", "picture", null, answer, new SurveyRecordPrimitives { Id = 40, TempId = "r1" }, 20);
        // Last step: true marks the record synced. It drops out of the listing and counts, and
        // record 40 of survey 20 then reports synced.
        await surveys.UpdateSurveyRecordAsync(new SurveyRecordPrimitives { Id = 40, TempId = "r1" }, 20, null, null, true);
        Assert.Empty(await surveys.GetUnsyncedSurveyAnswersAsync(2, CancellationToken.None));
        Assert.Empty(await db.Apps.GetUnsyncedRecordCountPerApp());
        Assert.True(await db.Apps.IsSurveyRecordSynched(40, 20));
        // Reading by server id 40 finds the same answers that were saved under the temp id.
        var synced = await surveys.GetSurveyAnswersAsync(20, new SurveyRecordPrimitives { Id = 40, TempId = "r1" }, CancellationToken.None);
        Assert.Equal("server.png", synced.Answers.Single().FieldData["picture"]);
    }

    [Fact]
    public async Task AnUnsavedRecordReadsBackItsOwnRelatedDocuments()
    {
        using var db = await TestDatabase.Open();
        // Neither record has a server id, only different temp ids. The read of the first must
        // return Photo, not Plan, which was saved last.
        var records = new[] { new SurveyRecordPrimitives { TempId = "r1", Name = "One" }, new SurveyRecordPrimitives { TempId = "r2", Name = "Two" } };
        await db.Surveys.SaveSurveyRecordsAsync(records, TestDatabase.SurveySkin(), 1, false);
        foreach (var (record, module) in records.Zip(new[] { "Photo", "Plan" }))
        {
            // The raw module XML is stored, and DocumentModules on the record read back carries
            // the module name.
            var documents = new RelatedDocuments { XMLDocModules = $"<Modules><Module><name>{module}</name></Module></Modules>" };
            await db.Surveys.SaveSurveyAnswersAsync(new SurveyRecord { Answers = new List<SurveyAnswer>(), RelatedDocuments = documents }, 20, record, false);
        }

        var saved = await db.Surveys.GetSurveyAnswersAsync(20, records[0], CancellationToken.None);
        Assert.Equal("Photo", saved.RelatedDocuments.DocumentModules.Single().Name);
    }

    [Fact]
    public async Task AWriteThatFailsReachesTheCaller()
    {
        using var db = await TestDatabase.Open();
        var record = new SurveyRecordPrimitives { TempId = "r1", Name = "Visit" };
        // Another connection holds the write lock, so every write fails.
        using var other = new SQLite.SQLiteConnection(db.Path);
        other.Execute("BEGIN IMMEDIATE;");

        // The record save must throw while the other connection holds the lock.
        await Assert.ThrowsAsync<SQLite.SQLiteException>(() => db.Surveys.SaveSurveyRecordsAsync(new[] { record }, TestDatabase.SurveySkin(), 1, false));
        var answers = new SurveyRecord { Answers = new List<SurveyAnswer>(), ModuleFieldValues = new Dictionary<string, string> { { "site", "HQ" } } };
        // An answers save that carries only module values must throw as well.
        await Assert.ThrowsAsync<SQLite.SQLiteException>(() => db.Surveys.SaveSurveyAnswersAsync(answers, 20, record, false));
    }

    [Fact]
    public async Task RecoveryBackupIsSavedReadAndDeleted()
    {
        using var db = await TestDatabase.Open();
        var record = new SurveyRecordPrimitives { TempId = "r1", Name = "Visit" };
        // Recovery info for survey 20 of app 2 with a create action, stored together with the
        // backed-up record and its answers.
        var info = new SkinRecoveryInfo { AppId = 2, SkinId = 20, Action = SkinAction.Create };

        await db.Surveys.BackupSurveyRecordsAsync(new Dictionary<SurveyRecordPrimitives, SurveyRecord> { { record, Answers("maybe") } }, info);

        // The info saved by the survey backup is read back through the app provider.
        Assert.Equal(20, (await db.Apps.GetSkinRecoveryInfoAsync()).SkinId);
        var backup = (await db.Surveys.GetUnsavedSurveyRecordsAsync(20, 2)).Single();
        Assert.Equal("r1", backup.Key.TempId);
        Assert.Equal("maybe", backup.Value.Answers.Single().FieldData["answer"]);

        // Deleting the backup clears both the recovery info and the unsaved records, which then
        // read as null rather than as empty.
        await db.Surveys.DeleteRecordsBackupAsync(20, 2);
        Assert.Null(await db.Apps.GetSkinRecoveryInfoAsync());
        Assert.Null(await db.Surveys.GetUnsavedSurveyRecordsAsync(20, 2));
    }
}
