/*
 * Calls the REST service classes directly against the in-process server that ServerFixture starts,
 * and checks the parsed results against its seed data. Every test first gets a principal from
 * server.SignInAsync and builds its services with it. IClassFixture gives all tests in the class
 * one server, so records and media that one test writes stay for later tests in the class. The
 * last test also starts a second server of its own and points a single service at it to get a
 * fixed reply.
 */
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Services.Rest;
using Xunit;

namespace Obbevan.eApp.Tests
{
    /// <summary>
    /// The REST classes against the server stand-in and its seed data.
    /// </summary>
    public class RestServicesTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// Log XML passed as the log argument of each save call.
        /// </summary>
        private const string LogInfo = "<Log><Ping></Ping></Log>";
        private readonly ServerFixture server;

        public RestServicesTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public async Task SignInChecksTheStoredPassword()
        {
            var principal = new TestPrincipal();
            var auth = new RestAuthenticationService(principal);

            // A successful sign-in returns true and fills the principal's identity with the
            // account id, user id and last name checked next.
            Assert.True(await auth.AuthenticateAsync("jdoe", "Secret1", CancellationToken.None));
            Assert.Equal((1, 7, "Doe"), (principal.Identity.AccountId, principal.Identity.UserId, principal.Identity.LastName));
            // Signing in again on the same principal replaces its identity, so the user id becomes
            // 8; this password's punctuation has to reach the server intact.
            Assert.True(await auth.AuthenticateAsync("m.smith", "P@ss-word!", CancellationToken.None));
            Assert.Equal(8, principal.Identity.UserId);
            Assert.False(await auth.AuthenticateAsync("jdoe", "Secret2", CancellationToken.None));
        }

        [Fact]
        public async Task AppBuildersListAppsSkinsAndQuickActions()
        {
            var (apps, skins, quickActions) = await new RestAppService(await server.SignInAsync()).GetAppBuildersAsync(CancellationToken.None);

            Assert.Equal(new[] { "Assets", "Inspections" }, apps.Select(a => a.Name));
            // The skins list is typed as Skin, but survey skin 20 arrives as a Survey carrying its
            // four questions.
            Assert.Equal(4, ((Survey)skins.Single(s => s.Id == 20)).Questions.Count);
            Assert.Equal("Tag", quickActions.Single().QaScanCodes.Single().IDENTIFIERFIELD);
        }

        [Fact]
        public async Task DashboardComputesGaugesAndSummariesFromReports()
        {
            var app = await new RestAppService(await server.SignInAsync()).GetAppDashboardAsync(1, CancellationToken.None);

            // 6140.75 is exact in binary floating point, so the float summary can be compared for
            // equality.
            Assert.Equal(5, app.Gauges.Single().Value);
            Assert.Equal(6140.75f, app.Summaries.Single().Value);
            Assert.Equal(new[] { ReportColumnDataType.DateTime, ReportColumnDataType.String }, app.Reports.First(r => r.Id == 101).Filters.Select(f => f.Type));
            Assert.Equal(10, app.Skins.Single().Id);
        }

        [Fact]
        public async Task ReportSetsArePagedAndFiltered()
        {
            var service = new RestAppService(await server.SignInAsync());

            var first = await service.GetReportSetAsync(101, 0, CancellationToken.None);
            // The second page starts at the count of rows already read; with seven rows the server
            // returns five and then two.
            var second = await service.GetReportSetAsync(101, first.Values.Count, CancellationToken.None);
            // The date range uses the middle-dot separator and is combined with a status value;
            // ids are sorted because the order of matches is not asserted.
            var filtered = await service.GetReportSetFilteredAsync(101, "01·01·2026-12·31·2026", "Open", CancellationToken.None);

            Assert.Equal((7, 5, 2), (first.TotalItemCount, first.Values.Count, second.Values.Count));
            Assert.Equal("Booster pump", first.Values[0]["Asset Name"]);
            Assert.Equal(new[] { "1005", "1006" }, filtered.Values.Select(v => v["pvsid"]).OrderBy(v => v));
        }

