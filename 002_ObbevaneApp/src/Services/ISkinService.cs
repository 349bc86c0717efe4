using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Models;

namespace Obbevan.eApp.Services
{
    /// <summary>
    /// Service for the Skin library.
    /// </summary>
    public interface ISkinService
    {
        /// <summary>
        /// Asynchronously gets owner items from server.
        /// </summary>
        /// <param name="skinId"> Id of the skin of which owner items are being retrieved. </param>
        /// <returns> Task to be resolved to a list of owner items. Returns null if error occurs. </returns>
        Task<IList<OwnerItem>> GetOwnerItemsAsync(int skinId, CancellationToken cancellationToken);

        /// <summary>
        /// Asynchronously gets reference items from server.
        /// </summary>
        /// <param name="skinId"> Id of the skin to which the field belongs. </param>
        /// <param name="fieldId"> System id of reference field whose items are being retrieved. </param>
        /// <returns> Task to be resolved to a list of reference items. Returns null if error occurs. </returns>
        Task<IList<ReferenceItem>> GetReferenceItemsAsync(int skinId, string fieldId, CancellationToken cancellationToken);

        /// <summary>
        /// Asynchronously gets a relationship item.
        /// </summary>
        /// <param name="id"> Id of the relationship item being retrieved. </param>
        /// <param name="fieldId"> System id of relationship field. </param>
        /// <param name="skinId"> Id of the skin. </param>
        /// <returns> Task to be resolved to relationship item. Returns null if error occurs. </returns>
        Task<RelationshipItem> GetRelationshipItemAsync(int id, string fieldId, int skinId, CancellationToken cancellationToken);

        /// <summary>
        /// Asynchronously gets details of relationship items from server.
        /// </summary>
        /// <param name="skinId"> Id of the skin to which the field belongs. </param>
        /// <param name="fieldId"> System id of relationship field whose items are being retrieved. </param>
        /// <returns> Task to be resolved to a list of relationship items details. Returns null if error occurs. </returns>
        Task<IList<RelationshipItemField>> GetRelationshipItemDetailsAsync(int skinId, string fieldId, int recordId, CancellationToken cancellationToken);

        /// <summary>
        /// Asynchronously gets relationship items from server.
        /// </summary>
        /// <param name="skinId"> Id of the skin to which the field belongs. </param>
        /// <param name="fieldId"> System id of relationship field whose items are being retrieved. </param>
        /// <returns> Task to be resolved to a tuple of a list of relationship items and total number of items. Returns null if error occurs. </returns>
        Task<Tuple<IList<RelationshipItem>, int>> GetRelationshipItemsAsync(int skinId, string fieldId, string query, int startIndex, CancellationToken cancellationToken);

        /// <summary>
        /// Asynchronously gets a skin from server for purposes of caching.
        /// </summary>
        /// <param name="skinId"> Id of the skin being retrieved. </param>
        /// <returns> Task to be resolved to a skin. Returns null if error occurs. </returns>
        Task<SkinTuple> GetSkinForCachingAsync(int skinId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Asynchronously saves media from server.
        /// </summary>
        /// <param name="queueId"> Id on media queue that this media is associated with. </param>
        /// <param name="questionId"> Id of answer that this media is associted with. </param>
        /// <param name="fieldName"> System id of media field. </param>
        /// <param name="mediaName"> Name of the media. </param>
        /// <returns> Task to be resolved to a value indicating whether or not media was successfully saved. </returns>
        Task<string> SaveMediaAsync(int queueId,
            int questionId, int index, string fieldName, string mediaName, string logSids,
            byte[] mediaData, CancellationToken cancellationToken);
    }
}
