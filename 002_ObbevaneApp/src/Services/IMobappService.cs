using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Obbevan.eApp.Entities;

namespace Obbevan.eApp.Services
{
    /// <summary>
    /// Service for the Mobile app library.
    /// </summary>
    public interface IMobappService : ISkinService
    {
        /// <summary>
        /// Asynchronously gets a saved Mobile app record.
        /// </summary>
        /// <param name="skinId"> Id of the skin of the mobile app whose record is being retrieved. </param>
        /// <param name="recordId"> Id of the mobile app record being retrieved. </param>
        /// <returns> Task to be resolved to mobile app record. Returns null if error occurs. </returns>
        Task<MobappRecord> GetMobappRecordAsync(int skinId, int recordId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets the record without a cancellation token, so the call cannot be cancelled.
        /// </summary>
        Task<MobappRecord> GetMobappRecordOnlyAsync(int skinId, int recordId);

        /// <summary>
        /// Asynchronously gets saved Mobile app records for reports.
        /// </summary>
        /// <param name="skinId"> Id of the skin whose records are being retrieved. </param>
        /// <param name="reportId"> Id of the report whose mobile app records are being retrieved. </param>
        /// <returns> Task to be resolved to a list of mobile app records. Returns null if error occurs. </returns>
        Task<IList<MobappRecord>> GetReportMobappRecordAsync(int skinId, int reportId, CancellationToken cancellationToken);

        /// <summary>
        /// Gets a single record by module id instead of skin id.
        /// </summary>
        Task<MobappRecord> GetSingleMobappRecordAsync(int modId, int recordId, CancellationToken cancellationToken);

        /// <summary>
        /// Finds the record whose field fieldId holds the given value.
        /// </summary>
        Task<MobappRecord> GetMobappByFieldValue(int modId, string fieldId, string value, CancellationToken cancellationToken);

        /// <summary>
        /// Asynchronously saves a Mobile app record.
        /// </summary>
        /// <param name="record"> Mobile app record to be saved. </param>
        /// <param name="mobapp"> Skin to which this record belongs. </param>
        /// <param name="logInfo"> Log information sent along with the record. </param>
        Task<Tuple<int, int, string>> SaveMobappRecordAsync(MobappRecord record, Skin mobapp, string logInfo, CancellationToken cancellationToken);

        /// <summary>
        /// Parses records from a string that is already at hand, with no network call.
        /// </summary>
        List<MobappRecord> GetReportMobappRecord(string xml);
    }
}
