using System;
using System.Reflection;
using System.Threading.Tasks;

using SQLite;
using Obbevan.eApp.Models;

namespace Obbevan.eApp.Services.Sql
{
    /// <summary>
    /// Implements IDatabaseProvider over one SQLite file; Connect() and Flush fail until Initialize
    /// has stored a non-blank connection string.
    /// </summary>
    public class SqlDatabase : IDatabaseProvider
    {
        private const short SchemaVersion = 103;
        /// <summary>
        /// Tables dropped on a rebuild and emptied by Flush, in this order. Tables that point at
        /// others mostly come ahead of the ones they point at: ReportData, ReportColumns and
        /// ReportFilters come before Reports, and SkinFields comes before Skins. As a result, when
        /// Flush reaches a parent table, most rows its delete trigger would remove are already
        /// gone. [References] keeps its brackets because REFERENCES is an SQL keyword, and the name
        /// is pasted as is into DROP and DELETE statements.
        /// </summary>
        private static readonly string[] Tables = new[]
        {
            "Recovery",
            "ReportData",
            "ReportColumns",
            "ReportFilters",
            "Reports",

            "MobappFieldValues",
            "MobappRecords",

            "SurveyExtras",
            "SurveyModuleFieldValues",
            "SurveyModuleFields",
            "SurveySecondaryFieldValues",
            "SurveySecondaryFields",
            "SurveyFieldValues",
            "SurveyAnswers",
            "SurveyQuestionsSurveyParents",
            "SurveyQuestions",
            "SurveyRecords",
            "SurveyParents",

            "RelationshipDetails",
            "Relationships",
            "[References]",
            "Owners",
            "SkinFields",

            "Skins",

            "AppGauges",
            "AppSummaries",
            "Apps",

             "QuickActions",
             "ReportsXML",
             "OfflineTable",
             "SettingsTable",
             "UserData",
             "PullDates",
             "AppMode"
        };

        /// <summary>
        /// Set by each Initialize call and read by Connect(); a null or blank value means the
        /// database is treated as not initialized.
        /// </summary>
        private string _connectionString;

        /// <summary>
        /// Lock object exposed to callers. Flush holds it across all its deletes, so any code that
        /// locks this same object waits until the whole flush has finished.
        /// </summary>
        public object WriteLock { get; } = new object();
        /// <summary>
        /// Not an async method, so a null argument throws straight to the caller instead of being
        /// stored in the returned Task. The version check and any rebuild run on the thread pool
        /// and finish when that Task completes.
        /// </summary>
        public Task Initialize(string connectionString)
        {
            // Counted before the null check, so a call that throws is counted too.
            DBInitCount++;
            if (connectionString == null)
            {
                throw new ArgumentNullException(nameof(connectionString));
            }

            // Stored before the background work starts, so Connect() can already open connections
            // while the schema check or rebuild is still running; callers that need the tables
            // should await Initialize first.
            _connectionString = connectionString;

            // Uses its own connection, which the using block closes once the check or rebuild
            // ends, whether it returns or throws.
            return Task.Run(() =>
            {
                using (var connection = Connect(_connectionString))
                {
                    // A newly created database file reports 0 here, which never equals
                    // SchemaVersion and so always leads to a build.
                    var version = connection.ExecuteScalar<int>("PRAGMA user_version;");
                    // A matching version leaves the existing tables, triggers and rows untouched.
                    if (version == SchemaVersion)
                        return;

                    // Tables come before triggers: every trigger is attached to one of these
                    // tables, and dropping a table in InitializeTables also drops its triggers.
                    InitializeTables(connection);
                    InitializeTriggers(connection);

                    // The version is written once the tables and triggers are built. If a step
                    // throws, or the app is stopped before, the next start rebuilds again.
                    connection.Execute(string.Format("PRAGMA user_version = {0};", SchemaVersion));
                }
            });
        }

        /// <summary>
        /// Removes stored rows but keeps the schema, the version stamp and the SettingsTable rows.
        /// The exception from Connect() surfaces here when Initialize has not supplied a connection
        /// string.
        /// </summary>
        public async Task Flush()
        {
            using (var connection = await Connect())
            {
                // No await occurs inside this block, which C# requires for a lock in an async
                // method; the connection is obtained before the lock is taken.
                lock (WriteLock)
                {
                    foreach (var table in Tables)
                    {
                        // SettingsTable rows survive a flush, although a schema rebuild still
                        // drops that table with the others.
                        if (table == "SettingsTable")
                            continue;
                        // Each DELETE runs as its own statement outside any explicit transaction,
                        // so if one throws, the tables handled before it stay empty. Deleting
                        // Reports rows fires ReportDelete. Deleting Apps rows fires AppDelete,
                        // which deletes Skins rows and so fires SkinDelete in turn; SQLite runs
                        // such nested triggers even though recursive triggers are off by default.
                        connection.Execute(@"DELETE FROM " + table + ";");
                    }
                }
            }
        }

