// Obbevan eApp server stand-in. The real eApp server can't be had; this small ASP.NET Core
// program answers the app's calls in the same shapes, over made-up seed data from data/*.xml that
// it loads at start, keeps in memory and changes with what the app sends (nothing is written
// back). Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080
//
// Replies to the /apir2_9_14/mawsa.svc/ routes are XML as escaped text inside one
// <string xmlns="http://schemas.microsoft.com/2003/10/Serialization/"> element, as the client
// reads them; "fail" is the failure payload.
//
// Routes the first commit's REST classes call (002 Services/Rest; see shared inventory/server-api.md §1):
//   Authenticate/{user}/{pass}, GetOwnerItems/{acc}/{skin}/{user}, GetReferenceItems/{acc}/{skin}/{user}/{field},
//   GetRelationshipItem/{acc}/{skin}/{field}/{id}, GetRelationshipDetailData/{acc}/{skin}/{field}/{record},
//   GetRelationshipItemsWithUser/{acc}/{skin}/{field}/{user}/{query}/{start}, GetAppCachedII/{user}/{skin},
//   GetExistingSurveyDataII/{user}/{skin}/{record}, GetParents/{acc}/{skin}/{user},
//   GetQuestions/{acc}/{skin}/{user}/{parent}, GetRecordIdsFromParent/{acc}/{skin}/{user}/{parent},
//   GetReportSurveyData/{user}/{skin}/{report}, ProcessSurvey3/{queue}, GetQuickScanIds/{acc}/{module};
//   POST /api/data (JSON MobileDataLogger; the reply carries the queue's SystemId);
//   POST /FCPO/filecatcherii.aspx (multipart; replies "{guid}{.ext}\r\n"), GET /docshare/content/{name}.
//
// Routes chosen for RestAppService and RestMobappService, and what each returns:
//   GetAppBuilders/{acc}/{user}                      <AppBuilders><Apps><App>…</App></Apps><Skins><Skin>…</Skin></Skins><QuickActions>…</QuickActions></AppBuilders>
//   GetAppDashboard/{acc}/{app}/{user}               <Dashboard><ID/><Name/><Gauges/><Summaries/><Reports/><Skins/></Dashboard>; gauge = row count, summary = column sum
//   GetReportData/{acc}/{report}/{user}/{start}      one page of the report set <R><sorting/><TotalRows/><Columns/><NewDataSet/></R>
//   GetReportDataXML/{acc}/{report}/{skin}/{user}    the whole report set
//   GetReportDataFiltered/{acc}/{report}/{user}?filter1=&filter2=   first page, rows matching the report's first/second filter
//   GetReportDataFilteredComplete/{acc}/{report}/{user}?filters=name~value|…   first page, rows matching every named filter
//   GetFilterValues/{acc}/{report}/{user}?field=     <Values><string>distinct column value</string>*</Values>
//   CheckDuplicates/{acc}/{module}/{curid}/{user}?vals=field·value¶…   <Fields><string>field id already used by another record</string>*</Fields>
//   Ping/{acc}/{user}                                1 when the user belongs to the account, else 0
//   ResolveLog/{acc}/{corpId,indId}/{user}           1 when the log entry of a processed record was found and resolved, else 0
//   ValidateImage/{acc}/{guid}/{user}                true when an upload is kept under that guid (any extension)
//   GetNotesLog/{acc}/{module}/{record}/{user}       text of the record's NotesLog fields
//   GetMobileAppRecord/{acc}/{skin}/{record}/{user}  <Record><systemid/><eguid/><Values><{field}>v</…>*</Values></Record>
//   GetModuleRecord/{acc}/{module}/{record}/{user}   the same, looked up by module
//   GetRecordByFieldValue/{acc}/{module}/{field}/{user}?value=   the same; systemid 0 and no values when none matches
//   GetReportMobileAppData/{acc}/{skin}/{report}/{user}   <Records><Record>…</Record>*</Records> for every row of the report
//   ProcessSurvey3/{queue}                           success·{recordId}|{corpId,indId}:{answer ids, comma-separated}, or fail when refused; mobile-app and survey records
//   JSON, as api/data: GET /api/users/{acc}?since=  [UserData]; POST /api/alldata (SurveyDB, kept per user);
//   POST /api/offline (MobileOfflineQueue with AppId) → the job, its zip built at once; GET /api/offline/{id};
//   GET /api/offline/{id}/zip (application/zip: dashboard.xml and report-{id}.xml); POST /api/offline/{id}/kill.

