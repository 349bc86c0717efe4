using System;
using System.Xml.XPath;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Services;

namespace Obbevan.eApp.DTO
{
    /// <summary>
    /// Pairs an id with a skin type number; SkinId holds the type, not a skin id, and its values
    /// line up with the SkinType enum.
    /// </summary>
    public class UnSyncedDTO
    {
        /// <summary>
        /// This is the Id of skin (i.e. module, a survey, be it a basic survey or matrix survey or a mobile app)
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// This is the id of the skin type, 0 = Mobileapps, 1 = Basic Survey, 3 = Matrix Survey
        /// </summary>
        public int SkinId { get; set; }
    }

    /// <summary>
    /// One field value of a mobile app record waiting to be synced; RecordTempId links it to a
    /// record that has no server id yet.
    /// </summary>
    public class UnSyncedMobAppFieldValuesDTO
    {
        /// <summary>
        /// ID 
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// Temporary id of this value row when it was created offline.
        /// </summary>
        public string TEMPID { get; set; }

        public string eguid { get; set; }

        /// <summary>
        /// Id of skin 
        /// </summary>
        public int SkinId { get; set; }

        /// <summary>
        /// Id of the record of the skin 
        /// </summary>
        public int RecordId { get; set; }

        /// <summary>
        /// Temporary Id of the Recordof the skin 
        /// </summary>
        public string RecordTempId { get; set; }

        /// <summary>
        /// System id of the field this value belongs to.
        /// </summary>
        public string FieldId { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// Id of the app the record belongs to, so unsynced values can be grouped per app.
        /// </summary>
        public int AppId { get; set; }
    }

    /// <summary>
    /// Flattened view of one unsynced survey answer with its record, parent and skin data, so one
    /// row carries all the sync needs.
    /// </summary>
    public class UnSyncedSurveyAnswersDTO
    {
        /// <summary>
        /// ID of this answer
        /// </summary>
        public int AnswerId { get; set; }

        /// <summary>
        /// Survey: whether or not this record has been synced with obbevan server
        /// </summary>
        public int SASynced { get; set; }

        /// <summary>
        /// Temporary ID of the of this item if this was created offline
        /// </summary>
        public string AnswerTempId { get; set; }

        /// <summary>
        /// the Id of the question which this is an answer to
        /// </summary>
        public int QuestionId { get; set; }

        /// <summary>
        /// The id of the person who created this record
        /// </summary>
        public int AddedBy { get; set; }

        /// <summary>
        /// Date this record was created
        /// </summary>
        public string AddDate { get; set; }

        /// <summary>
        /// The id of the person who most recently updated this record
        /// </summary>
        public int LastupdatedBy { get; set; }

        /// <summary>
        /// Date record was updated
        /// </summary>
        public string LastUpdateDate { get; set; }

        /// <summary>
        /// Id of this record
        /// </summary>
        public int RecordId { get; set; }

        /// <summary>
        /// Temporary ID of the record which this item belong to if this was created offline
        /// </summary>
        public string RecordTempId { get; set; }

        /// <summary>
        /// System-level identifier of this record of a survey module
        /// </summary>
        public string eguid { get; set; }

        /// <summary>
        /// Name of this record
        /// </summary>
        public string RecordName { get; set; }

        /// <summary>
        /// Related XML carried along with the answer as a raw string.
        /// </summary>
        public string XmlDocRelated { get; set; }

        /// <summary>
        /// The id of the record that this record belong to
        /// </summary>
        public int ParentId { get; set; }

        /// <summary>
        /// The name of the record that this record belong to
        /// </summary>
        public string ParentName { get; set; }

        /// <summary>
        /// The skin id of this answer to question of this survey
        /// </summary>
        public int SkinId { get; set; }

        /// <summary>
        /// The id of a mobile apps that the user wants to be primary shortcut of this user on connection
        /// </summary>
        public int AppId { get; set; }

        /// <summary>
        /// The name of the skin this record belongs to
        /// </summary>
        public string SkinName { get; set; }

        /// <summary>
        /// The id of the skin module that this survey record belong to
        /// </summary>
        public int SkinModuleId { get; set; }

        /// <summary>
        /// Whether or not this skin is a survey or a mobile app
        /// </summary>
        public int SkinType { get; set; }

        /// <summary>
        /// Whether or not this survey has secondary fields (language references to Secondary fields used by some countries to support multiple languages answers)
        /// </summary>
        public int ShowSecondaryFields { get; set; }

        /// <summary>
        /// Mapping data carried as a raw string for this answer.
        /// </summary>
        public string Mapping { get; set; }
    }

    /// <summary>
    /// One primary field value of an unsynced survey answer; Answer and Record each have a
    /// temporary id for offline-created rows.
    /// </summary>
    public class UnSyncedSurveyFieldValuesDTO
    {
        /// <summary>
        /// ID of this item
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// ID of this answer
        /// </summary>
        public int AnswerId { get; set; }

        /// <summary>
        /// Temporary ID of the of this answer if this was created offline
        /// </summary>
        public string AnswerTempId { get; set; }

        /// <summary>
        /// ID of the record which this item belong to
        /// </summary>
        public int RecordId { get; set; }

        /// <summary>
        /// Temporary ID of the record which this item belong to if this was created offline
        /// </summary>
        public string RecordTempId { get; set; }

        /// <summary>
        /// The skin id of this item 
        /// </summary>
        public int SkinId { get; set; }

        /// <summary>
        /// SystemId of the field in this item 
        /// </summary>
        public string FieldId { get; set; }

        /// <summary>
        /// Value of this item 
        /// </summary>
        public string Value { get; set; }
    }

    /// <summary>
    /// Secondary field value waiting to be synced; Index separates the entries of one multi-select
    /// field.
    /// </summary>
    public class UnSyncedSurveySecondaryFieldValuesDTO
    {
        /// <summary>
        /// ID of this item
        /// </summary>
        public int ItemId { get; set; }

        /// <summary>
        /// Temporary ID of this item if this was created offline
        /// </summary>
        public string ItemTempId { get; set; }

        /// <summary>
        /// ID of this answer
        /// </summary>
        public int AnswerId { get; set; }

        /// <summary>
        /// Temporary ID of the of this answer if this was created offline
        /// </summary>
        public string AnswerTempId { get; set; }

        /// <summary>
        /// ID of the record which this item belong to
        /// </summary>
        public int RecordId { get; set; }

        /// <summary>
        /// Temporary ID of the record which this item belong to if this was created offline
        /// </summary>
        public string RecordTempId { get; set; }

        /// <summary>
        /// The skin id of this item
        /// </summary>
        public int SkinId { get; set; }

        /// <summary>
        /// SystemId of the field in this item
        /// </summary>
        public string FieldId { get; set; }

        /// <summary>
        /// Value of this item
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Index of this item if this is a multiselect list
        /// </summary>
        public int Index { get; set; }
    }
}
