using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Obbevan.eApp.Models;
using Obbevan.eApp.Entities;

namespace Obbevan.eApp.Services
{
    /// <summary>
    /// Service provider for the Survey library.
    /// </summary>
    public interface ISurveyProvider : ISkinProvider, ISkinService, ISurveyService
    {
        /// <summary>
        /// Asynchronously backup a list of Survey records.
        /// </summary>
        /// <param name="records"> List of Survey records to be backup. </param>
        /// <param name="recoveryInfo"> Album to where the records will be backuped. </param>
        Task BackupSurveyRecordsAsync(IDictionary<SurveyRecordPrimitives, SurveyRecord> records, SkinRecoveryInfo recoveryInfo);

        /// <summary>
        /// Asynchronously gets saved Survey record.
        /// </summary>
        /// <param name="skinId"> Id of the skin of the survey whose record is being retrieved. </param>
        /// <param name="record"> Survey record whose answers to be retrieved. </param>
        /// <returns> Task to be resolved to a tuple of Survey record and its survey answers. Returns null if error occurs. </returns>
        Task<SurveyRecord> GetSurveyAnswersAsync(int skinId, SurveyRecordPrimitives record, CancellationToken cancellationToken);

        /// <summary>
        /// Asynchronously gets a list of unsaved survey records.
        /// </summary>
        /// <param name="skinId"> Id of the skin of the survey whose records are to be retrieved. </param>
        /// <param name="appId"> Id of the app of the survey whose records are to be retrieved. </param>
        /// <returns> Task to be resolved to a list of unsaved survey records. Returns null if error occurs. </returns>
        Task<IDictionary<SurveyRecordPrimitives, SurveyRecord>> GetUnsavedSurveyRecordsAsync(int skinId, int appId);

        /// <summary>
        /// Asynchronously gets a list of unsynced survey records from all Apps and Survey Modules.
        /// </summary>
        /// <returns> 
        /// Task to be resolved to a list of unsynced survey answer. Returns null if error occurs.
        /// List item 1 - App Id containing the Survey module whose answer is unsynced.
        /// List item 2 - Survey module 
        /// List item 3 - Survey parent
        /// List item 4 - Survey record
        /// List item 5 - Survey record tuple, which contains the answer value for this record.
        /// </returns>
        Task<IList<Tuple<int, Survey, SurveyParent, SurveyRecordPrimitives, SurveyRecord>>> GetUnsyncedSurveyAnswersAsync(
            CancellationToken cancellationToken);

        /// <summary>
        /// Asynchronously gets a list of unsynced survey records.
        /// </summary>
        /// <param name="appId"> Id of the app of the survey module whose answers unsynced records, are to be retrieved. </param>
        /// <returns> 
        /// Task to be resolved to a list of unsynced survey answer. Returns null if error occurs.
        /// List item 1 - Survey module
        /// List item 2 - Survey record
        /// List item 3 - Survey record tuple, which contains the answer value for this record.
        /// </returns>
        Task<IList<Tuple<Survey, SurveyParent, SurveyRecordPrimitives, SurveyRecord>>> GetUnsyncedSurveyAnswersAsync(
            int appId, CancellationToken cancellationToken);

        /// <summary>
        /// Collects every stored survey record into one SurveyDB, the form SendAllData takes.
        /// </summary>
        Task<SurveyDB> GetAllSurveyRecords(CancellationToken cancellationToken);

        /// <summary>
        /// Asynchronously saves a survey answer.
        /// </summary>
        /// <param name="surveyRecord"> Answers to be saved. </param>
        /// <param name="skinId"> Id of the skin to which this record belongs. </param>
        /// <param name="record"> Record to which the answers belong. </param>
        /// <param name="synced"> Indicates whether or not the record is synced with the server. </param>
        Task SaveSurveyAnswersAsync(SurveyRecord surveyRecord, int skinId, SurveyRecordPrimitives record, bool synced = true);

        /// <summary>
        /// Asynchronously saves a list of survey parents
        /// </summary>
        /// <param name="parents"> List of survey parents to be saved. </param>
        /// <param name="skinId"> Id of the skin to which this parent belongs. </param>
        Task SaveSurveyParentsAsync(IList<SurveyParent> parents, int skinId);

        /// <summary>
        /// Asynchronously saves a list of survey questions
        /// </summary>
        /// <param name="questions"> List of survey questions to be saved. </param>
        /// <param name="skinId"> Id of the skin to which this question belongs. </param>
        /// <param name="parentId"> Id of the parent skin to which this question belongs. </param>
        /// <param name="recordId"> Id of the record to which this question belongs. </param>
        Task SaveSurveyQuestionsAsync(IList<SurveyQuestion> questions,
            int skinId, int parentId, int recordId = 0);

        /// <summary>
        /// Asynchronously saves a list of survey records.
        /// </summary>
        /// <param name="records"> List of survey records to be saved. </param>
        /// <param name="survey"> Survey to which the records belong. </param>
        /// <param name="parentId"> Id of the parent skin to which this record belongs. </param>
        /// <param name="synced"> Indicates whether or not the record is synced with the server. </param>
        Task SaveSurveyRecordsAsync(IList<SurveyRecordPrimitives> records, Survey survey, int parentId, bool synced = true);

        /// <summary>
        /// Updates a stored media path; the value set and answer together pick out the primary or
        /// secondary value that holds it.
        /// </summary>
        Task UpdateMediaPath(string path, string fieldId, SurveySecondaryValueSet valueSet, SurveyAnswer answer,
            SurveyRecordPrimitives record, int skinId);

        /// <summary>
        /// newAns and newSec map keys to the server ids given to new answers and secondary values,
        /// so temporary ids can be replaced once the record is synced.
        /// </summary>
        Task UpdateSurveyRecordAsync(SurveyRecordPrimitives record, int skinId, Dictionary<string, int> newAns, Dictionary<string, int> newSec, bool synced);

        /// <summary>
        /// Gets stored survey records for one report of the skin.
        /// </summary>
        Task<IList<SurveyObject>> GetReportSurveyRecordAsync(Skin skin, int reportId, CancellationToken cancellationToken);
    }
}
