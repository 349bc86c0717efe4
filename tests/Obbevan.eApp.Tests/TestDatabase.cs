/*
 * Creates a fresh SQLite file per instance and exposes the app, survey and mobile-app providers
 * over one SqlDatabase. Open initializes the file and saves two apps with their skins and a quick
 * action; the static builders make those entities.
 */
using Obbevan.eApp.Entities;
using Obbevan.eApp.Services;
using Obbevan.eApp.Services.Sql;

namespace Obbevan.eApp.Tests;

/// <summary>
/// A per-test SQLite file opened as the app opens it (SqlDatabase as IDatabaseProvider), with the
/// providers over it and one form app (1, mobile-app skin 10) and one survey app (2, skin 20) saved.
/// </summary>
public sealed class TestDatabase : IDisposable
{
    /// <summary>
    /// A GUID name keeps parallel tests from sharing a file.
    /// </summary>
    public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".db");
    public readonly SqlDatabase Database = new SqlDatabase();
    /// <summary>
    /// Each access builds a new provider, but all of them work over the same SqlDatabase.
    /// </summary>
    public IAppProvider Apps => new SqlAppProvider(Database);
    public ISurveyProvider Surveys => new SqlSurveyProvider(Database);
    public IMobappProvider Mobapps => new SqlMobappProvider(Database);

    public static async Task<TestDatabase> Open()
    {
        var db = new TestDatabase();
        // Initialize must run before the providers save anything.
        await ((IDatabaseProvider)db.Database).Initialize(db.Path);
        await db.Apps.SaveAppBuildersAsync(AppInfos(1, 2), new List<Skin> { FormSkin(), SurveySkin() }, new List<QuickAction> { QuickAction(7) });
        return db;
    }

    public static IList<AppInfo> AppInfos(params int[] ids) =>
        ids.Select(id => new AppInfo { Id = id, Name = "App " + id, DefaultSkinId = id * 10, ShowAllReportFilters = 1 }).ToList();

    public static Skin FormSkin() => new Skin
    {
        Id = 10, Name = "Form", ModuleId = 1, Type = SkinType.Mobapp,
        Fields = new List<FieldInfo> { Field("name", FieldType.TextField), Field("photo", FieldType.Image) }
    };

    public static Survey SurveySkin() => new Survey
    {
        Id = 20, Name = "Survey", ModuleId = 2, Type = SkinType.BasicSurvey, Mapping = new Dictionary<string, string>(),
        Fields = new List<FieldInfo> { Field("answer", FieldType.TextField), Field("picture", FieldType.Signature) },
        ModuleFields = new List<FieldInfo> { Field("site", FieldType.TextField) },
        SecondaryFields = new List<FieldInfo> { Field("note", FieldType.TextField) },
        Questions = new List<SurveyQuestion>()
    };

    /// <summary>
    /// The label is the upper-cased id, so "photo" becomes "PHOTO".
    /// </summary>
    public static FieldInfo Field(string id, FieldType type) => new FieldInfo { Id = id, Label = id.ToUpper(), Type = type };

    public static QuickAction QuickAction(int id)
    {
        // The XML holds only the id and empty QR, Records and Reports elements.
        var xml = $"<QuickAction><ID>{id}</ID><QR/><Records/><Reports/></QuickAction>";
        return new QuickAction { ID = id, XML = xml };
    }

    public void Dispose()
    {
        // Deletes the database file; only the file at Path is removed.
        File.Delete(Path);
    }
}