        [Fact]
        public async Task SurveyParentsQuestionsRecordsAndAnswers()
        {
            var service = new RestSurveyService(await server.SignInAsync());
            // The cached skin is cast to Survey because the answers read below need the survey
            // definition.
            var survey = (Survey)(await service.GetSkinForCachingAsync(20, CancellationToken.None)).Skin;

            var parents = await service.GetSurveyParentsAsync(20, CancellationToken.None);
            var questions = await service.GetSurveyQuestionsAsync(20, 201, CancellationToken.None);
            var records = await service.GetSurveyRecordsAsync(20, 201, CancellationToken.None);
            var answers = await service.GetSurveyAnswersAsync(401, survey, CancellationToken.None);

            Assert.Equal(new[] { "North plant", "South plant" }, parents.Select(p => p.Name));
            Assert.Equal(new[] { 301, 302 }, questions.Select(q => q.Id));
            // Item2 of the records tuple holds the records themselves.
            Assert.Equal(new[] { 401, 402 }, records.Item2.Select(r => r.Id));
            Assert.Equal((201, "Fire exits clear?", "Yes"), (answers.Answers[0].ParentId, answers.Answers[0].Question.Question, answers.Answers[0].FieldData["Result"]));
            Assert.Equal("Jane Doe", answers.ModuleFieldValues["Inspector"]);
        }

        [Fact]
        public async Task MobappRecordIsReadSavedAndReadBack()
        {
            var service = new RestMobappService(await server.SignInAsync());
            var skin = (await service.GetSkinForCachingAsync(10, CancellationToken.None)).Skin;

            var record = await service.GetMobappRecordAsync(10, 1001, CancellationToken.None);
            // Owner and Type come back as id·name pairs, while Site comes back as a bare id.
            Assert.Equal(("7·Jane Doe", "1·Pump", "1"), (record.Values["Owner"], record.Values["Type"], record.Values["Site"]));
            record.Values["Notes"] = "Pump serviced.";
            record.Values["Site"] = "2·South plant";
            var saved = await service.SaveMobappRecordAsync(record, skin, LogInfo, CancellationToken.None);
            var again = await service.GetMobappRecordAsync(10, 1001, CancellationToken.None);

            // The save returns record id 1001 as Item2 and, as Item3, Item1 joined to that id with
            // a comma.
            Assert.Equal((1001, saved.Item1 + ",1001"), (saved.Item2, saved.Item3));
            // Site was written as an id·name pair but reads back as its id alone, while the
            // untouched Owner keeps its pair.
            Assert.Equal(("Pump serviced.", "2", "7·Jane Doe"), (again.Values["Notes"], again.Values["Site"], again.Values["Owner"]));
        }

        [Fact]
        public async Task RelationshipSearchPagesThroughMatches()
        {
            var service = new RestSkinService(await server.SignInAsync());

            // An empty search from offset 10 returns the last two of the twelve Site items, with
            // the total count as Item2.
            var all = await service.GetRelationshipItemsAsync(10, "Site", "", 10, CancellationToken.None);
            // Searching north narrows the total to five, and all five listed names start with
            // North.
            var north = await service.GetRelationshipItemsAsync(10, "Site", "north", 0, CancellationToken.None);

            Assert.Equal((12, "Workshop,North gate"), (all.Item2, string.Join(",", all.Item1.Select(i => i.Name))));
            Assert.Equal((5, 5), (north.Item2, north.Item1.Count(i => i.Name.StartsWith("North"))));
        }

        [Fact]
        public async Task SkinForCachingCarriesItsLists()
        {
            var tuple = await new RestSkinService(await server.SignInAsync()).GetSkinForCachingAsync(10, CancellationToken.None);

            Assert.Equal(18, tuple.Skin.Fields.Count);
            Assert.Equal(new[] { "Jane Doe", "Mark Smith" }, tuple.OwnerItems["Owner"].Select(i => i.Name));
            Assert.Equal(3, tuple.ReferenceItems["Type"].Count);
            Assert.Equal(12, tuple.RelationshipItems["Site"].Count);
        }

        [Fact]
        public async Task UploadedMediaIsValidated()
        {
            var principal = await server.SignInAsync();
            var guid = Guid.NewGuid().ToString();
            var jpeg = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 };

            // The returned URL is built from BaseService.MEDIA, which the fixture sets to the
            // server address, then /docshare/content/, the guid and .jpg.
            var url = await new RestSkinService(principal).SaveMediaAsync(1, -1, -1, "Photo", guid, "1,1001", jpeg, CancellationToken.None);
            var app = new RestAppService(principal);
            using var client = new HttpClient();

