/*
 * Checks two storage rules of the SQL skin provider on a test database. Reading relationship items
 * must leave their stored dependency text as it was saved. A details save that throws must keep
 * none of its rows.
 */
using Obbevan.eApp.Entities;
using Obbevan.eApp.Services.Sql;

namespace Obbevan.eApp.Tests;

public class SqlSkinProviderTests
{
    [Fact]
    public async Task ARelationshipWhoseDependenciesAreNotAllReadKeepsThemStored()
    {
        using var db = await TestDatabase.Open();
        var skins = new SqlSkinProvider(db.Database);
        var dependencies = new List<RelationshipItem.DependentFields>
        {
            new RelationshipItem.DependentFields { FieldValue = "Pump" },
            new RelationshipItem.DependentFields { FieldValue = "Valve", Related = new List<int> { 3 } }
        };
        await skins.SaveRelationshipItemsAsync(new List<RelationshipItem> { new RelationshipItem { Id = 1, Name = "North plant", Dependencies = dependencies } }, 10, "Site");

        // This read is the step that must not rewrite the stored Extra column.
        await skins.GetRelationshipItemsAsync(10, "Site", "", 0, CancellationToken.None);
        using var connection = await db.Database.Connect();
        // Extra holds each dependency as its value, a colon and its related ids, with dependencies
        // joined by a middle dot. Pump has no related ids, so its part ends in a bare colon.
        Assert.Equal("Pump:·Valve:3", connection.ExecuteScalar<string>("SELECT Extra FROM Relationships WHERE Id = 1;"));
    }

    [Fact]
    public async Task AFailedSaveOfDetailsKeepsNoneOfThem()
    {
        using var db = await TestDatabase.Open();
        var skins = new SqlSkinProvider(db.Database);
        // The second field has no Title. The save is expected to throw, and the empty read below
        // shows that the first field's row was not kept either.
        var details = new List<RelationshipItemField> { new RelationshipItemField { Title = "Area", Value = "North" }, new RelationshipItemField { Value = "2" } };

        await Assert.ThrowsAnyAsync<Exception>(() => skins.SaveRelationshipItemDetailsAsync(details, 10, "Site", 1));
        Assert.Empty(await skins.GetRelationshipItemDetailsAsync(10, "Site", 1, CancellationToken.None));
    }
}