        /// <summary>
        /// Drops and recreates the schema, losing every row in the listed tables. It is private and
        /// is called only from Initialize after a version mismatch.
        /// </summary>
        private static void InitializeTables(SQLiteConnection connection)
        {
            // Dropping a table also removes any trigger attached to it, and InitializeTriggers
            // recreates them afterwards.
            foreach (var table in Tables)
                connection.Execute(@"DROP TABLE IF EXISTS " + table + ";");

            // Each entry holds a single statement and is run on its own. A child row can point at
            // its parent either by the numeric Id or by the text TempId. That is why tables such
            // as SurveyAnswers, SurveyFieldValues and MobappFieldValues carry both forms with a
            // UNIQUE set for each pairing, and the Synced triggers match on either form. Columns
            // checked IN (0, 1) hold booleans as integers.
            var sql = new[]
            {
                @"CREATE TABLE IF NOT EXISTS Apps
                (
                    Id INTEGER PRIMARY KEY CHECK (Id > 0),
                    Name TEXT NOT NULL,
                    Description TEXT,
                    DefaultSkinId INTEGER,
                    Color INTEGER,
                    IconURI TEXT,
                    ShowAllReportFilters INTEGER
                );",

                @"CREATE TABLE IF NOT EXISTS AppGauges
                (
                    AppId INTEGER REFERENCES Apps (Id) ON UPDATE CASCADE ON DELETE NO ACTION,
                    [Index] INTEGER CHECK ([Index] >= 0),
                    Label TEXT NOT NULL,
                    Value REAL NOT NULL CHECK (Value >= 0),
                    Threshold REAL CHECK (Threshold >= 0),
                    Color INTEGER,
                    ReportId INTEGER CHECK (ReportId >= 0),
                    PRIMARY KEY (AppId, [Index])
                );",

                @"CREATE TABLE IF NOT EXISTS AppSummaries
                (
                    AppId INTEGER REFERENCES Apps (Id) ON UPDATE CASCADE ON DELETE NO ACTION,
                    [Index] INTEGER CHECK ([Index] >= 0),
                    Title TEXT NOT NULL,
                    Value REAL CHECK (Value >= 0),
                    IsFromDevice INTEGER CHECK (IsFromDevice IN (0, 1)),
                    Color INTEGER,
                    ReportId INTEGER CHECK (ReportId >= 0),
                    PRIMARY KEY (AppId, [Index])
                );",

                @"CREATE TABLE IF NOT EXISTS Skins
                (
                    Id INTEGER PRIMARY KEY CHECK (Id > 0),
                    AppId INTEGER REFERENCES Apps (Id) ON UPDATE CASCADE ON DELETE NO ACTION,
                    Name TEXT NOT NULL,
                    ModuleId INTEGER NOT NULL,
                    TimerMessage Text NOT NULL,
                    HideSkin Text NOT NULL,
                    Type INTEGER NOT NULL CHECK (Type >= 0),
                    Cached INTEGER NOT NULL CHECK (Cached IN (0, 1)) DEFAULT 0,
                    MassCloseButtonText TEXT
                );",

                @"CREATE TABLE IF NOT EXISTS SkinFields
                (
                    Id TEXT,
                    SkinId INTEGER REFERENCES Skins (Id) ON UPDATE CASCADE ON DELETE NO ACTION,
                    Type INTEGER NOT NULL CHECK (Type >= 0),
                    Label TEXT NOT NULL,
                    Required INTEGER CHECK (Required IN (0, 1)),
                    Retain INTEGER CHECK (Retain IN (0, 1)),
                    AllowDuplicates INTEGER CHECK (AllowDuplicates IN (0, 1)),
                    ReadOnly INTEGER CHECK (ReadOnly IN (0, 1)),
                    Increment INTEGER CHECK (Increment IN (0, 1)),
                    IsScannable INTEGER CHECK (IsScannable IN (0, 1)),
                    Items TEXT,
                    MSG TEXT,
                    PRIMARY KEY (Id, SkinId)
                );",

                @"CREATE TABLE IF NOT EXISTS Owners
                (
                    Id INETEGER CHECK (Id >= 0),
                    SkinId INTEGER REFERENCES Skins (Id) ON UPDATE CASCADE ON DELETE NO ACTION,
                    Name TEXT,
                    PRIMARY KEY (Id, SkinId)
                );",

                @"CREATE TABLE IF NOT EXISTS [References]
                (
                    Id INETEGER CHECK (Id >= 0),
                    FieldId TEXT,
                    SkinId INTEGER REFERENCES Skins (Id) ON UPDATE CASCADE ON DELETE NO ACTION,
                    Name TEXT,
                    PRIMARY KEY (Id, FieldId, SkinId)
                );",

                @"CREATE TABLE IF NOT EXISTS Relationships
                (
                    Id INETEGER CHECK (Id >= 0),
                    FieldId TEXT,
                    SkinId INTEGER REFERENCES Skins (Id) ON UPDATE CASCADE ON DELETE NO ACTION,
                    Name TEXT,
                    Extra TEXT,
                    PRIMARY KEY (Id, FieldId, SkinId)
                );",

                @"CREATE TABLE IF NOT EXISTS RelationshipDetails
                (
                    RelationshipId INTEGER NOT NULL,
                    FieldId TEXT NOT NULL,
                    SkinId INTEGER NOT NULL,
                    Label TEXT NOT NULL,
                    Value TEXT,
                    FOREIGN KEY (RelationshipId, FieldId, SkinId) REFERENCES Relationships (Id, FieldId, SkinId)
                        ON UPDATE CASCADE ON DELETE NO ACTION
                );",

                @"CREATE TABLE IF NOT EXISTS SurveyParents
                (
                    Id INTEGER CHECK (Id > 0),
                    SkinId INTEGER REFERENCES Skins (Id) ON UPDATE CASCADE ON DELETE NO ACTION,
                    Name TEXT NOT NULL,
                    OrderIndex INTEGER NOT NULL CHECK (OrderIndex >= 0),
                    PRIMARY KEY (Id, SkinId)
                );",

                @"CREATE TABLE IF NOT EXISTS SurveyRecords
                (
                    Id INTEGER CHECK (Id > 0),
                    TempId TEXT UNIQUE,
                    eguid TEXT,
                    ParentId INTEGER NOT NULL,
                    SkinId INTEGER NOT NULL,
                    Name TEXT NOT NULL,
                    XMLDocRelated TEXT,
                    OrderIndex INTEGER NOT NULL CHECK (OrderIndex >= 0),
                    Synced INTEGER NOT NULL CHECK (Synced IN (0, 1)),
                    UNIQUE (Id, SkinId),
                    FOREIGN KEY (ParentId, SkinId) REFERENCES SurveyParents (Id, SkinId)
                        ON UPDATE CASCADE ON DELETE NO ACTION
                );",

                @"CREATE TABLE IF NOT EXISTS SurveyQuestions
                (
                    Id INTEGER CHECK (Id > 0),
                    SkinId INTEGER REFERENCES Skins (Id) ON UPDATE CASCADE ON DELETE NO ACTION,
                    AnswerDefault TEXT,
                    Question TEXT NOT NULL,
                    AdditionalQuestion TEXT NOT NULL,
                    Category TEXT,
                    Type TEXT,
                    [Order] INTEGER NOT NULL DEFAULT 0,
                    PRIMARY KEY (Id, SkinId)
                );",

                @"CREATE TABLE IF NOT EXISTS SurveyQuestionsSurveyParents
                (
                    QuestionId INTEGER NOT NULL,
                    ParentId INTEGER NOT NULL,
                    SkinId INTEGER NOT NULL,
                    UNIQUE (QuestionId, ParentId, SkinId),
                    FOREIGN KEY (QuestionId, SkinId) REFERENCES SurveyQuestions (Id, SkinId)
                        ON UPDATE CASCADE ON DELETE NO ACTION,
                    FOREIGN KEY (ParentId, SkinId) REFERENCES SurveyParents (Id, SkinId)
                        ON UPDATE CASCADE ON DELETE NO ACTION
                );",

                @"CREATE TABLE IF NOT EXISTS SurveyAnswers
                (
                    Id INTEGER CHECK (Id > 0),
                    TempId TEXT UNIQUE,
                    QuestionId INTEGER NOT NULL,
                    RecordId INTEGER,
                    RecordTempId TEXT REFERENCES SurveyRecords (TempId) ON UPDATE CASCADE ON DELETE NO ACTION,
                    ParentId INTEGER NOT NULL,
                    SkinId INTEGER NOT NULL,
                    AddedBy INTEGER CHECK (AddedBy > 0),
                    AddDate TEXT,
                    LastUpdatedBy INTEGER CHECK (LastUpdatedBy > 0),
                    LastUpdateDate TEXT,
                    Question TEXT NOT NULL,
                    AdditionalQuestion TEXT NOT NULL,
                    Category TEXT,
                    Type TEXT,
                    [Order] INTEGER NOT NULL DEFAULT 0,
                    Synced INTEGER NOT NULL CHECK (Synced IN (0, 1)),
                    UNIQUE (Id, RecordId, SkinId),
                    UNIQUE (Id, RecordTempId, SkinId),
                    FOREIGN KEY (RecordId, SkinId) REFERENCES SurveyRecords (Id, SkinId)
                        ON UPDATE CASCADE ON DELETE NO ACTION,
                    FOREIGN KEY (ParentId, SkinId) REFERENCES SurveyParents (Id, SkinId)
                        ON UPDATE CASCADE ON DELETE NO ACTION
                );",

                @"CREATE TABLE IF NOT EXISTS SurveyFieldValues
                (
                    AnswerId INTEGER,
                    AnswerTempId TEXT REFERENCES SurveyAnswers (TempId) ON UPDATE CASCADE ON DELETE NO ACTION,
                    RecordId INTEGER,
                    RecordTempId TEXT,
                    FieldId TEXT NOT NULL,
                    SkinId INTEGER NOT NULL,
                    Value TEXT,
                    UNIQUE (FieldId, AnswerId, RecordId, SkinId),
                    UNIQUE (FieldId, AnswerTempId, RecordId, SkinId),
                    UNIQUE (FieldId, AnswerTempId, RecordTempId, SkinId),
                    FOREIGN KEY (FieldId, SkinId) REFERENCES SkinFields (Id, SkinId)
                        ON UPDATE CASCADE ON DELETE NO ACTION,
                    FOREIGN KEY (AnswerId, RecordId, SkinId) REFERENCES SurveyAnswers (Id, RecordId, SkinId)
                        ON UPDATE CASCADE ON DELETE NO ACTION,
                    FOREIGN KEY (AnswerId, RecordTempId, SkinId) REFERENCES SurveyAnswers (Id, RecordTempId, SkinId)
                        ON UPDATE CASCADE ON DELETE NO ACTION
                );",

                @"CREATE TABLE IF NOT EXISTS SurveySecondaryFields
                (
                    Id TEXT,
                    SkinId INTEGER REFERENCES Skins (Id) ON UPDATE CASCADE ON DELETE NO ACTION,
                    Type INTEGER NOT NULL CHECK (Type >= 0),
                    Label TEXT NOT NULL,
                    Required INTEGER CHECK (Required IN (0, 1)),
                    Retain INTEGER CHECK (Retain IN (0, 1)),
                    AllowDuplicates INTEGER CHECK (AllowDuplicates IN (0, 1)),
                    ReadOnly INTEGER CHECK (ReadOnly IN (0, 1)),
                    Increment INTEGER CHECK (Increment IN (0, 1)),
                    IsScannable INTEGER CHECK (IsScannable IN (0, 1)),
                    Items TEXT,
                    PRIMARY KEY (Id, SkinId)
                );",

                @"CREATE TABLE IF NOT EXISTS SurveySecondaryFieldValues
                (
                    ItemId INTEGER,
                    ItemTempId TEXT,
                    AnswerId INTEGER,
                    AnswerTempId TEXT REFERENCES SurveyAnswers (TempId) ON UPDATE CASCADE ON DELETE NO ACTION,
                    RecordId INTEGER,
                    RecordTempId TEXT,
                    FieldId TEXT NOT NULL,
                    SkinId INTEGER NOT NULL,
                    Value TEXT,
                    [Index] INTEGER CHECK ([Index] >= 0),
                    UNIQUE (ItemId, FieldId, AnswerId, RecordId, SkinId),
                    UNIQUE (ItemId, FieldId, AnswerTempId, RecordId, SkinId),
                    UNIQUE (ItemId, FieldId, AnswerTempId, RecordTempId, SkinId),
                    FOREIGN KEY (FieldId, SkinId) REFERENCES SurveySecondaryFields (Id, SkinId)
                        ON UPDATE CASCADE ON DELETE NO ACTION,
                    FOREIGN KEY (AnswerId, RecordId, SkinId) REFERENCES SurveyAnswers (Id, RecordId, SkinId)
                        ON UPDATE CASCADE ON DELETE NO ACTION,
                    FOREIGN KEY (AnswerId, RecordTempId, SkinId) REFERENCES SurveyAnswers (Id, RecordTempId, SkinId)
                        ON UPDATE CASCADE ON DELETE NO ACTION
                );",

                @"CREATE TABLE IF NOT EXISTS SurveyModuleFields
                (
                    Id TEXT,
                    SkinId INTEGER REFERENCES Skins (Id) ON UPDATE CASCADE ON DELETE NO ACTION,
                    Type INTEGER NOT NULL CHECK (Type >= 0),
                    Label TEXT NOT NULL,
                    Required INTEGER CHECK (Required = 0 OR Required = 1),
                    Retain INTEGER CHECK (Retain = 0 OR Retain = 1),
                    AllowDuplicates INTEGER CHECK (AllowDuplicates = 0 OR AllowDuplicates = 1),
                    ReadOnly INTEGER CHECK (ReadOnly = 0 OR ReadOnly = 1),
                    Increment INTEGER CHECK (Increment = 0 OR Increment = 1),
                    IsScannable INTEGER CHECK (IsScannable = 0 OR IsScannable = 1),
                    Items TEXT,
                    [Order] INTEGER NOT NULL DEFAULT 0,
                    PRIMARY KEY (Id, SkinId)
                );",

                @"CREATE TABLE IF NOT EXISTS SurveyModuleFieldValues
                (
                    FieldId TEXT NOT NULL,
                    RecordId INTEGER,
                    RecordTempId TEXT REFERENCES SurveyRecords (TempId) ON UPDATE CASCADE ON DELETE NO ACTION,
                    SkinId INTEGER NOT NULL,
                    Value TEXT,
                    UNIQUE (FieldId, RecordId, SkinId),
                    UNIQUE (FieldId, RecordTempId, SkinId),
                    FOREIGN KEY (FieldId, SkinId) REFERENCES SurveyModuleFields (Id, SkinId)
                        ON UPDATE CASCADE ON DELETE NO ACTION,
                    FOREIGN KEY (RecordId, SkinId) REFERENCES SurveyRecords (Id, SkinId)
                        ON UPDATE CASCADE ON DELETE NO ACTION
                );",

                @"CREATE TABLE IF NOT EXISTS SurveyExtras
                (
                    SkinId INTEGER PRIMARY KEY REFERENCES Skins (Id) ON UPDATE CASCADE ON DELETE NO ACTION,
                    PrimaryAnswerFieldId TEXT,
                    RecordItems TEXT,
                    RecordType INTEGER NOT NULL CHECK (RecordType >= 0),
                    ShowPrimaryAnswerFieldValue INTEGER NOT NULL CHECK (ShowPrimaryAnswerFieldValue IN (0, 1)),
                    UseExistingQuestionsOnly INTEGER NOT NULL CHECK (UseExistingQuestionsOnly IN (0, 1)),
                    TransferAllQuestions INTEGER NOT NULL CHECK (TransferAllQuestions IN (0, 1)),
                    TypeToParent INTEGER NOT NULL CHECK (TypeToParent IN (0, 1)),
                    TypeRequired INTEGER NOT NULL CHECK (TypeRequired IN (0, 1)),
                    ModuleFieldsMessageOnEnter TEXT,
                    ModuleFieldsMessageOnExit TEXT,
                    ModuleFieldsShowCondition INTEGER CHECK (ModuleFieldsShowCondition IN (0, 1, 2)),
                    ModuleFieldsShowConditionFieldId TEXT,
                    ModuleFieldsShowConditionFieldValue TEXT,
                    ShowModuleFieldsOnEnter INTEGER CHECK (ShowModuleFieldsOnEnter IN (0, 1, 2)),
                    ShowModuleFieldsOnExit INTEGER CHECK (ShowModuleFieldsOnExit IN (0, 1, 2)),
                    Mapping TEXT NOT NULL,
                    QuestionCategoryOrder TEXT,
                    SecondaryFieldsTitle TEXT,
                    ShowSecondaryFields INTEGER CHECK (ShowSecondaryFields IN (0, 1))
                );",

                @"CREATE TABLE IF NOT EXISTS MobappRecords
                (
                    Id INTEGER CHECK (Id > 0),
                    TempId TEXT UNIQUE,
                    eguid TEXT,
                    SkinId INTEGER NOT NULL REFERENCES Skins (Id) ON UPDATE CASCADE ON DELETE NO ACTION,
                    OrderIndex INTEGER NOT NULL CHECK (OrderIndex >= 0),
                    Synced INTEGER NOT NULL CHECK (Synced IN (0, 1)),
                    UNIQUE (Id, SkinId)
                );",

                @"CREATE TABLE IF NOT EXISTS MobappFieldValues
                (
                    FieldId TEXT NOT NULL,
                    SkinId INTEGER NOT NULL,
                    RecordId INTEGER,
                    RecordTempId TEXT REFERENCES MobappRecords (TempId) ON UPDATE CASCADE ON DELETE NO ACTION,
                    Value TEXT,
                    [Index] INTEGER NOT NULL CHECK ([Index] >= 0),
                    UNIQUE (FieldId, SkinId, RecordId),
                    UNIQUE (FieldId, [Index], SkinId, RecordId),
                    UNIQUE (FieldId, [Index], SkinId, RecordTempId),
                    FOREIGN KEY (FieldId, SkinId) REFERENCES SkinFields (Id, SkinId)
                        ON UPDATE CASCADE ON DELETE NO ACTION,
                    FOREIGN KEY (RecordId, SkinId) REFERENCES MobappRecords (Id, SkinId)
                        ON UPDATE CASCADE ON DELETE NO ACTION
                );",

                @"CREATE TABLE IF NOT EXISTS Reports
                (
                    Id INTEGER PRIMARY KEY CHECK (Id > 0),
                    SkinId INTEGER NOT NULL REFERENCES Skins (Id) ON UPDATE CASCADE ON DELETE NO ACTION,
                    Title TEXT NOT NULL,
                    SkinAction INTEGER NOT NULL CHECK (SkinAction >= 0),
                    SkinFieldId TEXT,
                    TotalRecordCount INTEGER CHECK (TotalRecordCount >= 0),
                    SortColumnId TEXT,
                    SortAscending INTEGER CHECK (SortAscending IN (0, 1)),
                    MassCloseSkinId INTEGER
                );",

                @"CREATE TABLE IF NOT EXISTS ReportFilters
                (
                    ReportId INTEGER REFERENCES Reports (Id) ON UPDATE CASCADE ON DELETE NO ACTION,
                    [Index] INTEGER CHECK ([Index] >= 0),
                    Name TEXT NOT NULL,
                    DataType INTEGER NOT NULL CHECK (DataType >= 0),
                    PRIMARY KEY (ReportId, [Index])
                );",

                @"CREATE TABLE IF NOT EXISTS ReportColumns
                (
                    Id TEXT,
                    ReportId INTEGER REFERENCES Reports (Id) ON UPDATE CASCADE ON DELETE NO ACTION,
                    DataType INTEGER NOT NULL CHECK (DataType >= 0),
                    Field TEXT,
                    Visible INTEGER CHECK (Visible = 0 OR Visible = 1),
                    [Index] INTEGER NOT NULL CHECK ([Index] >= 0),
                    PRIMARY KEY (Id, ReportId),
                    UNIQUE (Id, ReportId, [Index])
                );",

                @"CREATE TABLE IF NOT EXISTS ReportData
                (
                    ColumnId TEXT NOT NULL,
                    ReportId INTEGER NOT NULL,
                    RecordId INETEGER NOT NULL,
                    Value TEXT,
                    [Index] INTEGER NOT NULL CHECK ([Index] >= 0),
                    UNIQUE (ColumnId, ReportId, RecordId),
                    UNIQUE (ColumnId, ReportId, [Index]),
                    FOREIGN KEY (ColumnId, ReportId) REFERENCES ReportColumns (Id, ReportId)
                        ON UPDATE CASCADE ON DELETE NO ACTION
                );",

                @"CREATE TABLE IF NOT EXISTS Recovery
                (
                    AppId INTEGER REFERENCES Apps (Id) ON UPDATE CASCADE ON DELETE NO ACTION,
                    SkinId INTEGER REFERENCES Skins (Id) ON UPDATE CASCADE ON DELETE NO ACTION,
                    SkinAction INTEGER NOT NULL CHECK (SkinAction >= 0),
                    SkinFieldId TEXT,
                    SelectedId INTEGER,
                    IsReportRecord INTEGER NOT NULL CHECK (IsReportRecord IN (0, 1)) DEFAULT 0,
                    Data TEXT NOT NULL,
                    PRIMARY KEY (AppId, SkinId)
                );",

                 @"CREATE TABLE IF NOT EXISTS QuickActions
                (
                    Id INTEGER PRIMARY KEY CHECK (Id > 0),
                    XML TEXT
                );",

                 @"CREATE TABLE IF NOT EXISTS ReportsXML
                (
                    Id INTEGER PRIMARY KEY CHECK (Id > 0),
                    XML TEXT
                );",

                @"CREATE TABLE IF NOT EXISTS OfflineTable
                (
                    Id INTEGER PRIMARY KEY CHECK (Id > 0),
                    status TEXT
                );",

                @"CREATE TABLE IF NOT EXISTS SettingsTable
                (
                    Id INTEGER PRIMARY KEY CHECK (Id > 0),
                    size TEXT
                );",

                @"CREATE TABLE IF NOT EXISTS PullDates
                (
                    Id INTEGER PRIMARY KEY CHECK (Id > 0),
                    DataObject TEXT,
                    LastPull TEXT
                );",


                @"CREATE TABLE IF NOT EXISTS ContentData
                (
                    SystemFileName TEXT PRIMARY KEY,
                    UserFileName TEXT,
                    ModuleId INTEGER,
                    ReferenceId INTEGER,
                    Type TEXT,
                    ContentType TEXT,
                    Extension TEXT
                );",

                @"CREATE TABLE IF NOT EXISTS RelationshipObjects
                (
                    SourceModule INTEGER,
                    Module INTEGER,
                    RelationshipType INTEGER,
                    Field TEXT
                );",

                @"CREATE TABLE IF NOT EXISTS RelationshipData
                (
                    ModuleId INTEGER,
                    Key INTEGER,
                    Value TEXT
                );",

                @"CREATE TABLE IF NOT EXISTS FieldData
                (
                    ModuleId INTEGER,
                    FieldId TEXT,
                    FieldType TEXT
                );",

                @"CREATE TABLE IF NOT EXISTS AppMode
                (
                    AppId INTEGER PRIMARY KEY,
                    Mode TEXT
                );",

                @"CREATE TABLE IF NOT EXISTS UserData
                (
                    UserId INTEGER,
                    UserName TEXT,
                    FirstName TEXT,
                    LastName TEXT,
                    ReportsTo INTEGER,
                    RoleId INTEGER,
                    LocationId INTEGER
                );"

                };

            // Statements run in array order, so a table is created before any later table that
            // names it in a REFERENCES clause.
            foreach (var stmt in sql)
            {
                // A statement that throws is passed over and the loop goes on with the next one. A
                // failed CREATE therefore does not stop the rebuild or the later version write.
                try
                {
                    connection.Execute(stmt);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Runs on the thread pool and reports failure through the returned Task. Whitespace counts
        /// as missing, so after Initialize("   "), which passes the null check, every call fails
        /// with the not-initialized exception. Each call returns a new connection, which the caller
        /// must dispose.
        /// </summary>
        public Task<SQLiteConnection> Connect()
        {
            return Task.Run(() =>
            {
                if (String.IsNullOrWhiteSpace(_connectionString))
                {
                    throw new Exception("The database is not initialized.");
                }
                else
                {
                    return Connect(_connectionString);
                }
            });
        }

        /// <summary>
        /// Shared by Initialize and Connect() so that every connection, including the one that
        /// builds the schema, gets the same settings.
        /// </summary>
        private static SQLiteConnection Connect(string connectionString)
        {
            // The second argument tells sqlite-net to store DateTime values as ticks, and no
            // encryption key is passed.
            var connection = new SQLiteConnection(new SQLiteConnectionString(connectionString, true, key: null));
            // read_uncommitted has effect only for connections sharing a cache; there it lets
            // reads see rows that another connection has written but not yet committed.
            connection.Execute("PRAGMA read_uncommitted = ON;");
            // Foreign keys stay unenforced, SQLite's own default, which this build of the library
            // changes; the triggers remove dependent rows.
            connection.Execute("PRAGMA foreign_keys = OFF;");
            // The caller owns the returned connection and must dispose it, as Initialize and Flush
            // do with using blocks.
            return connection;
        }

        /// <summary>
        /// Builds the cascade-delete and sync triggers. It must run after InitializeTables because
        /// a trigger can only be created on a table that already exists.
        /// </summary>
        private static void InitializeTriggers(SQLiteConnection connection)
        {
            // Each DROP TRIGGER IF EXISTS comes before its CREATE, so rerunning the array replaces
            // a trigger rather than skipping it. The three delete triggers fire BEFORE DELETE and
            // remove rows keyed by the parent's Id. Setting a SurveyRecords row's Synced to 1 sets
            // to 1 all its answers, matched by Id or TempId together with SkinId. Setting any
            // answer's Synced to 0 sets its record to 0.
            var sql = new[]
            {
                @"DROP TRIGGER IF EXISTS AppDelete;",
                @"CREATE TRIGGER IF NOT EXISTS AppDelete
                BEFORE DELETE ON Apps
                BEGIN
                    DELETE FROM AppGauges WHERE AppId = OLD.Id;
                    DELETE FROM AppSummaries WHERE AppId = OLD.Id;
                    DELETE FROM Skins WHERE AppId = OLD.Id;
                    DELETE FROM Recovery WHERE AppId = OLD.Id;
                    DELETE FROM AppMode WHERE AppId = OLD.Id;
                END;",

                @"DROP TRIGGER IF EXISTS SkinDelete;",
                @"CREATE TRIGGER IF NOT EXISTS SkinDelete
                BEFORE DELETE ON Skins
                BEGIN
                    DELETE FROM Recovery WHERE SkinId = OLD.Id;

                    DELETE FROM Reports WHERE SkinId = OLD.Id;

                    DELETE FROM MobappFieldValues WHERE SkinId = OLD.Id;
                    DELETE FROM MobappRecords WHERE SkinId = OLD.Id;

                    DELETE FROM SurveyExtras WHERE SkinId = OLD.Id;
                    DELETE FROM SurveyModuleFieldValues WHERE SkinId = OLD.Id;
                    DELETE FROM SurveyModuleFields WHERE SkinId = OLD.Id;
                    DELETE FROM SurveyFieldValues WHERE SkinId = OLD.Id;
                    DELETE FROM SurveyAnswers WHERE SkinId = OLD.Id;
                    DELETE FROM SurveyQuestionsSurveyParents WHERE SkinId = OLD.Id;
                    DELETE FROM SurveyQuestions WHERE SkinId = OLD.Id;
                    DELETE FROM SurveyRecords WHERE SkinId = OLD.Id;
                    DELETE FROM SurveyParents WHERE SkinId = OLD.Id;

                    DELETE FROM RelationshipDetails WHERE SkinId = OLD.Id;
                    DELETE FROM Relationships WHERE SkinId = OLD.Id;
                    DELETE FROM [References] WHERE SkinId = OLD.Id;
                    DELETE FROM Owners WHERE SkinId = OLD.Id;

                    DELETE FROM SkinFields WHERE SkinId = OLD.Id;
                END;",

                @"DROP TRIGGER IF EXISTS ReportDelete;",
                @"CREATE TRIGGER IF NOT EXISTS ReportDelete
                BEFORE DELETE ON Reports
                BEGIN
                    DELETE FROM ReportData WHERE ReportId = OLD.Id;
                    DELETE FROM ReportColumns WHERE ReportId = OLD.Id;
                    DELETE FROM ReportFilters WHERE ReportId = OLD.Id;
                END;",

                @"DROP TRIGGER IF EXISTS SurveyRecordSynced;",
                @"CREATE TRIGGER IF NOT EXISTS SurveyRecordSynced
                UPDATE OF Synced ON SurveyRecords WHEN NEW.Synced = 1
                BEGIN
                    UPDATE SurveyAnswers SET Synced = NEW.Synced
                    WHERE (RecordId = NEW.Id OR RecordTempId = NEW.TempId) AND SkinId = NEW.SkinId;
                END;",

                @"DROP TRIGGER IF EXISTS SurveyAnswerSynced;",
                @"CREATE TRIGGER IF NOT EXISTS SurveyAnswerSynced
                UPDATE OF Synced ON SurveyAnswers WHEN NEW.Synced = 0
                BEGIN
                    UPDATE SurveyRecords SET Synced = NEW.Synced
                    WHERE (Id = NEW.RecordId OR TempId = NEW.RecordTempId) AND SkinId = NEW.SkinId;
                END;"
            };

            // Unlike the table loop, this loop has no try block, so a failing trigger statement
            // ends the Task returned by Initialize with that exception before user_version is
            // written. The two Synced triggers cannot feed each other in a loop: the record
            // trigger only writes 1 to answers, which fails the answer trigger's WHEN NEW.Synced =
            // 0. For example, if one answer of a synced record is set to 0, the record becomes 0.
            // Setting the record back to 1 then sets all of its answers to 1 and fires nothing
            // further.
            foreach (var stmt in sql)
            {
                connection.Execute(stmt);
            }
        }

        /// <summary>
        /// Public static counter of Initialize calls across all instances. The increment is not
        /// synchronized, and nothing in this class reads the value.
        /// </summary>
        public static int DBInitCount = 0;
    }
}
