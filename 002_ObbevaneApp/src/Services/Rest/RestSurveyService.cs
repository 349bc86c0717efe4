/*
 * Reads survey parents, questions, record lists and saved answers from a REST service as XML, and
 * saves a survey record's answers back through a JSON data queue. Each async read method builds a
 * slash-separated command from Principal.Identity and the given ids, sends it with
 * Client.ControlledGetAsync, gets the XML text from ValidateResponseAsync and maps it with LINQ to
 * XML into model objects. GetReportSurveyRecord repeats the answer parsing of
 * GetSurveyAnswersAsync for every record of a report, and both fill AdditionalQuestions by
 * substituting record values into a template from survey.Mapping. SaveSurveyAnswerAsync turns a
 * SurveyRecord back into XML, posts it with clientCore and then hands the returned queue id to
 * ProcessSurveyAsync. FormatFieldValue, FromSkinType and ToInt convert single values for the
 * payload and the models.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Extensions;
using Obbevan.eApp.Models;
using Obbevan.eApp.Security;
using Obbevan.eApp.Services;

namespace Obbevan.eApp.Services.Rest
{
    /// <summary>
    /// Declares no fields of its own; every request is built from Principal.Identity at the time of
    /// the call, and the only shared state it changes is the Accept header of clientCore during a
    /// save.
    /// </summary>
    public class RestSurveyService : RestSkinService, ISurveyService
    {
        /// <summary>
        /// The principal goes straight to the base constructor; every command below reads UserId
        /// from Principal.Identity, and several also read AccountId.
        /// </summary>
        public RestSurveyService(Principal principal)
            : base(principal)
        {
        }

        /// <summary>
        /// Loads one saved survey record with all its answers. survey.Mapping names the elements
        /// that hold each answer's category, order, question text and type, and supplies the
        /// AdditionalQuestions template; every Record child becomes one SurveyAnswer, and all
        /// answers share the ParentId taken from ModuleData/ParentKV.
        /// </summary>
        public async Task<SurveyRecord> GetSurveyAnswersAsync(int recordId, Survey survey, CancellationToken cancellationToken)
        {
            // The order is user, survey, record: for user 7, survey 12 and record 300 the command
            // is GetExistingSurveyDataII/7/12/300.
            var commandString = String.Format("GetExistingSurveyDataII/{0}/{1}/{2}", Principal.Identity.UserId,
                                              survey.Id, recordId);
            commandString.LogEndPoint();

            // The response is disposed when the block ends, but ValidateResponseAsync has already
            // produced the XML as a string, so all parsing below works on that string.
            using (var response = await Client.ControlledGetAsync(commandString, cancellationToken))
            {
                var xml = await ValidateResponseAsync(response);
                // XElement.Parse throws XmlException on malformed text; unlike
                // GetSurveyRecordsAsync, no '&' escaping is done before parsing.
                var data = XElement.Parse(xml);

                // ParentKV is split on the middle dot '·' and only the second part is used, as the
                // ParentId of every answer: for "Site·42" the parent id is 42.
                var parent = data.Element("ModuleData").GetElementValue("ParentKV").Split('·');
                // A value without '·', including an empty one, splits into a single part, so this
                // guard throws RestServiceException with the request URI before parent[1] could be
                // read.
                if (parent.Length == 1)
                {
                    throw new RestServiceException("Unexpected parent format.", response.RequestMessage.RequestUri.OriginalString);
                }

                // Every Select in this initializer ends with ToList, so all parse errors below are
                // thrown from this call while the method runs, not later when a caller enumerates
                // the answers.
                return new SurveyRecord
                {
                    Answers = data.Elements("Record").Select(record =>
                    {
                        // Int32.Parse throws on a non-numeric systemid and fails the whole call;
                        // the same id is also used as the Id of the answer's SurveyQuestion.
                        var id = Int32.Parse(record.GetElementValue("systemid"));
                        DateTime updatedDate;
                        // Unlike addeddate, updateddate may be absent or unreadable: when TryParse
                        // fails, updatedDate keeps DateTime.MinValue. With the invariant culture
                        // the text must follow invariant formats, such as month/day/year.
                        DateTime.TryParse(record.GetElementValue("updateddate"), CultureInfo.InvariantCulture,
                                          DateTimeStyles.None, out updatedDate);
                        int updatedUser;
                        // Likewise a missing or non-numeric updateduser leaves LastUpdatedBy at 0.
                        Int32.TryParse(record.GetElementValue("updateduser"), out updatedUser);
                        // Related is optional at this point: with no Related element both
                        // relatedFields and root are null, the second substitution loop then
                        // throws inside the try, and AdditionalQuestions ends up empty.
                        var relatedElement = record.Element("Related");
                        var relatedFields = relatedElement?.Element("fields");
                        var root = relatedElement?.GetElementValue("root");
                        // Stays empty unless both substitution loops finish, because addq is
                        // copied here only after the second loop; a failure part-way through
                        // discards any partial substitution.
                        var additionalQuestion = "";
                        // The empty catch swallows any exception from both loops, so a bad
                        // template or related-field name never fails the answer; it only leaves
                        // AdditionalQuestions as an empty string.
                        try
                        {
                            // If Mapping is null, addq is null and the first Replace on a record
                            // child throws, which the catch turns into an empty result.
                            var addq = survey.Mapping?["AdditionalQuestions"];
                            // hasAddedAValue decides whether the current child is substituted; it
                            // is cleared after a child whose name ends in refff, so the child
                            // straight after it is skipped, and that skip sets the flag again.
                            var hasAddedAValue = true;
                            // Trace with root R and children a=1, brefff=X, c=Y, d=Z: a replaces
                            // ¦|R|a¦ with 1; brefff becomes b, replaces ¦|R|b¦ with X and clears
                            // the flag; c is skipped and sets the flag; d replaces ¦|R|d¦ with Z.
                            // Every direct child takes part, including systemid and the date
                            // elements.
                            foreach (var field in record.Elements()) {
                                if (hasAddedAValue)
                                {
                                    var fieldString = field.Name.ToString();
                                    // Replace removes every occurrence of refff in the name, not
                                    // only the suffix, so a name like xrefffrefff becomes x.
                                    if (fieldString.EndsWith("refff")) {
                                        fieldString = fieldString.Replace("refff", "");
                                        hasAddedAValue = false;
                                    }
                                    // These tokens have an empty first segment, ¦|root|name¦; a
                                    // token not in the template leaves addq unchanged. field.Value
                                    // is the child's whole text content, including text in its
                                    // descendants.
                                    addq = addq.Replace("¦|" + root + "|" + fieldString + "¦", field.Value);
                                } else 
                                {
                                    hasAddedAValue = true;
                                }
                            }
                            // Each child of Related/fields fills a token whose first segment is
                            // taken from the child's own name.
                            foreach (var field in relatedFields.Elements()) {
                                // The name is split on "000": for abc000def the base is abc and
                                // the field id def. A name without "000" has no second part, so
                                // the [1] index throws and AdditionalQuestions becomes empty; with
                                // a second "000", the text after it is ignored.
                                var baseString = field.Name.ToString().Split(new string[]{"000"},
                                                                 StringSplitOptions.None)[0];
                                var fieldId = field.Name.ToString().Split(new string[]{"000"},
                                                                 StringSplitOptions.None)[1];
                                // For root R and a child abc000def with value V, every ¦abc|R|def¦
                                // in the template becomes V.
                                addq = addq.Replace("¦" + baseString + "|" + root + "|" + fieldId + "¦",
                                                    field.Value);
                            }
                            additionalQuestion = addq;
                        }
                        catch
                        {
                        }

                        // addeddate, addeduser and parentid use Parse, not TryParse, so an
                        // unreadable value throws and fails the whole call. FieldData and
                        // SecondaryFieldData are null when DetailData or SubItems is absent,
                        // ToDictionary throws on duplicate child names, and Order falls back to 0
                        // through ToInt.
                        return new SurveyAnswer
                            {
                                AddDate = DateTime.Parse(record.GetElementValue("addeddate"),
                                                         CultureInfo.InvariantCulture),
                                AddedBy = Int32.Parse(record.GetElementValue("addeduser")),
                                FieldData = record.Element("DetailData")?.Elements().ToDictionary(field => field.Name.LocalName, field => field.Value),
                                Id = id,
                                LastUpdateDate = updatedDate,
                                LastUpdatedBy = updatedUser,
                                OriginalQuestionId = Int32.Parse(record.GetElementValue("parentid")),
                                ParentId = Int32.Parse(parent[1]),
                                Question = new SurveyQuestion
                                    {
                                        Category =
                                            record.GetElementValue(survey.Mapping?["Category"], false),
                                        Id = id,
                                        Order =
                                            ToInt(record.GetElementValue(survey.Mapping?["Order"])),
                                        Question =
                                            record.GetElementValue(survey.Mapping?["Question"]),
                                        AdditionalQuestions =
                                            additionalQuestion,
                                        Type = record.GetElementValue(survey.Mapping?["Type"], false)
                                    },
                                SecondaryFieldData =
                                    record.Element("SubItems")?.Elements("Item").Select(item =>
                                        new SurveySecondaryValueSet
                                        {
                                            Id = Int32.Parse(item.GetElementValue("systemid")),
                                            ValueDictionary =
                                                item.Element("DetailData")?
                                                    .Elements()
                                                    .ToDictionary(field => field.Name.LocalName,
                                                                  field => field.Value)
                                        }).ToList()
                            };
                    }).ToList(),
                    ModuleFieldValues = data.Element("PrimaryModuleEditData")?.Element("Record")?.Elements().ToDictionary(field => field.Name.LocalName, field => field.Value),
                    RelatedDocuments = new RelatedDocuments
                        {
                            DocumentModules = data.Element("DocumentRelated")?.Elements().Select(DocumentModule.From).ToList(),
                            XMLDocModules = data.Element("DocumentRelated")?.ToString()
                        }
                };
            }
        }

        /// <summary>
        /// Lists the parents available for a skin; the HTTP call and validation happen here and the
        /// mapping in GetSurveyParents.
        /// </summary>
        public async Task<IList<SurveyParent>> GetSurveyParentsAsync(int skinId, CancellationToken cancellationToken)
        {
            // The order is account, skin, user: for account 3, skin 9 and user 7 the command is
            // GetParents/3/9/7.
            var commandString = String.Format("GetParents/{0}/{1}/{2}", Principal.Identity.AccountId, skinId,
                          Principal.Identity.UserId);
            commandString.LogEndPoint();

            using (var response = await Client.ControlledGetAsync(commandString, cancellationToken))
            {
                var xml = await ValidateResponseAsync(response);
                // Passes the validated text to the synchronous parser, which is public and can
                // also be given XML obtained elsewhere.
                return GetSurveyParents(xml);
            }
        }

        /// <summary>
        /// Maps each KV child of the root to a SurveyParent from its systemid and keyname; other
        /// children are ignored, XML with no KV element gives an empty list, and a non-numeric
        /// systemid throws.
        /// </summary>
        public List<SurveyParent> GetSurveyParents(string xml)
        {
            var data = XElement.Parse(xml);
            return data.Elements("KV").Select(parent =>
                                              new SurveyParent
                                                  {
                                                      Id = Int32.Parse(parent.GetElementValue("systemid")),
                                                      Name = parent.GetElementValue("keyname")
                                                  }).ToList();
        }

        /// <summary>
        /// Loads the questions of one parent under a skin, each with its category, order, text,
        /// type and AdditionalQuestions template.
        /// </summary>
        public async Task<IList<SurveyQuestion>> GetSurveyQuestionsAsync(int skinId, int parentId, CancellationToken cancellationToken)
        {
            // The order is account, skin, user, parent, so for account 3, skin 9, user 7 and
            // parent 42 the command is GetQuestions/3/9/7/42.
            var commandString = String.Format("GetQuestions/{0}/{1}/{2}/{3}", Principal.Identity.AccountId, skinId,
                          Principal.Identity.UserId, parentId);
            commandString.LogEndPoint();

            using (var response = await Client.ControlledGetAsync(commandString, cancellationToken))
            {
                var xml = await ValidateResponseAsync(response);
                var data = XElement.Parse(xml);

                // Only QuestionData children are read; Order falls back to 0 through ToInt while a
                // non-numeric systemid throws. In addq every occurrence of aellt; is replaced by
                // <.
                return data.Elements("QuestionData").Select(question =>
                                                            new SurveyQuestion
                                                                {
                                                                    Category = question.GetElementValue("category"),
                                                                    Id = Int32.Parse(question.GetElementValue("systemid")),
                                                                    Order = ToInt(question.GetElementValue("order")),
                                                                    Question = question.GetElementValue("question"),
                                                                    Type = question.GetElementValue("type", false),
                                                                    AdditionalQuestions = question.GetElementValue("addq").Replace("aellt;", "<")
                                                                }).ToList();
            }
        }

        /// <summary>
        /// Returns the record kind, read from the root FieldType element, together with the id,
        /// name and eguid of every KV record under a parent.
        /// </summary>
        public async Task<Tuple<SurveyRecordType, IList<SurveyRecordPrimitives>>> GetSurveyRecordsAsync(int skinId, int parentId, CancellationToken cancellationToken)
        {
            // Same argument order as GetQuestions: account, skin, user, parent.
            var commandString = String.Format("GetRecordIdsFromParent/{0}/{1}/{2}/{3}", Principal.Identity.AccountId, skinId,
                          Principal.Identity.UserId, parentId);

            using (var response = await Client.ControlledGetAsync(commandString, cancellationToken))
            {
                var xml = await ValidateResponseAsync(response);

                // Every '&' is escaped before parsing, including any that already begin an entity.
                // An existing "&amp;" would therefore read back as the literal text "&amp;".
                var data = XElement.Parse(xml.Replace("&","&amp;"));
                // SkinHelper.ToSurveyRecordType converts the FieldType text; each KV gives a
                // SurveyRecordPrimitives, and this is the only reader in this class that sets
                // Eguid, which SaveSurveyAnswerAsync writes back as the eguid element.
                return new Tuple<SurveyRecordType, IList<SurveyRecordPrimitives>>(SkinHelper.ToSurveyRecordType(data.GetElementValue("FieldType")),data.Elements("KV").Select(parent =>
                                                                                            new SurveyRecordPrimitives
                                                                                                {
                                                                                                    Id =
                                                                                                        Int32.Parse(
                                                                                                            parent.
                                                                                                                GetElementValue(
                                                                                                                    "systemid")),
                                                                                                    Name =
                                                                                                        parent.GetElementValue
                                                                                                        ("keyname"),
                                                                                                    Eguid = parent.GetElementValue("eguid")
                                                                                                }).ToList());
            }
        }

        /// <summary>
        /// Loads every survey record attached to a report; the XML is parsed by
        /// GetReportSurveyRecord.
        /// </summary>
        public async Task<IList<SurveyObject>> GetReportSurveyRecordAsync(Skin skin, int reportId, CancellationToken cancellationToken)
        {
            // The order is user, skin, report: for user 7, skin 9 and report 5 the command is
            // GetReportSurveyData/7/9/5.
            var commandString = String.Format("GetReportSurveyData/{0}/{1}/{2}", Principal.Identity.UserId, skin.Id, reportId);
            commandString.LogEndPoint();

            using (var response = await Client.ControlledGetAsync(commandString, cancellationToken))
            {
                var xml = await ValidateResponseAsync(response);
                // Passes the validated text to the public synchronous parser together with the
                // skin, whose type decides whether questions are read.
                return GetReportSurveyRecord(skin, xml);
            }
        }

        /// <summary>
        /// Builds one SurveyObject per ThisSurveyRecord child, in document order. Each holds the
        /// record's sid, its answers parsed as in GetSurveyAnswersAsync but from a SurveyAnswers
        /// element, its question list for every skin type except BasicSurvey, and its record list
        /// from SurveyRecords/KVs; no ThisSurveyRecord child gives an empty list.
        /// </summary>
        public List<SurveyObject> GetReportSurveyRecord(Skin skin, string xml)
        {
            // The skin is used as a Survey for its Mapping, which names each answer's question
            // elements and holds the AdditionalQuestions template, while skin.Type still decides
            // below whether questions are read.
            var survey = (Survey) skin;
            var surveyObjects = new List<SurveyObject>();
            var data = XElement.Parse(xml);
            foreach (var root in data.Elements("ThisSurveyRecord"))
            {
                // Unlike GetSurveyAnswersAsync, a one-part ParentKV is not rejected up front:
                // parent[1] throws IndexOutOfRangeException when the first answer is built, and a
                // record without Record children never reads it.
                var parent = root.Element("SurveyAnswers").Element("ModuleData").GetElementValue("ParentKV").Split('·');
                var newSurveyObject = new SurveyObject
                                          {
                                              sid = Int32.Parse(root.GetElementValue("systemid")),
                                              SurveyAnswers = new SurveyRecord
                                                                  {
                                                                      Answers = root.Element("SurveyAnswers")
                                                                          .Elements("Record")
                                                                          .Select(record =>
                                                                          {
                                                                              // Same per-answer rules as GetSurveyAnswersAsync:
                                                                              // systemid must be numeric, and an unreadable
                                                                              // updateddate or updateduser leaves
                                                                              // DateTime.MinValue or 0.
                                                                              var id = Int32.Parse(record.GetElementValue("systemid"));
                                                                              DateTime updateDate;
                                                                              DateTime.TryParse(record.GetElementValue("updateddate"),
                                                                                                CultureInfo.InvariantCulture,
                                                                                                DateTimeStyles.None, out updateDate);
                                                                              int updateUser;
                                                                              Int32.TryParse(record.GetElementValue("updateduser"), out updateUser);
                                                                              var additionalQuestion = "";
                                                                              try
                                                                              {
                                                                                  // Related is read without a null check, so a record
                                                                                  // without Related throws at rel.Element inside the
                                                                                  // try and gets an empty AdditionalQuestions, the
                                                                                  // same outcome as in GetSurveyAnswersAsync.
                                                                                  var rel = record.Element("Related");
                                                                                  var relFields = rel.Element("fields");
                                                                                  var relatedRoot = rel.GetElementValue("root");
                                                                                  var addq = survey.Mapping?["AdditionalQuestions"];
                                                                                  var hasAddedAValue = true;
                                                                                  // Substitution matches GetSurveyAnswersAsync: a
                                                                                  // child whose name ends in refff fills the token for
                                                                                  // its stripped name, and the child after it is
                                                                                  // skipped.
                                                                                  foreach (var field in record.Elements()) {
                                                                                      if (hasAddedAValue)
                                                                                      {
                                                                                          var fieldString = field.Name.ToString();
                                                                                          if (fieldString.EndsWith("refff")) {
                                                                                              fieldString = fieldString.Replace("refff", "");
                                                                                              hasAddedAValue = false;
                                                                                          }
                                                                                          addq = addq.Replace("¦|" + relatedRoot + "|" + fieldString + "¦", field.Value);
                                                                                      } else 
                                                                                      {
                                                                                          hasAddedAValue = true;
                                                                                      }
                                                                                  }
                                                                                  // Related/fields children named base000id fill
                                                                                  // ¦base|root|id¦ tokens; a name without 000 throws
                                                                                  // and empties the result.
                                                                                  foreach (var field in relFields.Elements()) {
                                                                                      var baseString = field.Name.ToString().Split(
                                                                                                      new string[] {"000"}, StringSplitOptions.None)[0];
                                                                                      var fieldId = field.Name.ToString().Split(new string[]{"000"},
                                                                                                                       StringSplitOptions.None)[1];
                                                                                      addq =
                                                                                          addq.Replace(
                                                                                              "¦" + baseString + "|" + relatedRoot + "|" + fieldId + "¦",
                                                                                              field.Value
                                                                                              );
                                                                                  }
                                                                                  additionalQuestion = addq;
                                                                              }
                                                                              catch
                                                                              {
                                                                              }

                                                                              // Built as in GetSurveyAnswersAsync: addeddate,
                                                                              // addeduser and parentid must parse or the whole
                                                                              // report fails, and ParentId is the same for every
                                                                              // answer of this record.
                                                                              return new SurveyAnswer
                                                                                         {
                                                                                             AddDate =
                                                                                                 DateTime.Parse(
                                                                                                     record.GetElementValue("addeddate"),
                                                                                                     CultureInfo
                                                                                                         .InvariantCulture),
                                                                                             AddedBy =
                                                                                                 Int32.Parse(
                                                                                                     record.GetElementValue(
                                                                                                         "addeduser")),
                                                                                             FieldData =
                                                                                                 record.Element("DetailData")?
                                                                                                     .Elements()
                                                                                                     .ToDictionary(
                                                                                                         field =>
                                                                                                         field.Name.
                                                                                                             LocalName,
                                                                                                         field =>
                                                                                                         field.Value),
                                                                                             Id = id,
                                                                                             LastUpdateDate =
                                                                                                 updateDate,
                                                                                             LastUpdatedBy =
                                                                                                 updateUser,
                                                                                             OriginalQuestionId =
                                                                                                 Int32.Parse(
                                                                                                     record.GetElementValue(
                                                                                                         "parentid"
                                                                                                         )),
                                                                                             ParentId =
                                                                                                 Int32.Parse(parent[1]),
                                                                                             Question =
                                                                                                 new SurveyQuestion
                                                                                                     {
                                                                                                         Category =
                                                                                                             record.
                                                                                                             GetElementValue
                                                                                                             (survey.Mapping?[
                                                                                                              "Category"],false),
                                                                                                         Id = id,
                                                                                                         Order =
                                                                                                             ToInt(record
                                                                                                             .
                                                                                                             GetElementValue(survey.Mapping?["Order"])),
                                                                                                         Question =
                                                                                                             record
                                                                                                             .
                                                                                                             GetElementValue(survey.Mapping?["Question"]),
                                                                                                         AdditionalQuestions =
                                                                                                             additionalQuestion,

                                                                                                         Type =
                                                                                                             record.
                                                                                                             GetElementValue(survey.Mapping?[
                                                                                                              "Type"],false)
                                                                                                     },
                                                                                             SecondaryFieldData =
                                                                                                 record.Element("SubItems")?.
                                                                                                     Elements("Item")
                                                                                                     .Select(
                                                                                                         item =>
                                                                                                         new
                                                                                                             SurveySecondaryValueSet
                                                                                                             {
                                                                                                                 Id =
                                                                                                                     Int32.Parse(
                                                                                                                         item.GetElementValue(
                                                                                                                             "systemid")),
                                                                                                                 ValueDictionary =
                                                                                                                     item.
                                                                                                                         Element(
                                                                                                                             "DetailData")?
                                                                                                                         .Elements
                                                                                                                         ().
                                                                                                                         ToDictionary
                                                                                                                         (field
                                                                                                                          =>
                                                                                                                          field.Name.LocalName,
                                                                                                                          field
                                                                                                                              =>
                                                                                                                              field.Value
                                                                                                                          )

                                                                                                             }).ToList()
                                                                                         };
                                                                          }).ToList(),
                                                                      ModuleFieldValues =
                                                                          root.Element("SurveyAnswers")?
                                                                              .Element("PrimaryModuleEditData")?.Element(
                                                                                  "Record")?.Elements().ToDictionary(
                                                                                      field => field.Name.LocalName,
                                                                                      field => field.Value),
                                                                      RelatedDocuments =
                                                                          new RelatedDocuments
                                                                              {
                                                                                  DocumentModules =
                                                                                      root.Element("SurveyAnswers")
                                                                                          .Element("DocumentRelated")?
                                                                                          .Elements()
                                                                                          .Select(DocumentModule.From)
                                                                                          .ToList(),
                                                                                  XMLDocModules =
                                                                                      root.Element("SurveyAnswers")
                                                                                          .Element("DocumentRelated")?
                                                                                          .ToString()
                                                                              }
                                                                  },
                                              SurveyQuestions = null
                                          };
                // For BasicSurvey skins SurveyQuestions stays null; every other skin type gets its
                // question list from this record's SurveyQuestions element.
                if (skin.Type != SkinType.BasicSurvey)
                {
                    // Both SurveyQuestions and Questions must exist here, since Element on a null
                    // result throws NullReferenceException and fails the whole report.
                    var questions = root.Element("SurveyQuestions").Element("Questions");
                    // Only Category, Id, Order and Question are read for these questions; Type and
                    // AdditionalQuestions are left unset, unlike in GetSurveyQuestionsAsync.
                    newSurveyObject.SurveyQuestions = questions.Elements("QuestionData").Select(question =>
                                                                                                new SurveyQuestion
                                                                                                    {
                                                                                                        Category =
                                                                                                            question.
                                                                                                            GetElementValue(
                                                                                                                "category"),
                                                                                                        Id =
                                                                                                            Int32.Parse(
                                                                                                                question.
                                                                                                                    GetElementValue(
                                                                                                                        "systemid")),
                                                                                                        Order =
                                                                                                            ToInt(question.
                                                                                                            GetElementValue(
                                                                                                                "order")),
                                                                                                        Question =
                                                                                                            question.
                                                                                                            GetElementValue(
                                                                                                                "question")
                                                                                                    }).ToList();
                }
                // SurveyRecords is required for every record, since a missing one throws at the
                // second Element call; its KV list is read like GetSurveyRecordsAsync except that
                // Eguid is not read.
                var sr = root.Element("SurveyRecords").Element("KVs");
                newSurveyObject.SurveyRecords =
                    new Tuple<SurveyRecordType, IList<SurveyRecordPrimitives>>(
                        SkinHelper.ToSurveyRecordType(sr.GetElementValue("FieldType")), 
                        sr.Elements("KV").Select(p =>
                                                 new SurveyRecordPrimitives
                                                     {
                                                         Id = Int32.Parse(p.GetElementValue("systemid")),
                                                         Name = p.GetElementValue("keyname")
                                                     }).ToList());
                surveyObjects.Add(newSurveyObject);

            }

            return surveyObjects;
        }

        /// <summary>
        /// Builds the answer XML, queues it through the JSON api/data endpoint, then asks the
        /// server to process it. Returns (queueId, server record id, the answers' server ids,
        /// log sids "corpId,indId"), or null when the server did not store the record.
        /// </summary>
        public async Task<Tuple<int, int, string, string>> SaveSurveyAnswerAsync(string parentName, SurveyRecordPrimitives record, 
            Survey survey, SurveyRecord surveyRecord, string logInfo, CancellationToken cancellationToken)
        {
            // ModKV holds the record's name when record.Id is 0 and its id otherwise, and
            // IsExisting is 0 or 1 to match. FromSkinType throws for an unmapped skin type before
            // anything is sent, and logInfo must be one well-formed XML element or XElement.Parse
            // throws.
            var queueXml = new XElement("RecordData",
                            new XElement("UserID", Principal.Identity.UserId),
                            new XElement("AccountID", Principal.Identity.AccountId),
                            new XElement("TabRecID", DateTime.Now.ToDcGuid()),
                            new XElement("SkinType", FromSkinType(survey.Type)),
                            new XElement("SurveyID", survey.Id),
                            new XElement("SurveyModID", survey.ModuleId),
                            new XElement("ParentModKV", parentName),
                            new XElement("ModKV", record.Id == 0 ? record.Name : record.Id.ToString()),
                            new XElement("eguid", record.Eguid),
                            new XElement("IsExisting", record.Id == 0 ? 0 : 1),
                            new XElement("_logInfo", XElement.Parse(logInfo))
                );

            // Each answer becomes one Question element, in answer order, after the header
            // elements.
            foreach (var answer in surveyRecord.Answers)
            {
                // An answer not yet stored has Id 0, so the question's id is sent in its place: an
                // answer with Id 0 on question 55 is sent with systemid 55.
                var question = new XElement("Question",
                                            new XElement("systemid",
                                                         answer.Id == 0 ? answer.Question.Id : answer.Id));

                // For parsed answers FieldData is null when the record had no DetailData element;
                // the question is then sent without fields.
                foreach (var field in (answer.FieldData ?? new Dictionary<string, string>()))
                {
                    // Field keys become element names, so each key must be a valid XML name or the
                    // XElement constructor throws; owner, reference and relationship values are
                    // reduced to their ids by FormatFieldValue.
                    question.Add(new XElement(field.Key, FormatFieldValue(field, survey.Fields)));
                }

                // Secondary sets are sent only when the survey shows secondary fields. A set without
                // DetailData has a null ValueDictionary and is sent without fields.
                if (survey.ShowSecondaryFields && answer.SecondaryFieldData != null)
                {
                    // All sets go into one subitems element, each as an item holding its systemid
                    // followed by its formatted fields.
                    var subitems = new XElement("subitems");
                    foreach (var secondarySet in answer.SecondaryFieldData)
                    {
                        var item = new XElement("item", new XElement("systemid", secondarySet.Id));
                        foreach (var field in secondarySet.ValueDictionary ?? new Dictionary<string, string>())
                        {
                            // Secondary values are matched against survey.SecondaryFields rather
                            // than survey.Fields.
                            item.Add(new XElement(field.Key, FormatFieldValue(field, survey.SecondaryFields)));
                        }
                        subitems.Add(item);
                    }
                    question.Add(subitems);
                }

                queueXml.Add(question);
            }
            // ModuleFieldValues is always added, even when empty, so the payload always ends with
            // this element after the questions.
            var fieldValues = 
                new XElement("ModuleFieldValues");
            if (surveyRecord.ModuleFieldValues != null)
            {
                foreach (var kv in surveyRecord.ModuleFieldValues)
                {
                    fieldValues.Add(new XElement(kv.Key, kv.Value));
                }
            }
            queueXml.Add(fieldValues);

            // The queue entry carries the payload as compact XML text in XData. DateComplete is
            // parsed from a fixed string whose day and month are equal, so the culture's day/month
            // order does not change the value.
            var logger = new MobileDataLogger
            {
                SystemId = 0,
                Account = Principal.Identity.AccountId,
                PortalUserId = 0,
                UserId = Principal.Identity.UserId,
                RecId = DateTime.Now.ToDcGuid(),
                XData = queueXml.ToString(SaveOptions.DisableFormatting),
                AddedDate = DateTime.Now,
                DateComplete = DateTime.Parse("1/1/1900"),
                ModuleId = 0,
                FinalRecId = 0
            };

            // These headers live on clientCore's DefaultRequestHeaders, so they apply to every
            // later request made through the same client, not only to this post.
            clientCore.DefaultRequestHeaders.Accept.Clear();
            clientCore.DefaultRequestHeaders.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            // PostAsJsonAsync serialises the logger to JSON and posts it to the relative path
            // api/data.
            using (var response = await clientCore.PostAsJsonAsync("api/data", logger))
            {
                // A non-success status throws HttpRequestException here, before any queue id is
                // read or ProcessSurveyAsync is called.
                response.EnsureSuccessStatusCode();
                using (response.Content)
                {
                    // The body is read back as a MobileDataLogger; its SystemId, sent as 0, is
                    // taken as the queue id that ProcessSurveyAsync processes and that the result
                    // returns first.
                    var queueId = (await response.Content.ReadAsAsync<MobileDataLogger>()).SystemId;
                    // Processing starts only after the queue post has succeeded; its string result
                    // decides between a tuple and null below.
                    var stored = await ProcessSurveyAsync(queueId, cancellationToken);
                    // An empty string means ProcessSurveyAsync got no stored record, and the
                    // caller gets null rather than a tuple.
                    if (stored != "")
                    {
                        // The stored record's reply from ProcessSurvey3 is expected as
                        // "recordId|sids:answerIds". For "12|3,12:40,41" the result is (queueId,
                        // 12, "40,41", "3,12"). Without a ':' or '|', indexing [1] throws, and
                        // a non-numeric first part makes int.Parse throw.
                        return new Tuple<int, int, string, string>(queueId, int.Parse(stored.Split(':')[0].Split('|')[0]), stored.Split(':')[1], stored.Split(':')[0].Split('|')[1]);
                    }
                    else
                        return null;
                }
            }
        }

        /// <summary>
        /// Converts one field value for the payload; the first non-null FieldInfo whose Id equals
        /// the key decides. Owner, Reference and Relationship values are parsed with their item
        /// types and replaced by the item's Id as text; any other type, or a key with no FieldInfo,
        /// sends the value unchanged. fields must not be null, since Where throws
        /// ArgumentNullException on a null source.
        /// </summary>
        private string FormatFieldValue(KeyValuePair<string, string> field, IEnumerable<FieldInfo> fields)
        {
            // Null entries are skipped, and when two entries share an id the first one wins.
            var value = fields.Where(p => p != null).ToArray().FirstOrDefault(p => p.Id == field.Key);
            if (value == null) return field.Value;

            // For a key whose FieldInfo has type Reference, the value is handed to
            // ReferenceItem.Parse and only the parsed item's Id is sent; a value that Parse cannot
            // read makes the whole save throw.
            switch (value.Type)
            {
                case FieldType.Owner:
                    return OwnerItem.Parse(field.Value).Id.ToString();
                case FieldType.Reference:
                    return ReferenceItem.Parse(field.Value).Id.ToString();
                case FieldType.Relationship:
                    return RelationshipItem.Parse(field.Value, false).Id.ToString();
                default:
                    return field.Value;
            }
        }

        /// <summary>
        /// Maps five skin types to the text written into the SkinType element; BasicSurvey is
        /// written as Survey and Mobapp as MobileApp. Any other value throws, so
        /// SaveSurveyAnswerAsync fails before posting.
        /// </summary>
        private static string FromSkinType(SkinType value)
        {
            switch (value)
            {
                case SkinType.Mobapp:
                    return "MobileApp";
                case SkinType.BasicSurvey:
                    return "Survey";
                case SkinType.ConnectedSurvey:
                    return "ConnectedSurvey";
                case SkinType.MatrixSurvey:
                    return "MatrixSurvey";
                case SkinType.MassClose:
                    return "MassClose";
                // For a value outside the enum Enum.GetName returns null, so the message ends
                // right after the colon.
                default:
                    throw new Exception("Invalid skin type: " + Enum.GetName(typeof(SkinType), value));
            }
        }

        /// <summary>
        /// Lenient parse used for question order: null, empty, non-numeric and out-of-range text
        /// such as 2147483648 all give 0, the same as the text "0".
        /// </summary>
        private static int ToInt(string value)
        {
            int parsedValue;
            // int.TryParse allows surrounding whitespace and a leading sign, so " 7" gives 7 and
            // "-3" gives -3.
            return int.TryParse(value, out parsedValue)
                       ? parsedValue
                       : 0;
        }
    }
}
