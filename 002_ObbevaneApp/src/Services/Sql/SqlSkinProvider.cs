/*
 * Reads the cached lookup data of a skin from SQLite and marks a skin as cached. Each reader runs
 * on the thread pool with its own connection from Database and no write lock. The owner,
 * reference, single-relationship and detail readers query mapped tables through Table<T>,
 * filtering by skin and, where given, by field and record. GetRelationshipItemsAsync instead runs
 * raw SQL to fetch one page of relationships plus the match count, parses each Extra into
 * dependencies and saves the parsed items again through SaveRelationshipItemsAsync. Two
 * ISkinService members throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using SQLite;

using Obbevan.eApp.DTO;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Models;
using Obbevan.eApp.Services;

namespace Obbevan.eApp.Services.Sql
{
    public partial class SqlSkinProvider : SqlDataProvider, ISkinProvider, ISkinService
    {
        private const string DeleteRecordsBackupCommand = "DELETE FROM Recovery WHERE AppId = @AppId AND @SkinId = SkinId;";
        private const string InsertOwnerItemCommand = "INSERT OR REPLACE INTO Owners (Id, SkinId, Name) VALUES (@Id, @SkinId, @Name);";
        private const string InsertReferenceItemCommand = "INSERT OR REPLACE INTO [References] (Id, FieldId, SkinId, Name) VALUES (@Id, @FieldId, @SkinId, @Name);";
        private const string InsertRelationshipItemCommand = "INSERT OR REPLACE INTO Relationships (Id, FieldId, SkinId, Name, Extra) VALUES (@Id, @FieldId, @SkinId, @Name, @Extra);";
        private const string InsertRelationshipDetailsCommand = @"INSERT OR REPLACE INTO RelationshipDetails (RelationshipId, FieldId, SkinId, Label, Value)
            VALUES (@RelationshipId, @FieldId, @SkinId, @Label, @Value);";
        private const string SelectOwnerItemsCommand = "SELECT Id, Name FROM Owners WHERE SkinId = @SkinId ORDER BY Id ASC;";
        private const string SelectReferenceItemsCommand = "SELECT Id, Name FROM [References] WHERE FieldId = @FieldId AND SkinId = @SkinId ORDER BY Id ASC;";
        private const string SelectRelationshipDetailsCommand = @"SELECT Label, Value FROM RelationshipDetails
            WHERE RelationshipId = @RelationshipId AND FieldId = @FieldId AND SkinId = @SkinId;";
        private const string SelectRelationshipItemCommand = "SELECT Name FROM Relationships WHERE Id = @Id AND FieldId = @FieldId AND SkinId = @SkinId;";
        private const string SelectRelationshipItemsCommand = @"SELECT Id, Name, Extra
            FROM Relationships
            WHERE FieldId = @FieldId AND SkinId = @SkinId AND (@Query IS NULL OR Name LIKE '%' || @Query || '%') AND Id NOT IN
                (SELECT Id FROM Relationships
                WHERE FieldId = @FieldId AND SkinId = @SkinId AND (@Query IS NULL OR Name LIKE '%' || @Query || '%')
                ORDER BY Id ASC LIMIT @StartIndex)
            ORDER BY Id ASC
            LIMIT @PageSize;";
        /// <summary>
        /// Counts the distinct Id, FieldId and SkinId combinations that pass the same filter, so
        /// duplicate rows for one id are counted once.
        /// </summary>
        private const string SelectRelationshipItemTotalCountCommand = @"SELECT COUNT(*) FROM
                (SELECT DISTINCT Id, FieldId, SkinId FROM Relationships
                WHERE FieldId = @FieldId AND SkinId = @SkinId AND (@Query IS NULL OR Name LIKE '%' || @Query || '%'));";
        /// <summary>
        /// Takes the skin id as its only parameter and runs inside the transaction of
        /// UpdateSkinAsCachedAsync.
        /// </summary>
        private const string UpdateSkinAsCached = "UPDATE Skins SET Cached = 1 WHERE Id = @Id";

        public SqlSkinProvider(SqlDatabase database)
            : base(database)
        {
        }

        /// <summary>
        /// The Where clause is part of the sqlite-net table query, while AsEnumerable moves the id
        /// ordering into memory. A null Name falls back to the id text, so owner 7 with no name is
        /// shown as 7. The token only cancels the work if it fires before Task.Run starts it.
        /// </summary>
        public Task<IList<OwnerItem>> GetOwnerItemsAsync(int skinId, CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                using (var connection = await Database.Connect())
                {
                    var items = new List<OwnerItem>();

                    var ownerItems = connection.Table<Owners>()
                        .Where(p => p.SkinId == skinId)
                        .AsEnumerable()
                        .OrderBy(o => o.Id);

                    foreach (var o in ownerItems)
                    {
					    items.Add(new OwnerItem
                        {
                            Id = o.Id,
                            Name = o.Name ?? o.Id.ToString()
                        });
                    }

                    return (IList<OwnerItem>)items;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Works like GetOwnerItemsAsync but also filters by fieldId. It returns an empty list when
        /// the field has no cached references.
        /// </summary>
        public Task<IList<ReferenceItem>> GetReferenceItemsAsync(int skinId, string fieldId, CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                using (var connection = await Database.Connect())
                {
                    var items = new List<ReferenceItem>();

                    var referenceItems = connection.Table<References>()
                        .Where(p => p.FieldId == fieldId && p.SkinId == skinId)
                        .AsEnumerable()
                        .OrderBy(o => o.Id);

                    foreach (var o in referenceItems)
                    {
					    items.Add(new ReferenceItem
                        {
                            Id = o.Id,
                            Name = o.Name ?? o.Id.ToString()
                        });
                    }

                    return (IList<ReferenceItem>)items;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// The loop returns on the first matching row, so only that row's Name is used, and the Id
        /// comes from the argument. With no match, the task's result is null.
        /// </summary>
        public Task<RelationshipItem> GetRelationshipItemAsync(int id, string fieldId, int skinId, CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                using (var connection = await Database.Connect())
                {
                    var relationshipItem = connection.Table<Relationships>()
                        .Where(p => p.Id == id && p.FieldId == fieldId && p.SkinId == skinId)
                        .AsEnumerable()
                        .OrderBy(o => o.Id);

                    foreach (var o in relationshipItem)
                    {
					    return new RelationshipItem
                        {
                            Id = id,
                            Name = o.Name
                        };
                    }

                    return (RelationshipItem)null;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Maps each stored Label and Value back to a RelationshipItemField in the order SQLite
        /// returns them, since the query sets no ordering. No rows yield an empty list.
        /// </summary>
        public Task<IList<RelationshipItemField>> GetRelationshipItemDetailsAsync(int skinId, string fieldId, int recordId, CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                using (var connection = await Database.Connect())
                {
                    var items = new List<RelationshipItemField>();

                    var relationshipDetails =
                        from p in connection.Table<RelationshipDetails>()
                        where p.FieldId == fieldId && p.SkinId == skinId && p.RelationshipId == recordId
                        select p;

                    foreach (var o in relationshipDetails.AsEnumerable())
                    {
                        items.Add(new RelationshipItemField
                        {
                            Title = o.Label, Value = o.Value
                        });
                    }

                    return (IList<RelationshipItemField>)items;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Reads one page of cached relationship records, decodes each record's dependencies,
        /// writes the records decoded whole back to the cache and returns the page with the total
        /// match count.
        /// </summary>
        public Task<Tuple<IList<RelationshipItem>, int>> GetRelationshipItemsAsync(int skinId, string fieldId, string query, int startIndex, CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                using (var connection = await Database.Connect())
                {
                    var items = new List<RelationshipItem>();
                    // Only records whose Extra was decoded whole are written back below.
                    var decodedItems = new List<RelationshipItem>();

                    // Arguments bind in the order the parameters first appear in
                    // SelectRelationshipItemsCommand (FieldId, SkinId, Query, StartIndex,
                    // PageSize), so the page size is fixed at 25000 rows.
                    var rows = connection.Query<RelationshipItemDTO>(SelectRelationshipItemsCommand, fieldId, skinId, query, startIndex, 25000);

                    foreach (var o in rows)
                    {
                        var text = o.Extra;

                        var extra = new List<RelationshipItem.DependentFields>();
                        var decoded = false;

                        try
                        {
                            // Extra is parsed in the format SaveRelationshipItemsAsync writes:
                            // A:1,2·B:3 yields dependency A with related ids 1 and 2, then B with
                            // 3.
                            var array = text.Split('·');
                            foreach (var record in array)
                            {
                                var line = record.Split(':');
                                var f = new RelationshipItem.DependentFields();
                                f.FieldValue = line[0];
                                // A part that fails to parse, or an empty or null Extra, stops
                                // decoding for this record. Entries already read stay, and the
                                // record is still returned, but not written back.
                                f.Related = new List<int>(line[1].Split(',').Select(s => int.Parse(s)));

                                extra.Add(f);
                            }
                            decoded = true;
                        }
                        catch
                        {
                            // nothing to do
                        }

					    items.Add(new RelationshipItem
                        {
                            Id = o.Id,
                            Name = o.Name,
                            Dependencies = extra
                        });
                        // decodedItems holds the same objects as items, so the write-back saves
                        // the very objects that are returned.
                        if (decoded)
                            decodedItems.Add(items[items.Count - 1]);
                    }

                    // Blank or whitespace-only query text becomes null here, so the count ignores
                    // the name filter. The page query above receives query unchanged.
                    var totalCount = connection.ExecuteScalar<int>(SelectRelationshipItemTotalCountCommand, fieldId, skinId, string.IsNullOrWhiteSpace(query) ? null : query);
                    if (totalCount > 0)
                    {
                        // The records of the page whose Extra was decoded whole are written back
                        // through their own connection under the write lock, so a stored Extra is
                        // never cut short. This runs only when the filter matches at least one row.
                        await SaveRelationshipItemsAsync(decodedItems, skinId, fieldId);
                    }

                    // The tuple carries the whole page, including records that were not decoded
                    // whole, and the total count of matches rather than the page size.
                    return new Tuple<IList<RelationshipItem>, int>(items, totalCount);
                }
            }, cancellationToken);
        }

        public Task<SkinTuple> GetSkinForCachingAsync(int skinId, CancellationToken cancellationToken)
        {
            // Both this method and SaveMediaAsync throw at the call itself instead of returning a
            // faulted task, so callers see the exception before any await.
            throw new NotSupportedException();
        }

        public Task<string> SaveMediaAsync(int queueId, int questionId, int index, string fieldName, string mediaName, string logSids, byte[] mediaData, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Sets Cached to 1 on the Skins row with this id, under the write lock and inside a
        /// transaction.
        /// </summary>
        public Task UpdateSkinAsCachedAsync(int skinId)
        {
            return Task.Run(async () =>
            {
                using (var connection = await Database.Connect())
                {
                    lock (Database.WriteLock)
                    {
                        connection.BeginTransaction();

                        try
                        {
                            connection.Execute(UpdateSkinAsCached, skinId);
                        }
                        finally
                        {
                            // Commit runs in finally, so the transaction is closed even when
                            // Execute throws. The exception then propagates to whoever awaits the
                            // task.
                            connection.Commit();
					    }
                    }
                }
            });
        }
	}
}
