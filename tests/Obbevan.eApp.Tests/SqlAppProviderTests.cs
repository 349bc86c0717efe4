/*
 * Exercises the local cache behind db.Apps on a database from TestDatabase.Open, which already
 * holds apps 1 and 2 and skins 10 and 20. The tests save app builders, dashboards and report rows,
 * read them back, and check that a save which throws leaves the earlier data in place. Report rows
 * are stored two ways: as raw XML, read back whole and filtered in memory, and as indexed rows
 * paged ten at a time and filtered in SQL. A report's rows are saved after the dashboard that
 * holds the report.
 */
using Obbevan.eApp.Entities;
using Xunit;

namespace Obbevan.eApp.Tests;

public class SqlAppProviderTests
{
    /// <summary>
    /// Report 100 on skin 10 with a date filter followed by a status filter; each call builds a new
    /// instance, so a test may add filters.
    /// </summary>
    private static Report Report() => new Report
    {
        Id = 100, SkinId = 10, Title = "All", SkinAction = SkinAction.Read,
        Filters = new List<ReportFilter> { new ReportFilter { Name = "date", Type = ReportColumnDataType.DateTime }, new ReportFilter { Name = "status", Type = ReportColumnDataType.String } }
    };

    /// <summary>
    /// Builds a report with the given row count and a hidden pvsid column. Row i has pvsid i and a
    /// date on day 10 + i, in February when i is odd and in January when i is even. Its status is
    /// open when i is a multiple of three. For i = 1 the date is 2024-02-11; for i = 12 it is
    /// 2024-01-22.
    /// </summary>
    private static string ReportXml(int rows) =>
        "<Report><sorting><asc>true</asc><column>pvsid</column></sorting><TotalRows>" + rows + "</TotalRows><Columns>" +
        "<pvsid><DataType>Number</DataType><Field>pvsid</Field><Hidden>1</Hidden></pvsid><date><DataType>DateTime</DataType><Field>date</Field><Hidden>0</Hidden></date>" +
        "<status><Field>status</Field><Hidden>0</Hidden></status></Columns><NewDataSet>" +
        string.Concat(Enumerable.Range(1, rows).Select(i => $"<Table><pvsid>{i}</pvsid><date>2024-0{1 + i % 2}-{10 + i}</date><status>{(i % 3 == 0 ? "open" : "done")}</status></Table>")) +
        "</NewDataSet></Report>";

    [Fact]
    public async Task AppBuildersAreSavedAndReadBackAndAnAppNoLongerSentIsRemoved()
    {
        using var db = await TestDatabase.Open();

        var (apps, skins, quickActions) = await db.Apps.GetAppBuildersAsync(CancellationToken.None);
        Assert.Equal(new[] { 1, 2 }, apps.Select(a => a.Id));
        Assert.Equal(new[] { "name", "photo" }, skins.Single(s => s.Id == 10).Fields.Select(f => f.Id));
        Assert.IsType<Survey>(skins.Single(s => s.Id == 20));
        Assert.Equal(7, quickActions.Single().ID);
        // SkinLoaded reports skin 20 of app 2 as stored.
        Assert.True(await db.Apps.SkinLoaded(20, 2));

        // With no survey skin left, the quick actions are saved all the same.
        await db.Apps.SaveAppBuildersAsync(TestDatabase.AppInfos(1), new List<Skin> { TestDatabase.FormSkin() }, new List<QuickAction> { TestDatabase.QuickAction(8) });
        (apps, skins, quickActions) = await db.Apps.GetAppBuildersAsync(CancellationToken.None);
        // Saving only app 1 removes app 2 and skin 20 from the cache.
        Assert.Equal(1, apps.Single().Id);
        Assert.Equal(10, skins.Single().Id);
        Assert.Contains(8, quickActions.Select(q => q.ID));
    }

