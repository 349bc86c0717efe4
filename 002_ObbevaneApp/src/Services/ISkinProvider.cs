using System.Collections.Generic;
using System.Threading.Tasks;
using Obbevan.eApp.Entities;

namespace Obbevan.eApp.Services
{
    /// <summary>
    /// Service provider for the Skin library.
    /// </summary>
    public interface ISkinProvider : ISkinService
    {
        /// <summary>
        /// Asynchronously deletes all records from a specific skin.
        /// </summary>
        /// <param name="skinId"> Id of the skin whose records are to be deleted. </param>
        Task DeleteRecordsBackupAsync(int skinId, int appId);

        /// <summary>
        /// Saves a list of relationship item in a field.
        /// </summary>
        /// <param name="details"> List of relationship item fields to be saved. </param>
        /// <param name="skinId"> Id of the skin of the module whose field the item belong to. </param>
        /// <param name="fieldId"> System id of the relationship field whose details is getting saved. </param>
        /// <param name="recordId"> Id of the record whose relationship fields details is getting saved. </param>
        Task SaveRelationshipItemDetailsAsync(IList<RelationshipItemField> details, int skinId, string fieldId, int recordId);

        /// <summary>
        /// Saves a list of owner items.
        /// </summary>
        /// <param name="items"> List of owner items to be saved. </param>
        /// <param name="skinId"> Id of the skin of the module whose owner items are getting saved. </param>
        Task SaveOwnerItemsAsync(IList<OwnerItem> items, int skinId);

        /// <summary>
        /// Saves a list of reference items in a field.
        /// </summary>
        /// <param name="items"> List of reference items to be saved. </param>
        /// <param name="skinId"> Id of the skin of the module whose field the item belong to. </param>
        /// <param name="fieldId"> System id of the reference field whose items is getting saved. </param>
        Task SaveReferenceItemsAsync(IList<ReferenceItem> items, int skinId, string fieldId);

        /// <summary>
        /// Saves a list of relationship items in a field.
        /// </summary>
        /// <param name="items"> List of relationship items to be saved. </param>
        /// <param name="skinId"> Id of the skin of the module whose field the item belong to. </param>
        /// <param name="fieldId"> System id of the relationship field whose items is getting saved. </param>
        Task SaveRelationshipItemsAsync(IList<RelationshipItem> items, int skinId, string fieldId);

        /// <summary>
        /// Updates the status of a skin to cached.
        /// </summary>
        /// <param name="skinId"> Id of the skin whose status is being updated. </param>
        Task UpdateSkinAsCachedAsync(int skinId);
    }
}
