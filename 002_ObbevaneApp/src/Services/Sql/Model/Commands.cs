using System.Collections.Generic;

namespace Obbevan.eApp.Services.Sql.Model
{
    /// <summary>
    /// One step of an <see cref="Update"/>.
    /// </summary>
    public abstract class Command
    {
    }

    /// <summary>
    /// An SQL statement; its parameter groups are bound one after another as one parameter list.
    /// </summary>
    public class SqlUpdate
    {
        public string Command { get; set; }
        public List<List<object>> ParameterGroups { get; set; }
    }

    /// <summary>
    /// Moves a file, then runs the SQL updates that point stored values at its new place.
    /// </summary>
    public class FileMove : Command
    {
        public string FromPath { get; set; }
        public string ToPath { get; set; }
        public List<SqlUpdate> Updates { get; set; }
    }

    /// <summary>
    /// Gives a synced survey record, and the answers listed in NewAns (temp id to server id), their
    /// server ids, runs Command, and stores the record's sync state.
    /// </summary>
    public class SqlUpdateSkinRecord : Command
    {
        public string Command { get; set; }
        public List<List<object>> ParameterGroups { get; set; }
        public int RecordId { get; set; }
        public string RecordTempId { get; set; }
        public int SkinId { get; set; }
        public bool Synced { get; set; }
        public Dictionary<string, int> NewAns { get; set; }
    }

    /// <summary>
    /// Commands that run together in one database transaction.
    /// </summary>
    public class Update
    {
        public List<Command> Commands { get; set; }
    }
}