    [Fact]
    public async Task AFailedSaveKeepsWhatWasStoredAndReachesTheCaller()
    {
        using var db = await TestDatabase.Open();
        var unlabelled = TestDatabase.FormSkin();
        // The added field has only an id and a type, and saving it throws.
        unlabelled.Fields.Add(new FieldInfo { Id = "note", Type = FieldType.TextField });

        await Assert.ThrowsAnyAsync<Exception>(() => db.Apps.SaveAppBuildersAsync(TestDatabase.AppInfos(1), new List<Skin> { unlabelled }, new List<QuickAction>()));
        var (apps, skins, _) = await db.Apps.GetAppBuildersAsync(CancellationToken.None);
        // The failed save changed nothing: both apps and both skins are still there.
        Assert.Equal(new[] { 1, 2 }, apps.Select(a => a.Id));
        Assert.Equal(new[] { 10, 20 }, skins.Select(s => s.Id));

        var gauges = new List<GaugeInfo> { new GaugeInfo { Label = "Open", Value = 3, Threshold = 5, ReportId = 100 } };
        await Assert.ThrowsAnyAsync<Exception>(() => db.Apps.SaveAppDashboardAsync(new App { Id = 1, Skins = new List<Skin> { unlabelled }, Reports = new List<Report>(), Gauges = gauges, Summaries = new List<Summary>() }));
        // The dashboard save that threw left no gauges behind.
        Assert.Empty((await db.Apps.GetAppDashboardAsync(1, CancellationToken.None)).Gauges);

        await db.Apps.SaveAppDashboardAsync(new App { Id = 1, Skins = new List<Skin> { TestDatabase.FormSkin() }, Reports = new List<Report> { Report() }, Gauges = new List<GaugeInfo>(), Summaries = new List<Summary>() });
        var rows = db.Apps.GetReportSet(ReportXml(2));
        // With the second row's pvsid emptied the row save throws, and the valid first row is not
        // kept either.
        rows.Values[1]["pvsid"] = "";
        await Assert.ThrowsAnyAsync<Exception>(() => db.Apps.SaveReportSetAsync(100, rows, 0));
        Assert.Empty((await db.Apps.GetReportSetAsync(100, 0, CancellationToken.None)).Values);
    }

    [Fact]
    public async Task DashboardIsCachedAndReadBack()
    {
        using var db = await TestDatabase.Open();
        await db.Apps.SaveAppDashboardAsync(new App
        {
            Id = 1, Name = "App 1", Skins = new List<Skin> { TestDatabase.FormSkin() }, Reports = new List<Report> { Report() },
            Gauges = new List<GaugeInfo> { new GaugeInfo { Label = "Open", Value = 3, Threshold = 5, ReportId = 100 } }, Summaries = new List<Summary>()
        });

        var app = await db.Apps.GetAppDashboardAsync(1, CancellationToken.None);
        Assert.Equal("Open", app.Gauges.Single().Label);
        Assert.Equal(new[] { "name", "photo" }, app.Skins.Single().Fields.Select(f => f.Id));
        Assert.Equal(new[] { "date", "status" }, app.Reports.Single().Filters.Select(f => f.Name));
        Assert.True(await db.Apps.ShowAllReportFilters(app));
    }

    [Fact]
    public async Task ASurveyTypeSkinSentAsAPlainSkinLoadsWithTheApp()
    {
        using var db = await TestDatabase.Open();
        // A skin sent as a plain Skin but typed BasicSurvey is read back as a Survey.
        var check = new Skin { Id = 11, Name = "Check", ModuleId = 1, Type = SkinType.BasicSurvey, Fields = new List<FieldInfo>() };
        await db.Apps.SaveAppDashboardAsync(new App { Id = 1, Skins = new List<Skin> { TestDatabase.FormSkin(), check }, Reports = new List<Report>(), Gauges = new List<GaugeInfo>(), Summaries = new List<Summary>() });

        var app = await db.Apps.GetAppDashboardAsync(1, CancellationToken.None);
        Assert.IsType<Survey>(app.Skins.Single(s => s.Id == 11));
    }

