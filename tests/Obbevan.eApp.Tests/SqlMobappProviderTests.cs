/*
 * Exercises the mobile-app record provider against a test database. A record saved unsynced must
 * read back, be listed as unsynced and counted with its media until an update marks it synced.
 * Records of two forms that share ids and values must stay apart. A write blocked by another
 * connection must throw to the caller. Each test opens its own database through TestDatabase.Open
 * and disposes of it at the end.
 */
using Obbevan.eApp.Entities;
using Xunit;

namespace Obbevan.eApp.Tests;

public class SqlMobappProviderTests
{
    [Fact]
    public async Task RecordIsSavedReadListedUnsyncedThenMarkedSynced()
    {
        using var db = await TestDatabase.Open();
        var record = new MobappRecord { Id = 30, TempId = "t1", Values = new Dictionary<string, string> { { "name", "Pump" }, { "photo", "pump.jpg" } } };

        // The final false leaves the record unsynced, as the listing and counts below show.
        await db.Mobapps.SaveMobappRecordAsync(record, 0, 10, false);

        Assert.Equal("Pump", (await db.Mobapps.GetMobappRecordAsync(10, 30)).Values["name"]);
        // Each listed tuple pairs the form (Item1, id 10) with the saved record (Item2), whose
        // values include the photo.
        var unsynced = (await db.Mobapps.GetUnsyncedMobappsAsync(1, CancellationToken.None)).Single();
        Assert.Equal(10, unsynced.Item1.Id);
        Assert.Equal("pump.jpg", unsynced.Item2.Values["photo"]);
        Assert.False(await db.Apps.IsMobileAppRecordSynched(30, 10, CancellationToken.None));
        Assert.Equal(1, (await db.Apps.GetUnsyncedRecordCountPerApp())[1]);
        // The photo value counts as one media item under key 1, which is why this count becomes
        // empty once the record is synced.
        Assert.Equal(1, (await db.Apps.GetUnsyncedMediaCountPerApp())[1]);

        // Passing true marks record 30 of form 10 synced, so it leaves the unsynced listing and
        // the media count.
        await db.Mobapps.UpdateMobappRecordAsync(record, 10, true);

        Assert.Empty(await db.Mobapps.GetUnsyncedMobappsAsync(1, CancellationToken.None));
        Assert.True(await db.Apps.IsMobileAppRecordSynched(30, 10, CancellationToken.None));
        Assert.Empty(await db.Apps.GetUnsyncedMediaCountPerApp());
    }

    [Fact]
    public async Task RecordsOfTwoFormsAreListedAndFoundByValueEachInItsOwnForm()
    {
        using var db = await TestDatabase.Open();
        var other = TestDatabase.FormSkin();
        other.Id = 30;
        // Registers the default form and survey skins plus a copy of the form skin renumbered 30,
        // so that form 30 can hold records too.
        await db.Apps.SaveAppBuildersAsync(TestDatabase.AppInfos(1, 2, 3), new List<Skin> { TestDatabase.FormSkin(), TestDatabase.SurveySkin(), other }, new List<QuickAction>());

        // Form 30 has a record 5 as well, and its record 6 has the name of form 10's record 5.
        await db.Mobapps.SaveMobappRecordAsync(new MobappRecord { Id = 6, TempId = "u6", Values = new Dictionary<string, string> { { "name", "Pump" } } }, 0, 30, false);
        await db.Mobapps.SaveMobappRecordAsync(new MobappRecord { Id = 5, TempId = "u5", Values = new Dictionary<string, string> { { "name", "Valve" } } }, 1, 30, false);
        await db.Mobapps.SaveMobappRecordAsync(new MobappRecord { Id = 5, TempId = "t5", Values = new Dictionary<string, string> { { "name", "Pump" } } }, 0, 10, false);

        // The overload without a number lists unsynced records from every form, with the form in
        // Item2 and the record in Item3. The strings are sorted so that the order they are
        // returned in does not matter.
        var unsynced = await db.Mobapps.GetUnsyncedMobappsAsync(CancellationToken.None);
        Assert.Equal(new[] { "10 t5 Pump", "30 u5 Valve", "30 u6 Pump" }, unsynced.Select(u => $"{u.Item2.Id} {u.Item3.TempId} {u.Item3.Values["name"]}").OrderBy(u => u));
        // Both forms hold a record named Pump, and the search in form 30 must return its own
        // record 6, not form 10's record 5.
        Assert.Equal(6, (await db.Mobapps.GetMobappByFieldValue(30, "name", "Pump", CancellationToken.None)).Id);
    }

    [Fact]
    public async Task AWriteThatFailsReachesTheCaller()
    {
        using var db = await TestDatabase.Open();
        // Another connection holds the write lock, so every write fails.
        using var other = new SQLite.SQLiteConnection(db.Path);
        // BEGIN IMMEDIATE takes SQLite's reserved lock and is never committed, so the lock lasts
        // until this connection is disposed at the end of the test.
        other.Execute("BEGIN IMMEDIATE;");

        var record = new MobappRecord { Id = 30, TempId = "t1", Values = new Dictionary<string, string> { { "name", "Pump" } } };
        // The SQLiteException must come out of the awaited save, not be swallowed inside the
        // provider.
        await Assert.ThrowsAsync<SQLite.SQLiteException>(() => db.Mobapps.SaveMobappRecordAsync(record, 0, 10, false));
    }
}