using System.Text.Json.Nodes;

namespace Obbevan.eApp.Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Create(args).Run();
        }

        /// <summary>
        /// Builds the server over a fresh copy of the seed data; args as on the command line, e.g.
        /// "--urls", "http://127.0.0.1:0".
        /// </summary>
        public static WebApplication Create(params string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            var s = new Store(Path.Combine(AppContext.BaseDirectory, "data"));
            var api = app.MapGroup("/apir2_9_14/mawsa.svc");

            api.MapGet("Authenticate/{user}/{pass}", (string user, string pass) => s.Reply(() => s.Authenticate(user, pass)));
            api.MapGet("GetOwnerItems/{acc:int}/{skin:int}/{user:int}", (int acc, int skin) => s.Reply(() => Store.Strings("Items", s.OwnerItems(acc))));
            api.MapGet("GetReferenceItems/{acc:int}/{skin:int}/{user:int}/{field}", (int skin, string field) => s.Reply(() => Store.Strings("Items", s.ReferenceItems(skin, field))));
            api.MapGet("GetRelationshipItem/{acc:int}/{skin:int}/{field}/{id:int}", (int skin, string field, int id) => s.Reply(() => s.RelationshipItem(skin, field, id)));
            api.MapGet("GetRelationshipDetailData/{acc:int}/{skin:int}/{field}/{record:int}", (int skin, string field, int record) => s.Reply(() => s.RelationshipDetails(skin, field, record)));
            api.MapGet("GetRelationshipItemsWithUser/{acc:int}/{skin:int}/{field}/{user:int}/{query}/{start:int}", (int skin, string field, string query, int start) => s.Reply(() => s.RelationshipItems(skin, field, query, start)));
            api.MapGet("GetAppCachedII/{user:int}/{skin:int}", (int user, int skin) => s.Reply(() => s.SkinForCaching(user, skin)));
            api.MapGet("GetExistingSurveyDataII/{user:int}/{skin:int}/{record:int}", (int skin, int record) => s.Reply(() => s.SurveyAnswers(skin, record)));
            api.MapGet("GetParents/{acc:int}/{skin:int}/{user:int}", (int skin) => s.Reply(() => s.Parents(skin)));
            api.MapGet("GetQuestions/{acc:int}/{skin:int}/{user:int}/{parent:int}", (int parent) => s.Reply(() => s.Questions(parent)));
            api.MapGet("GetRecordIdsFromParent/{acc:int}/{skin:int}/{user:int}/{parent:int}", (int skin, int parent) => s.Reply(() => s.SurveyRecords(skin, parent)));
            api.MapGet("GetReportSurveyData/{user:int}/{skin:int}/{report:int}", (int report) => s.Reply(() => s.ReportSurveyData(report)));
            api.MapGet("ProcessSurvey3/{queue:int}", (int queue) => s.Reply(() => s.Process(queue)));
            api.MapGet("GetQuickScanIds/{acc:int}/{module:int}", (int module) => s.Reply(() => s.QuickScanIds(module)));

            api.MapGet("GetAppBuilders/{acc:int}/{user:int}", (int acc) => s.Reply(() => s.AppBuilders(acc)));
            api.MapGet("GetAppDashboard/{acc:int}/{app:int}/{user:int}", (int acc, int app) => s.Reply(() => s.Dashboard(acc, app)));
            api.MapGet("GetReportData/{acc:int}/{report:int}/{user:int}/{start:int}", (int report, int start) => s.Reply(() => s.ReportSet(report, start, null)));
            api.MapGet("GetReportDataXML/{acc:int}/{report:int}/{skin:int}/{user:int}", (int report) => s.Reply(() => s.ReportSet(report, 0, null, true)));
            api.MapGet("GetReportDataFiltered/{acc:int}/{report:int}/{user:int}", (int report, string filter1, string filter2) => s.Reply(() => s.ReportSet(report, 0, s.PositionalFilters(report, filter1, filter2))));
            api.MapGet("GetReportDataFilteredComplete/{acc:int}/{report:int}/{user:int}", (int report, string filters) => s.Reply(() => s.ReportSet(report, 0, Store.PackedFilters(filters))));
            api.MapGet("GetFilterValues/{acc:int}/{report:int}/{user:int}", (int report, string field) => s.Reply(() => Store.Strings("Values", s.FilterValues(report, field))));
            api.MapGet("CheckDuplicates/{acc:int}/{module:int}/{curid}/{user:int}", (int module, string curid, string vals) => s.Reply(() => Store.Strings("Fields", s.Duplicates(module, curid, vals))));
            api.MapGet("Ping/{acc:int}/{user:int}", (int acc, int user) => s.Reply(() => s.Ping(acc, user)));
            api.MapGet("ResolveLog/{acc:int}/{sids}/{user:int}", (string sids) => s.Reply(() => s.ResolveLog(sids)));
            api.MapGet("ValidateImage/{acc:int}/{guid}/{user:int}", (int acc, string guid) => s.Reply(() => s.ValidateImage(acc, guid)));
            api.MapGet("GetNotesLog/{acc:int}/{module:int}/{record:int}/{user:int}", (int module, int record) => s.Reply(() => s.NotesLog(module, record)));
            api.MapGet("GetMobileAppRecord/{acc:int}/{skin:int}/{record:int}/{user:int}", (int skin, int record) => s.Reply(() => s.RecordXml(s.Record(s.ModuleOf(skin), record))));
            api.MapGet("GetModuleRecord/{acc:int}/{module:int}/{record:int}/{user:int}", (int module, int record) => s.Reply(() => s.RecordXml(s.Record(module, record))));
            api.MapGet("GetRecordByFieldValue/{acc:int}/{module:int}/{field}/{user:int}", (int module, string field, string value) => s.Reply(() => s.RecordXml(s.RecordByValue(module, field, value))));
            api.MapGet("GetReportMobileAppData/{acc:int}/{skin:int}/{report:int}/{user:int}", (int report) => s.Reply(() => s.ReportRecords(report)));

            app.MapPost("/api/data", async (HttpRequest request) => Results.Json(s.Enqueue(await JsonNode.ParseAsync(request.Body))));
            app.MapGet("/api/users/{acc:int}", (int acc, string since) => s.Locked(() => Results.Json(s.Users(acc, since))));
            app.MapPost("/api/alldata", async (HttpRequest request) => s.KeepAllData(await JsonNode.ParseAsync(request.Body)));
            app.MapPost("/api/offline", async (HttpRequest request) => s.QueueOffline(await JsonNode.ParseAsync(request.Body)));
            app.MapGet("/api/offline/{id:int}", (int id) => s.OfflineJob(id));
            app.MapGet("/api/offline/{id:int}/zip", (int id) => s.OfflineZip(id));
            app.MapPost("/api/offline/{id:int}/kill", (int id) => s.KillOffline(id));
            app.MapPost("/FCPO/filecatcherii.aspx", async (HttpRequest request) => s.KeepMedia(request, await request.ReadFormAsync()));
            app.MapGet("/docshare/content/{name}", (string name) => s.Media(name));
            return app;
        }
    }
}