    [Fact]
    public async Task ReportSetIsSavedReadFilteredAndPaged()
    {
        using var db = await TestDatabase.Open();
        var report = Report();

        // As the report screen keeps it: the XML, read back whole and filtered in memory.
        await db.Apps.SaveReportSetXMLAsync(100, ReportXml(12), 0);
        // Passing 10 does not page the XML copy: all twelve rows come back.
        Assert.Equal(12, (await db.Apps.GetReportSetXMLAsync(100, 10, CancellationToken.None)).Values.Count);
        var byDate = await db.Apps.GetReportSetFilteredXMLAsync(report, "2024·01·01-2024·01·31", null, CancellationToken.None);
        // The January range matches the even rows, as ReportXml builds them.
        Assert.Equal(new[] { "2", "4", "6", "8", "10", "12" }, byDate.Values.Select(v => v["pvsid"]));
        var byValue = await db.Apps.GetReportSetFilteredXMLAsync(report, null, "open", CancellationToken.None);
        Assert.Equal(new[] { "3", "6", "9", "12" }, byValue.Values.Select(v => v["pvsid"]));
        // A filter written as column~from- with no end matches dates from 1 February on, which are
        // the odd rows.
        var since = await db.Apps.GetReportSetFilteredXMLCompleteAsync(report, "date~2024_02_01-", CancellationToken.None);
        Assert.Equal(new[] { "1", "3", "5", "7", "9", "11" }, since.Values.Select(v => v["pvsid"]));

        // As rows: cached by index, read back a page of ten at a time, and filtered in SQL.
        await db.Apps.SaveAppDashboardAsync(new App { Id = 1, Skins = new List<Skin> { TestDatabase.FormSkin() }, Reports = new List<Report> { report }, Gauges = new List<GaugeInfo>(), Summaries = new List<Summary>() });
        await db.Apps.SaveReportSetAsync(100, db.Apps.GetReportSet(ReportXml(12)), 0);
        var first = await db.Apps.GetReportSetAsync(100, 0, CancellationToken.None);
        Assert.Equal(Enumerable.Range(1, 10).Select(i => i.ToString()), first.Values.Select(v => v["pvsid"]));
        // Row 1's date, 2024-02-11 in the XML, reads back as a date that parses.
        Assert.Equal(new DateTime(2024, 2, 11), DateTime.Parse(first.Values[0]["date"]));
        // Offset 10 returns the last two rows.
        Assert.Equal(new[] { "11", "12" }, (await db.Apps.GetReportSetAsync(100, 10, CancellationToken.None)).Values.Select(v => v["pvsid"]));
        // Filtering in SQL gives the same rows as filtering the XML copy.
        Assert.Equal(byDate.Values.Select(v => v["pvsid"]), (await db.Apps.GetReportSetFilteredAsync(100, "2024·01·01-2024·01·31", null, CancellationToken.None)).Values.Select(v => v["pvsid"]));
        Assert.Equal(byValue.Values.Select(v => v["pvsid"]), (await db.Apps.GetReportSetFilteredAsync(100, null, "open", CancellationToken.None)).Values.Select(v => v["pvsid"]));
        // The twelve rows yield just two distinct values, sorted here because their order is not
        // asserted.
        Assert.Equal(new[] { "done", "open" }, (await db.Apps.GetFilterValuesAsync("status", 100, CancellationToken.None)).OrderBy(v => v));
    }

    [Fact]
    public async Task ReportRowsOfTwoReportsAreKeptApartAndFilteredByTheirFirstTwoFilters()
    {
        using var db = await TestDatabase.Open();
        var report = Report();
        // Report 100 gains a third filter, while the filtered reads below pass values only for the
        // date and status filters.
        report.Filters.Add(new ReportFilter { Name = "pvsid", Type = ReportColumnDataType.Number });
        var other = new Report { Id = 101, SkinId = 10, Title = "Other", SkinAction = SkinAction.Read, Filters = new List<ReportFilter>() };
        await db.Apps.SaveAppDashboardAsync(new App { Id = 1, Skins = new List<Skin> { TestDatabase.FormSkin() }, Reports = new List<Report> { report, other }, Gauges = new List<GaugeInfo>(), Summaries = new List<Summary>() });
        await db.Apps.SaveReportSetAsync(100, db.Apps.GetReportSet(ReportXml(12)), 0);
        // Report 101 gets rows with the same pvsids, 1 and 2, and these must not show up in report
        // 100's reads.
        await db.Apps.SaveReportSetAsync(101, db.Apps.GetReportSet(ReportXml(2)), 0);

        Assert.Equal(Enumerable.Range(1, 10).Select(i => i.ToString()), (await db.Apps.GetReportSetAsync(100, 0, CancellationToken.None)).Values.Select(v => v["pvsid"]));
        Assert.Equal(new[] { "3", "6", "9", "12" }, (await db.Apps.GetReportSetFilteredAsync(100, null, "open", CancellationToken.None)).Values.Select(v => v["pvsid"]));
        // With no filter values, all twelve of report 100's rows come back, unpaged and without
        // report 101's two.
        Assert.Equal(12, (await db.Apps.GetReportSetFilteredAsync(100, null, null, CancellationToken.None)).Values.Count);
    }

    [Fact]
    public async Task OfflineStatusSettingsAndAppModesAreKept()
    {
        using var db = await TestDatabase.Open();
        // A new database has an empty offline status.
        Assert.Equal("", await db.Apps.GetOfflineStatus());

        await db.Apps.SaveOfflineStatus("offline");
        await db.Apps.SaveSettings("3·x");
        await db.Apps.SaveAppMode(1, "edit");

        Assert.Equal("offline", await db.Apps.GetOfflineStatus());
        // Settings saved as 3·x read back as the part before the middle dot.
        Assert.Equal("3", await db.Apps.GetSettings());
        Assert.Equal("edit", (await db.Apps.GetAppModesAsync())[1]);
        Assert.True(db.Apps.IsDBInitialized());
        Assert.True(db.Apps.GetAppOnline());
    }
}
