/*
 * Checks that initializing a new SQLite file creates the app's main tables and writes the schema
 * version into user_version. The file is deleted at the end.
 */
using Obbevan.eApp.Services.Sql;

namespace Obbevan.eApp.Tests
{
    public class SqlDatabaseTests
    {
        [Fact]
        public async Task Initialize_CreatesSchemaAtItsVersion()
        {
            // A new GUID for each run gives a new file, so tables left by an earlier or parallel
            // run cannot make the asserts pass.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            var database = new SqlDatabase();
            await database.Initialize(path);

            using (var connection = await database.Connect())
            {
                var tables = connection.QueryScalars<string>("SELECT name FROM sqlite_master WHERE type = 'table'");
                Assert.Contains("Apps", tables);
                Assert.Contains("SurveyRecords", tables);
                Assert.Contains("SettingsTable", tables);
                Assert.Equal(103, connection.ExecuteScalar<int>("PRAGMA user_version;"));
            }
            File.Delete(path);
        }
    }
}
