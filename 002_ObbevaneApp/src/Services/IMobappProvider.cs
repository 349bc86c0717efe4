using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Obbevan.eApp.Entities;

namespace Obbevan.eApp.Services
{
    /// <summary>
    /// Service provider for the Mobile app library.
    /// </summary>
    public interface IMobappProvider : ISkinProvider, ISkinService, IMobappService
    {
        /// <summary>
        /// Asynchronously backup a list of Mobile app records.
        /// </summary>
        /// <param name="records"> List of Mobile app records to be backup. </param>
        /// <param name="recoveryInfo"> Album to where the records will be backuped. </param>
        Task BackupMobappRecordsAsync(IList<MobappRecord> records, SkinRecoveryInfo recoveryInfo);

        /// <summary>
        /// Asynchronously gets a list of unsaved mobile records.
        /// </summary>
        /// <param name="skinId"> Id of the skin of the mobile app whose records are to be retrieved. </param>
        /// <param name="appId"> Id of the app of the mobile app whose records are to be retrieved. </param>
        /// <returns> Task to be resolved to a list of unsaved mobile app records. Returns null if error occurs. </returns>
        Task<IList<MobappRecord>> GetUnsavedMobappRecordsAsync(int skinId, int appId);

        /// <summary>
        /// Asynchronously gets a list of unsynced mobile records regardless of app.
        /// </summary>
        /// <returns> Task to be resolved to a list of unsynced mobile app records. Returns null if error occurs. </returns>
        Task<IList<Tuple<int, Skin, MobappRecord>>> GetUnsyncedMobappsAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Asynchronously gets a list of unsynced mobile records.
        /// </summary>
        /// <param name="appId"> Id of the app of unsynced mobile records. </param>
        /// <returns> Task to be resolved to a list of unsynced mobile app records. Returns null if error occurs. </returns>
        Task<IList<Tuple<Skin, MobappRecord>>> GetUnsyncedMobappsAsync(int appId, CancellationToken cancellationToken);

        /// <summary>
        /// Asynchronously saves a Mobile app record on disk.
        /// </summary>
        /// <param name="record"> Mobile app record to be saved. </param>
        /// <param name="index"> Index of the record on the list of records of its skin. </param>
        /// <param name="skinId"> Id of the skin to which this record belongs. </param>
        /// <param name="synced"> Indicates whether or not the record is synced with the server. </param>
        /// <param name="recCount"> The overall number of unsynced records </param>
        Task SaveMobappRecordAsync(MobappRecord record, int index, int skinId, bool synced = true, int recCount = 0);

        /// <summary>
        /// Replaces the media path stored for one field of the record after the file has been
        /// saved.
        /// </summary>
        Task UpdateMediaPath(string path, string fieldId, MobappRecord record, int skinId);

        /// <summary>
        /// Asynchronously updates a Mobile app record on disk.
        /// </summary>
        /// <param name="record"> Mobile app record to be updated. </param>
        /// <param name="skinId"> Id of the skin to which this record belongs. </param>
        /// <param name="synced"> Indicates whether or not the record is synced with the server. </param>
        Task UpdateMobappRecordAsync(MobappRecord record, int skinId, bool synced);

        /// <summary>
        /// Gets stored mobile app records for one report of a skin.
        /// </summary>
        Task<IList<MobappRecord>> GetReportMobappRecordAsync(int skinId, int reportId, CancellationToken cancellationToken);

        /// <summary>
        /// Gets the Mode that is set for the app
        /// </summary>
        Task<string> GetAppMode(int appId, CancellationToken cancellationToken);
    }
}