            Assert.Equal(server.Url + "/docshare/content/" + guid + ".jpg", url);
            Assert.Equal(jpeg, await client.GetByteArrayAsync(url));
            Assert.True(await app.ValidateImage(guid, CancellationToken.None));
            // ValidateImage is true for the uploaded guid and false for one that was never
            // uploaded.
            Assert.False(await app.ValidateImage(Guid.NewGuid().ToString(), CancellationToken.None));
        }

        [Fact]
        public async Task SurveyRecordSavedThroughTheQueueShowsInItsReport()
        {
            var principal = await server.SignInAsync();
            var service = new RestSurveyService(principal);
            var survey = (Survey)(await service.GetSkinForCachingAsync(20, CancellationToken.None)).Skin;
            // The one answer has an empty Result, so the test can check that an empty value is
            // stored as empty.
            var answer = new SurveyAnswer { Question = new SurveyQuestion { Id = 303 }, FieldData = new Dictionary<string, string> { { "Result", "" } } };
            var record = new SurveyRecord { Answers = new[] { answer }, ModuleFieldValues = new Dictionary<string, string> { { "Inspector", "Jane Doe" } } };
            var primitives = new SurveyRecordPrimitives { Name = "March round", Eguid = Guid.NewGuid().ToString() };

            // West plant is not one of the survey's parents, North plant and South plant, so this
            // save returns null.
            var refused = await service.SaveSurveyAnswerAsync("West plant", primitives, survey, record, LogInfo, CancellationToken.None);
            var saved = await service.SaveSurveyAnswerAsync("South plant", primitives, survey, record, LogInfo, CancellationToken.None);
            var report = await new RestAppService(principal).GetReportSetAsync(201, 0, CancellationToken.None);
            // Single also proves that the refused call stored no row, even though both calls used
            // the same primitives.
            var row = report.Values.Single(v => v["Record"] == "March round");
            var stored = await service.GetSurveyAnswersAsync(int.Parse(row["pvsid"]), survey, CancellationToken.None);

            Assert.Null(refused);
            // The new record's id, Item2, is the report row's pvsid, and Item4 is Item1 and Item2
            // joined with a comma; Item3 is the stored answer's id as text.
            Assert.Equal((saved.Item2, saved.Item1 + "," + saved.Item2), (int.Parse(row["pvsid"]), saved.Item4));
            Assert.Equal((4, "South plant"), (report.TotalItemCount, row["Parent"]));
            Assert.Equal(("", saved.Item3), (stored.Answers.Single().FieldData["Result"], stored.Answers.Single().Id.ToString()));
        }

        [Fact]
        public async Task AnswersReadWithoutRelatedDocumentsOrDetailDataAreSavedThroughTheQueue()
        {
            var principal = await server.SignInAsync();
            var survey = (Survey)(await new RestSurveyService(principal).GetSkinForCachingAsync(21, CancellationToken.None)).Skin;
            // The reply has no related documents and no field data, and its sub-item holds only a
            // system id.
            var reply = "<SurveyData><ModuleData><ParentKV>East yard·211</ParentKV></ModuleData><Record><systemid>311</systemid><parentid>311</parentid>" +
                "<addeddate>2026-03-02</addeddate><addeduser>7</addeduser><updateddate /><updateduser /><question>Gate locked?</question><order>1</order><SubItems><Item><systemid>1</systemid></Item></SubItems></Record></SurveyData>";
            // Port 0 lets the system pick a free port; the real address is read from Urls once
            // StartAsync has finished.
            await using var other = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0" });
            // Every path gets the reply inside a string element; XElement escapes the inner
            // markup, so the body carries the XML as serialized text.
            other.MapGet("{**path}", () => Results.Content(new XElement("string", reply).ToString(), "application/xml"));
            await other.StartAsync();
            var host = BaseService.HOST;
            // The service is built while HOST names the second server, and HOST is restored at
            // once, so the test relies on this instance keeping the address it was built with.
            BaseService.HOST = other.Urls.First() + BaseService.DIR;
            var service = new RestSurveyService(principal);
            BaseService.HOST = host;

            var read = await service.GetSurveyAnswersAsync(1, survey, CancellationToken.None);
            var primitives = new SurveyRecordPrimitives { Name = "Bare round", Eguid = Guid.NewGuid().ToString() };
            survey.ShowSecondaryFields = true;
            // A new service, built after HOST was restored, saves against the main server.
            var saved = await new RestSurveyService(principal).SaveSurveyAnswerAsync("East yard", primitives, survey, read, LogInfo, CancellationToken.None);

            Assert.Null(read.RelatedDocuments.DocumentModules);
            Assert.Null(read.Answers.Single().FieldData);
            Assert.Null(read.Answers.Single().SecondaryFieldData.Single().ValueDictionary);
            // The parts missing from the reply read back as null, and saving that record still
            // returns a result.
            Assert.NotNull(saved);
        }
    }
}
