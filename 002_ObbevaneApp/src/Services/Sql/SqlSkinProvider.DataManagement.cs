/*
 * Writes cached skin data to SQLite: it deletes Recovery rows for an app and skin, and stores
 * owner, reference and relationship items and the detail fields of a relationship record. Every
 * method runs on the thread pool, opens its own connection from Database and holds
 * Database.WriteLock for the whole write, so writers that take that lock run one at a time. The
 * four save methods put their batch in one transaction that commits only when every row was
 * written, and roll back and rethrow otherwise. SaveRelationshipItemsAsync packs each item's
 * dependencies into the Extra text that GetRelationshipItemsAsync parses again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using SQLite;

using Obbevan.eApp.Entities;
using Obbevan.eApp.Models;
using Obbevan.eApp.Services;

namespace Obbevan.eApp.Services.Sql
{
    public partial class SqlSkinProvider
    {
        /// <summary>
        /// Removes the Recovery rows that match both appId and skinId in one statement, without a
        /// transaction. The arguments follow the order in which DeleteRecordsBackupCommand names
        /// its parameters, AppId before SkinId.
        /// </summary>
        public Task DeleteRecordsBackupAsync(int skinId, int appId)
        {
            return Task.Run(async () =>
            {
                using (var connection = await Database.Connect())
                {
                    lock (Database.WriteLock)
                    {
                        connection.Execute(DeleteRecordsBackupCommand, appId, skinId);
                    }
                }
            });
        }

        /// <summary>
        /// Stores each field of one relationship record as a RelationshipDetails row tagged with
        /// recordId, fieldId and skinId, with Title saved as Label. An empty list commits an empty
        /// transaction.
        /// </summary>
        public Task SaveRelationshipItemDetailsAsync(IList<RelationshipItemField> details, int skinId, string fieldId, int recordId)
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
                            foreach (var item in details)
                            {
                                // Insert-or-replace means that saving the same details again
                                // overwrites a row that conflicts on the table's key instead of
                                // failing the batch.
                                connection.InsertOrReplace(
                                    new Obbevan.eApp.Models.RelationshipDetails
                                    {
                                        RelationshipId = recordId,
                                        FieldId = fieldId,
                                        SkinId = skinId,
                                        Label = item.Title,
                                        Value = item.Value,
                                    });
                            }

                            connection.Commit();
                        }
                        catch (Exception)
                        {
                            // A failed insert rolls back the rows written before it.
                            connection.Rollback();
                            throw;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Stores owners per skin and keeps the Id of each OwnerItem, so GetOwnerItemsAsync reads
        /// the same ids back in ascending order.
        /// </summary>
        public Task SaveOwnerItemsAsync(IList<OwnerItem> items, int skinId)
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
                            foreach (var item in items)
                            {
                                connection.InsertOrReplace(
                                    new Obbevan.eApp.Models.Owners
                                    {
                                        Id = item.Id,
                                        SkinId = skinId,
                                        Name = item.Name,
                                    });
                            }

							connection.Commit();
						}
						catch (Exception)
						{
							connection.Rollback();
							throw;
						}
					}
                }
            });
        }

        /// <summary>
        /// Follows the same pattern as the owner save, but each reference row also carries fieldId,
        /// so one skin can hold a separate reference list for each field.
        /// </summary>
        public Task SaveReferenceItemsAsync(IList<ReferenceItem> items, int skinId, string fieldId)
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
                            foreach (var item in items)
                            {
                                connection.InsertOrReplace(
                                    new Obbevan.eApp.Models.References
                                    {
                                        Id = item.Id,
                                        SkinId = skinId,
                                        FieldId = fieldId,
                                        Name = item.Name,
                                    });
                            }

							connection.Commit();
						}
						catch (Exception)
						{
							connection.Rollback();
							throw;
						}
					}
                }
            });
        }

        public Task SaveRelationshipItemsAsync(IList<RelationshipItem> items, int skinId, string fieldId)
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
                            foreach (var item in items)
                            {
                                // Extra starts empty for each item. An item with null or no
                                // dependencies is therefore stored with an empty Extra, which the
                                // reader cannot decode and so does not write back.
                                var extra = "";

                                // An exception while building the text is swallowed, and the item
                                // is still saved with whatever text was built before it.
                                try
                                {
                                    if (item.Dependencies != null)
                                    {
                                        foreach (var d in item.Dependencies)
                                        {
                                            // Each dependency becomes value:ids, and the entries
                                            // are joined with a middle dot. For A with [1,2] and B
                                            // with [3], the loop builds A:1,2·B:3·, and the trim
                                            // below leaves A:1,2·B:3.
                                            extra += d.FieldValue + ":" + string.Join(",", d.Related) + "·";
                                        }

                                        extra = extra.TrimEnd('·');
                                    }
                                }
                                catch
                                {
                                    // nothing to do
                                }

                                connection.InsertOrReplace(
                                    new Obbevan.eApp.Models.Relationships
                                    {
                                        Id = item.Id,
                                        FieldId = fieldId,
                                        SkinId = skinId,
                                        Name = item.Name,
                                        Extra = extra, 
                                    });
                            }

							connection.Commit();
						}
						catch (Exception)
						{
							// A failure rolls back the items saved before it.
							connection.Rollback();
							throw;
						}
					}
                }
            });
        }
	}
}
