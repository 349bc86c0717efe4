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

        await db.Mobapps.SaveMobappRecordAsync(record, 0, 10, false);

        Assert.Equal("Pump", (await db.Mobapps.GetMobappRecordAsync(10, 30)).Values["name"]);
        var unsynced = (await db.Mobapps.GetUnsyncedMobappsAsync(1, CancellationToken.None)).Single();
        Assert.Equal(10, unsynced.Item1.Id);
        Assert.Equal("pump.jpg", unsynced.Item2.Values["photo"]);
        Assert.False(await db.Apps.IsMobileAppRecordSynched(30, 10, CancellationToken.None));
        Assert.Equal(1, (await db.Apps.GetUnsyncedRecordCountPerApp())[1]);
        Assert.Equal(1, (await db.Apps.GetUnsyncedMediaCountPerApp())[1]);

        await db.Mobapps.UpdateMobappRecordAsync(record, 10, true);

        Assert.Empty(await db.Mobapps.GetUnsyncedMobappsAsync(1, CancellationToken.None));
        Assert.True(await db.Apps.IsMobileAppRecordSynched(30, 10, CancellationToken.None));
        Assert.Empty(await db.Apps.GetUnsyncedMediaCountPerApp());
    }
}
