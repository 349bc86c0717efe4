/*
 * Turns the XML description of a form (a skin) into a Skin object, or into a Survey when the XML's
 * isSurvey flag is true. ParseSkin reads the values shared by both kinds, then fills the
 * survey-only settings, questions, field layouts and relationship lists. Every field layout goes
 * through ParseField. The To… helpers turn the XML's text labels into enum values: some fall back
 * to a default, while ToSkinType and ToSurveyModuleFieldsShowStatus throw RestServiceException and
 * stop the whole parse. Some survey lookups sit in try blocks that swallow any exception, so a bad
 * section leaves its property at the default and the rest still parses.
 */
using Obbevan.eApp.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Obbevan.eApp.Services.Rest {
    internal static class SkinHelper {
        internal static Skin ParseSkin(XContainer skinXml) {
            // isSurvey decides the object type and the element names to read, so it must be read
            // first; bool.Parse throws unless the text is "True" or "False" (case does not
            // matter).
            bool isSurvey =
                bool.Parse(BaseService.GetElementValue(
                    skinXml,
                    "isSurvey"));

            Skin result = isSurvey
                ? new Survey()
                : new Skin();

            // Surveys and plain skins keep their fields under different container and child names:
            // SurveyFields with F children, or SkinFields with SkinField children.
            XElement fields =
                skinXml
                   .Element(
                        isSurvey
                            ? "SurveyFields"
                            : "SkinFields");

            // With no container element, Fields is left as the object creates it, not set to an
            // empty list.
            if (fields != null) {
                result.Fields = 
                    fields.Elements(isSurvey ? "F" : "SkinField")
                          .Select(ParseField)
                          .ToList();
            }

            result.Id =
                int.Parse(BaseService.GetElementValue(skinXml, "ID"));
            result.ModuleId =
                int.Parse(BaseService.GetElementValue(skinXml, "ModuleID"));
            result.TimerMessage =
                bool.Parse(BaseService.GetElementValue(skinXml, "TimerMessage"));
            result.HideSkin =
                bool.Parse(BaseService.GetElementValue(skinXml, "HideSkin"));
            result.Name = BaseService.GetElementValue(skinXml, "Name");
            // An unrecognized SkinType throws here, so the caller gets no skin at all.
            result.Type =
                ToSkinType(
                    BaseService.GetElementValue(skinXml, "SkinType"));
            result.MassCloseButtonText =
                BaseService.GetElementValue(skinXml, "MassCloseButtonText");

            if (isSurvey) {
                var survey = (Survey)result;
                var elementQuestionData = skinXml.Element("QuestionData");
                var elementPrimaryModuleEditLayout = skinXml.Element("PrimaryModuleEditLayout");

                // Starts as "" so that if the lookup or Replace throws, the mapping still gets an
                // empty string.
                string additionalQuestions="";

                try
                {
                    additionalQuestions = BaseService.GetElementValue(skinXml, "AdditionalQuestions");
                    // Swaps the literal token "aellt;" for "<"; the same swap is done on each
                    // question's addq value below.
                    additionalQuestions = additionalQuestions.Replace("aellt;", "<");
                }
                catch
                {
                }

                // Each key names a survey role and holds the field id that fills it; the literal
                // fallback is used only when the lookup returns null.
                survey.Mapping =
                    new Dictionary<string, string>
                    {
                        {"Category", BaseService.GetElementValue(skinXml, "Category") ?? "categoryx"},
                        {"Question", BaseService.GetElementValue(skinXml, "Question") ?? "questionx"},
                        {"AdditionalQuestions", (additionalQuestions ?? "")},
                        {"Order", BaseService.GetElementValue(skinXml, "Order") ?? "orderx"},
                        {
                            "Type",
                            BaseService.GetElementValue(skinXml, "Type", false) ??
                            "typex"
                        }
                            // Do not include "Answer" mapping since its the field id of the primary answer and will be saved to each question
                    };
                
                survey.ModuleFieldsMessageOnEnter =
                    BaseService.GetElementValue(skinXml, "PMELEntryAlert");
                survey.ModuleFieldsMessageOnExit =
                    BaseService.GetElementValue(skinXml, "PMELExitAlert");
                // "e" and "ne" give Equal and NotEqual; any other value, empty included, gives
                // None.
                survey.ModuleFieldsShowCondition =
                    ToSurveyModuleFieldsShowCondition(
                        BaseService.GetElementValue(skinXml, "PMELExitCondition"));
                survey.ModuleFieldsShowConditionFieldId =
                    BaseService.GetElementValue(skinXml, "PMELExitField");
                survey.ModuleFieldsShowConditionFieldValue =
                    BaseService.GetElementValue(skinXml, "PMELExitValue");
                // This must be set before the questions are built, because each question looks up
                // an element named by this field id to get its AnswerDefault.
                survey.PrimaryAnswerFieldId =
                    BaseService.GetElementValue(skinXml, "PrimaryAnswerField", false);
                // The category order is the CategoryItems text split on the middle-dot character,
                // e.g. "Safety·Quality" gives two entries; a null lookup leaves it null.
                survey.QuestionCategoryOrder =
                    BaseService.GetElementValue(skinXml, "CategoryItems")
                               ?.Split(new [] { '·' });
                survey.RecordType =
                    ToSurveyRecordType(
                        BaseService.GetElementValue(skinXml, "ConSurveyFieldType"));
                // A missing SecondaryLayout element leaves SecondaryFields null, thanks to the
                // null-conditional.
                survey.SecondaryFields =
                    skinXml.Element("SecondaryLayout")
                              ?.Elements("Field")
                              .Select(ParseField)
                              .ToList();
                survey.SecondaryFieldsTitle =
                    BaseService.GetElementValue(skinXml, "SecondaryLabel");
                // A true ShowPMELOnEntry becomes the enum member whose underlying value is 1,
                // false the one with value 0; the names of those members are not used here.
                survey.ShowModuleFieldsOnEnter =
                    (SurveyModuleFieldsShowStatus)
                    (bool.Parse(BaseService.GetElementValue(skinXml, "ShowPMELOnEntry"))
                        ? 1
                        : 0);
                // Unlike the entry setting, the exit setting is text: Always, Conditional or
                // Never, and anything else throws.
                survey.ShowModuleFieldsOnExit =
                    ToSurveyModuleFieldsShowStatus(
                        BaseService.GetElementValue(
                            skinXml,
                            "ShowPMELOnExit"));
                survey.ShowSecondaryFields =
                    bool.Parse(
                        BaseService.GetElementValue(
                            skinXml,
                            "AllowSecondaryRecords"));
                // True only for the exact text "Primary"; any other value, or a missing one, gives
                // false.
                survey.ShowPrimaryAnswerFieldValue =
                    BaseService.GetElementValue(skinXml, "CompleteIndicator") ==
                    "Primary";
                survey.UseExistingQuestionsOnly =
                    bool.Parse(
                        BaseService.GetElementValue(
                            skinXml,
                            "ExistingQuestionsOnly"));
                survey.TransferAllQuestions =
                    bool.Parse(
                        BaseService.GetElementValue(
                            skinXml,
                            "TransferAllQuestions"));
                survey.TypeToParent =
                    bool.Parse(
                        BaseService.GetElementValue(
                            skinXml,
                            "TypeToParent"));
                survey.TypeRequired =
                    bool.Parse(
                        BaseService.GetElementValue(
                            skinXml,
                            "TypeRequired"));
                // Module fields are parsed only when a PrimaryModuleEditLayout element exists;
                // otherwise ModuleFields keeps its default.
                if (elementPrimaryModuleEditLayout != null) {
                    survey.ModuleFields =
                        elementPrimaryModuleEditLayout
                            .Elements("Field")
                            .Select(ParseField)
                            .ToList();
                }

                if (elementQuestionData != null) {
                    // Each Q element becomes one SurveyQuestion, and ToList runs the lookups at
                    // once. A systemid that int.Parse cannot read throws out of ParseSkin, because
                    // this block has no try.
                    survey.Questions =
                        elementQuestionData.Elements("Q")
                                           .Select(
                                               question =>
                                                   new SurveyQuestion {
                                                       Category =
                                                           BaseService
                                                           .GetElementValue(
                                                               question,
                                                               "category"),
                                                       Id =
                                                           int.Parse(
                                                       BaseService.GetElementValue(
                                                           question,
                                                           "systemid")),
                                                       Question =
                                                           BaseService
                                                           .GetElementValue(
                                                               question,
                                                               "question"),
                                                       AdditionalQuestions =
                                                           WebUtility.HtmlDecode(GetVal(question, "addq")).Replace("aellt;", "<"),

                                                       Type =
                                                           BaseService
                                                           .GetElementValue(
                                                               question,
                                                               "type", false),
                                                       AnswerDefault =
                                                           // use primary answer's field id to search the answer value in questions (map to local copy of answer that is shared to each question)
                                                           BaseService
                                                           .GetElementValue(
                                                               question,
                                                               survey.PrimaryAnswerFieldId, false)
                                                   })
                                           .ToList();

                }

                // Stays "" when the TypeItems lookup throws, so ParseToListFromXml always gets a
                // string.
                string typeItems = "";

                    try
                    {
                        typeItems = BaseService.GetElementValue(skinXml, "TypeItems");
                    }
                    catch
                    {
                    }

                survey.TypeSiloItems = SiloItem.ParseToListFromXml(typeItems);

                // Each middle-dot segment of CategoryItems becomes a SiloItem with only Name set,
                // e.g. "A·B" gives items named A and B. There is no null check here, unlike the
                // split above.
                survey.CategorySiloItems =
                    BaseService.GetElementValue(skinXml, "CategoryItems")
                               .Split(new [] { '·' })
                               .Select(x => new SiloItem { Name = x })
                               .ToList();
                // Record items are read only for Drop Down record types; for the other types
                // RecordItems keeps its default.
                if (survey.RecordType == SurveyRecordType.List) {
                    survey.RecordItems =
                        BaseService.GetElementValue(skinXml, "ConSurveyItems")
                                   .Split(new [] { '·' });
                }

                // Question relationship lists are optional; any exception in this block is
                // swallowed and the rest of the survey still parses.
                try
                {
                    XElement extraXml = skinXml.Element("RelationshipQuestionLists");

                    if(extraXml != null) {

                        List<XElement> relations = extraXml.Elements("RelationshipItems").ToList();

                        // The dictionary is assigned before the loop, so if a later entry throws,
                        // such as a duplicate ID on Add, the entries already added are kept.
                        survey.QuestionRelationships = new Dictionary<string, List<RelationshipItem>>();

                        foreach (XElement rel in relations)
                        {

                            List<RelationshipItem> skins = new List<RelationshipItem>();

                            // Each string child holds one encoded relationship item, passed to
                            // RelationshipItem.Parse with true.
                            foreach (XElement skin in rel.Elements("string"))
                            {
                                skins.Add(RelationshipItem.Parse(skin.Value, true));
                            }

                            // The ID child's value becomes the dictionary key for this group of
                            // items.
                            string relId = BaseService.GetElementValue(rel, "ID");

                            survey.QuestionRelationships.Add(relId, skins);
                        }

                    }
                }
                catch (Exception)
                {

                }

                // Same handling as the question relationships above, but read from
                // RelationshipPrimaryLists into PrimaryRelationships.
                try
                {

                    XElement extraXml = skinXml.Element("RelationshipPrimaryLists");

                    if (extraXml != null)
                    {

                        List<XElement> relations = extraXml.Elements("RelationshipItems").ToList();

                        survey.PrimaryRelationships = new Dictionary<string, List<RelationshipItem>>();

                        foreach (XElement rel in relations)
                        {

                            List<RelationshipItem> skins = new List<RelationshipItem>();

                            foreach (XElement skin in rel.Elements("string"))
                            {
                                skins.Add(RelationshipItem.Parse(skin.Value, true));
                            }

                            string relId = BaseService.GetElementValue(rel, "ID");

                            survey.PrimaryRelationships.Add(relId, skins);
                        }

                    }
                }
                catch (Exception)
                {

                }

            }

            // A plain skin returns with only the shared values set; a survey also carries
            // everything set in the branch above.
            return result;
        }

        /// <summary>
        /// Wraps the element lookup so that any exception becomes "", letting the question builder
        /// carry on past a missing or bad addq value.
        /// </summary>
        private static string GetVal(XElement question, string key)
        {

            try
            {
                return BaseService.GetElementValue(question, key);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Maps the survey record-type label to an enum; anything unrecognized, null included,
        /// falls back to Text, e.g. "Drop Down" gives List and "Number" gives Text.
        /// </summary>
        internal static SurveyRecordType ToSurveyRecordType(string value) {
            switch (value) {
                case "Date Selection":
                    return SurveyRecordType.Date;
                case "Date Time Select":
                    return SurveyRecordType.DateTime;
                case "Drop Down":
                    return SurveyRecordType.List;
                default:
                    return SurveyRecordType.Text;
            }
        }

        /// <summary>
        /// Builds one FieldInfo from a field element; it is used for the main fields, the secondary
        /// layout and the primary module layout alike.
        /// </summary>
        private static FieldInfo ParseField(XContainer field) {
            // Convert.ToBoolean returns false for null, reads "True"/"False" in any case, and
            // throws FormatException on other text.
            bool isReadOnly =
                Convert.ToBoolean(
                    BaseService.GetElementValue(field, "ReadOnly", false));
            // The type is read up front because MSG below depends on it.
            FieldType type =
                ToFieldType(BaseService.GetElementValue(field, "FieldType"));

            // Items is the Items text split on the middle dot; text with no separator gives a
            // one-element array.
            return new FieldInfo {
                Id = BaseService.GetElementValue(field, "FieldId"),
                Increment =
                    Convert.ToBoolean(BaseService.GetElementValue(field, "Increment", false)),
                IsScannable =
                    Convert.ToBoolean(BaseService.GetElementValue(field, "ISQRSID", false)),
                Items =
                    BaseService.GetElementValue(field, "Items").Split(new [] { '·' }),
                Label = BaseService.GetElementValue(field, "Label"),
                Required =
                    Convert.ToBoolean(BaseService.GetElementValue(field, "Required", false)),
                Retain =
                    Convert.ToBoolean(BaseService.GetElementValue(field, "Retain", false)),
                AllowDuplicates =
                    Convert.ToBoolean(
                        BaseService.GetElementValue(field, "AllowDuplicates", false)),
                ReadOnly = isReadOnly,
                Type = type,
                // A timer field may carry its settings as the positional list that TimerSettings
                // reads, one string element an item; without them the form offers every kind of entry.
                TIMERSETTINGS = field.Element("TimerSettings") is XElement timer
                    ? new TimerSettings(timer.Elements("string").Select(item => item.Value).ToList())
                    : null,
                MSG = 
                    type == FieldType.MessageBox ?
                        BaseService.GetElementValue(field, "MSG") :
                        ""
            };
        }

        /// <summary>
        /// Matching is exact and case-sensitive, and several source labels share one type. "Team
        /// Members" and "Many-To-Many" both give TeamMembers, while "Many-To-Many (Template)" gives
        /// PLI.
        /// </summary>
        private static FieldType ToFieldType(string value) {
            switch (value) {
                case "Check Box":
                    return FieldType.Switch;
                case "Check List Box":
                case "Multi-Select List Box":
                    return FieldType.MultiSelectList;
                case "Phone":
                    return FieldType.Phone;
                case "Currency":
                case "Text Box - Numeric":
                    return FieldType.NumericField;
                case "Date Selection":
                    return FieldType.Date;
                case "Date Time Select":
                    return FieldType.DateTime;
                case "Drop Down":
                case "Drop Down Numeric":
                case "List Box":
                    return FieldType.SingleSelectList;
                case "Email":
                    return FieldType.Email;
                case "Owner":
                    return FieldType.Owner;
                case "Picture":
                    return FieldType.Image;
                case "Radio List Box":
                case "Radio List Box Numeric":
                    return FieldType.RadioList;
                case "Reference":
                    return FieldType.Reference;
                case "Relationship":
                    return FieldType.Relationship;
                case "Secured Text":
                    return FieldType.Password;
                case "Signature":
                    return FieldType.Signature;
                case "Text Box":
                    return FieldType.TextField;
                case "Text Area":
                    return FieldType.TextArea;
                case "Time Selection":
                    return FieldType.Time;
                case "URL":
                    return FieldType.Uri;
                case "Timer":
                    return FieldType.Timer;
                case "Many-To-Many (Template)":
                    return FieldType.PLI;
                case "Team Members":
                    return FieldType.TeamMembers;
                case "Many-To-Many":
                    return FieldType.TeamMembers;
                case "NotesLog":
                    return FieldType.NotesLog;
                case "Message Box":
                    return FieldType.MessageBox;
                // Unknown labels do not throw; the field is kept with type Unknown, so the caller
                // must handle that value.
                default:
                    return FieldType.Unknown;
            }
        }

        /// <summary>
        /// Accepts exactly five labels; anything else throws RestServiceException with the
        /// offending value in the message, which aborts ParseSkin.
        /// </summary>
        private static SkinType ToSkinType(string value) {
            switch (value) {
                case "MobileApp":
                    return SkinType.Mobapp;
                case "Survey":
                    return SkinType.BasicSurvey;
                case "ConnectedSurvey":
                    return SkinType.ConnectedSurvey;
                case "MatrixSurvey":
                    return SkinType.MatrixSurvey;
                case "MassClose":
                    return SkinType.MassClose;
                default:
                    throw new RestServiceException("Invalid skin type: " + value);
            }
        }

        /// <summary>
        /// Reads the short codes used for the exit condition; a missing or unknown code means None.
        /// </summary>
        private static SurveyModuleFieldsShowCondition
        ToSurveyModuleFieldsShowCondition(string value) {
            switch (value) {
                case "e":
                    return SurveyModuleFieldsShowCondition.Equal;
                case "ne":
                    return SurveyModuleFieldsShowCondition.NotEqual;
                default:
                    return SurveyModuleFieldsShowCondition.None;
            }
        }

        /// <summary>
        /// Unlike the condition mapping, an unrecognized status throws, e.g. "Sometimes" raises
        /// RestServiceException and aborts the survey parse.
        /// </summary>
        private static SurveyModuleFieldsShowStatus
        ToSurveyModuleFieldsShowStatus(string value) {
            switch (value) {
                case "Always":
                    return SurveyModuleFieldsShowStatus.Always;
                case "Conditional":
                    return SurveyModuleFieldsShowStatus.Conditional;
                case "Never":
                    return SurveyModuleFieldsShowStatus.Never;
                default:
                    throw new RestServiceException(
                        "Invalid survey module fields show status: " + value);
            }
        }
    }
}
