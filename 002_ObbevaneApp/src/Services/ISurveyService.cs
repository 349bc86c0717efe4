using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Obbevan.eApp.Entities;

namespace Obbevan.eApp.Services
{
    /// <summary>
    /// Service for the Survey library.
    /// </summary>
    public interface ISurveyService : ISkinService
    {
        /// <summary>
        /// Asynchronously gets a saved survey record.
        /// </summary>
        /// <param name="recordId"> Id of the survey record being retrieved. </param>
        /// <param name="survey"> Survey whose answers is being retrieved. </param>
        /// <returns> Task to be resolved to survey record answer. Returns null if error occurs. </returns>
        Task<SurveyRecord> GetSurveyAnswersAsync(int recordId, Survey survey, CancellationToken cancellationToken = default);

        /// <summary>
        /// Asynchronously gets the parents of a survey.
        /// </summary>
        /// <param name="skinId"> Id of the skin whose parents are being retrieved. </param>
        /// <returns> Task to be resolved to a list of survey parents. Returns null if error occurs. </returns>
        Task<IList<SurveyParent>> GetSurveyParentsAsync(int skinId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Asynchronously gets a list of saved survey questions.
        /// </summary>
        /// <param name="skinId"> Id of the skin whose survey questions is being retrieved. </param>
        /// <param name="parentId"> Id of the parent skin to which the survey questions belong. </param>
        /// <returns> Task to be resolved to a list of survey questions. Returns null if error occurs. </returns>
        Task<IList<SurveyQuestion>> GetSurveyQuestionsAsync(int skinId, int parentId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Asynchronously gets a list of saved records of the survey.
        /// </summary>
        /// <param name="skinId"> Id of the skin whose records are being retrieved. </param>
        /// <param name="parentId"> Id of the parent skin of the records being retrieved. </param>
        /// <returns> Task to be resolved to list of survey records and its record type. Returns null if error occurs. </returns>
        Task<Tuple<SurveyRecordType, IList<SurveyRecordPrimitives>>> GetSurveyRecordsAsync(int skinId, int parentId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Asynchronously saves a survey record answers.
        /// </summary>
        /// <param name="parentName"> Name of the parent to which the record belongs. </param>
        /// <param name="record"> Record to which this answer belongs. </param>
        /// <param name="survey"> Survey to which this answer belongs. </param>
        /// <param name="surveyRecord"> Answers to be saved. </param>
        /// <param name="logInfo"> Log information sent along with the answers. </param>
        /// <returns> 
        /// Task to be resolved to a tuple, or null when the server did not store the record:
        /// List item 1 - the queue id under which the record's media are sent.
        /// List item 2 - the record id which this answer belong to.
        /// List item 3 - the server ids of the answers, comma-separated, in the order of the answers.
        /// List item 4 - the log ids "corpId,indId".
        /// </returns> 
        Task<Tuple<int, int, string, string>> SaveSurveyAnswerAsync(string parentName, SurveyRecordPrimitives record, Survey survey, SurveyRecord surveyRecord, string logInfo, CancellationToken cancellationToken);

        /// <summary>
        /// Gets survey records for one report of the given skin.
        /// </summary>
        Task<IList<SurveyObject>> GetReportSurveyRecordAsync(Skin skin, int reportId, CancellationToken cancellationToken);

        /// <summary>
        /// Builds a skin for caching from a string that is already at hand.
        /// </summary>
        SkinTuple GetSkinForCaching(string xml);

        /// <summary>
        /// Parses survey parents from XML that is already at hand.
        /// </summary>
        List<SurveyParent> GetSurveyParents(string xml);

        /// <summary>
        /// Parses report records of the skin from a string that is already at hand.
        /// </summary>
        List<SurveyObject> GetReportSurveyRecord(Skin skin, string xml);
    }
}
