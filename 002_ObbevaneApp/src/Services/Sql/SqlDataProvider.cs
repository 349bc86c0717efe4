using System;

using SQLite;

namespace Obbevan.eApp.Services.Sql
{
    /// <summary>
    /// Base class for all SQLite data providers, including indivdual entity providers and the top level application
    ///  data provider
    /// </summary>
    public class SqlDataProvider
    {
        /// <summary>
        /// Local SQLite database used by the provider
        /// </summary>
        protected readonly SqlDatabase Database;

        /// <summary>
        /// Plain SQLite transaction statements shared by all providers; a begin must always be
        /// matched by exactly one commit or rollback, since SQLite rejects nested BEGIN.
        /// </summary>
        protected const string TranBeginCommand = "BEGIN;";
        protected const string TranCommitCommand = "COMMIT;";
        protected const string TranRollbackCommand = "ROLLBACK;";

        /// <summary>
        /// <see cref="SqlDataProvider"/>
        /// </summary>
        /// <param name="database">Local SQLite database</param>
        public SqlDataProvider(SqlDatabase database)
        {
            // A provider is unusable without a database, so construction fails early rather than
            // at first query.
            if (database == null)
            {
                throw new ArgumentNullException("database");
            }

            Database = database;
        }
    }
}
