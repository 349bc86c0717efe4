/*
 * Builds the dashboard model of one app from its sqlite database by running a series of queries
 * filtered by app id on one connection and assembling the rows into object graphs. Child rows
 * (report filters, survey questions, and module, secondary and skin fields) are first grouped into
 * dictionaries keyed by report or skin id, and survey extras into a list. The report and skin
 * loops then attach these by id, which is why those queries run first. Skins become plain skins or
 * surveys depending on their stored type, and surveys also take their settings from the matching
 * extras row. The app row is read last and receives the gauges, summaries, reports and skins,
 * while a second method collects the distinct values a field takes in a report's stored record
 * set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using System.Threading.Tasks;
using Obbevan.eApp.DTO;
using Obbevan.eApp.Entities;
using Newtonsoft.Json;
using System.Threading;

namespace Obbevan.eApp.Services.Sql
{
    /// <summary>
    /// Provides app and sessin services directly from an sqlite database
    /// </summary>
    public partial class SqlAppProvider : SqlDataProvider, IAppProvider, IAppService
    {

        /// <summary>
        /// Gets the app, including skins and reports, from the database asynchronously
        /// </summary>
        /// <returns></returns>
        public async Task<App> GetAppDashboardAsync(int appId, CancellationToken cancellationToken)
        {
            // The connection is disposed when the block ends, including on the early return inside
            // the app loop, so every query below runs before that return.
            using (SQLiteConnection conn = await this.Database.Connect())
            {
                // Each map below groups child rows under their owner's id; the lists stored in
                // them are later assigned by reference to reports and skins, not copied.
                Dictionary<int, IList<FieldInfo>> skinfieldmap = new Dictionary<int, IList<FieldInfo>>();
                List<GaugeInfo> gauges = new List<GaugeInfo>();
                Dictionary<int, IList<FieldInfo>> skinsecondaryfieldmap = new Dictionary<int, IList<FieldInfo>>();
                Dictionary<int, IList<FieldInfo>> skinmodulefieldmap = new Dictionary<int, IList<FieldInfo>>();
                Dictionary<int, IList<SurveyQuestion>> skinquestionmap = new Dictionary<int, IList<SurveyQuestion>>();
                // Survey extras stay a flat list and are matched to skins by id with
                // SingleOrDefault in the skin loop.
                List<Survey> surveyinfo = new List<Survey>();
                Dictionary<int, IList<ReportFilter>> reportfiltermap = new Dictionary<int, IList<ReportFilter>>();
                List<Report> reports = new List<Report>();
                // Reports, skins, gauges and summaries are collected first and only placed on the
                // App object once the app row is read.
                List<Skin> skins = new List<Skin>();
                List<Summary> summaries = new List<Summary>();

                // select the reportfilters and map them by reportid
                foreach (ReportFilterDTO reportfilter in conn.Query<ReportFilterDTO>(SelectReportFiltersForAppCommand, appId))
                {
                    // The stored integer data type is cast to the enum without a range check, so
                    // an unknown number yields an enum value with no named member rather than an
                    // error.
                    ReportFilter filter = new ReportFilter()
                    {
                        Name = reportfilter.Name,
                        Type = (ReportColumnDataType)reportfilter.DataType
                    };

                    // The first filter for a report creates its list and later ones append to it,
                    // e.g. filter rows for reports 5, 5 and 7 give 5 with two filters and 7 with
                    // one.
                    if (reportfiltermap.ContainsKey(reportfilter.ReportId))
                    {
                        reportfiltermap[reportfilter.ReportId].Add(filter);
                    }
                    else
                    {
                        reportfiltermap.Add(reportfilter.ReportId, new List<ReportFilter>() { filter });
                    }
                }

                // select the reports and include the filters
                foreach (ReportDTO report in conn.Query<ReportDTO>(SelectReportsForAppCommand, appId))
                {
                    // Reports with no filter rows get an empty list rather than null, so Filters
                    // can be enumerated without a null check.
                    reports.Add(new Report
                    {
                        SkinAction = (SkinAction)report.SkinAction,
                        Id = report.Id,
                        Filters = reportfiltermap.ContainsKey(report.Id) == false ? new List<ReportFilter>() : reportfiltermap[report.Id],
                        SkinFieldId = report.SkinFieldId,
                        SkinId = report.SkinId,
                        Title = report.Title
                        ,MassCloseSkinId = report.MassCloseSkinId
                    });
                }

                // select the survey questions and sort them
                foreach (SurveyQuestionDTO questionDto in conn.Query<SurveyQuestionDTO>(SelectSurveyQuestionsForAppCommand, appId))
                {
                    string additionalquestion = questionDto.AdditionalQuestion;
                    // A non-empty additional question is prefixed with a fixed marker string; an
                    // empty one is kept as it is.
                    if (additionalquestion != "")
                    {
                        additionalquestion = "thiswillbereplaced.text" + additionalquestion;
                    }
                    string defaultanswer = "";
                    
                    // Any exception while reading the default answer is swallowed and the question
                    // keeps the empty default set above.
                    try
                    {
                        defaultanswer = questionDto.AnswerDefault;
                    }
                    catch { }
                    // Order is carried over as data, and the list for each skin keeps the row
                    // order the query returns.
                    SurveyQuestion question = new SurveyQuestion()
                    {
                        Category = questionDto.Category,
                        Id = questionDto.Id,
                        AnswerDefault = defaultanswer,
                        Order = questionDto.Order,
                        Question = questionDto.Question,                        
                        AdditionalQuestions = additionalquestion,
                        Type = questionDto.Type
                    };

                    // if we already have a skin id, add it to the survey info question list
                    if (skinquestionmap.ContainsKey(questionDto.SkinId))
                    {
                        // Questions are grouped by skin id the same way filters are grouped by
                        // report, for attachment to survey skins later.
                        skinquestionmap[questionDto.SkinId].Add(question);
                    }
                    // otherwise create a nrw instance
                    else
                    {
                        skinquestionmap.Add(questionDto.SkinId, new List<SurveyQuestion>() { question });
                    }
                }

                // get the modulefields
                foreach (FieldDTO fielddto in conn.Query<FieldDTO>(SelectSurveyModuleFieldsCommand, appId))
                {
                    // The integer flags become booleans by comparing with 1, so any other stored
                    // value, such as 2, reads as false; Items is comma-separated, e.g. "Red,Blue"
                    // becomes two items, and null stays null.
                    FieldInfo fieldinfo = new FieldInfo()
                    {
                        Id = fielddto.Id,
                        Increment = fielddto.Increment == 1,
                        IsScannable = fielddto.IsScannable == 1,
                        Items = fielddto.Items == null ? null : fielddto.Items.Split(','),
                        Label = fielddto.Label,
                        Required = fielddto.Required == 1,
                        Retain = fielddto.Retain == 1,
                        AllowDuplicates = fielddto.AllowDuplicates == 1,
                        ReadOnly = fielddto.ReadOnly == 1,
                        Type = (FieldType)fielddto.Type,
                    };

                    // if we already have a skin id, add it to it
                    if (skinmodulefieldmap.ContainsKey(fielddto.SkinId))
                    {
                        skinmodulefieldmap[fielddto.SkinId].Add(fieldinfo);
                    }
                    // otherwise create a nrw instance
                    else
                    {
                        // The first module field for a skin creates its list; later ones for the
                        // same skin append to it.
                        skinmodulefieldmap.Add(fielddto.SkinId, new List<FieldInfo>() { fieldinfo });
                    }
                }

                // get the secondary fields
                foreach (FieldDTO fielddto in conn.Query<FieldDTO>(SelectSurveySecondaryFieldsCommand, appId))
                {
                    // Secondary fields are built exactly like module fields but go into their own
                    // map, so one skin can carry both sets separately.
                    FieldInfo fieldinfo = new FieldInfo()
                    {
                        Id = fielddto.Id,
                        Increment = fielddto.Increment == 1,
                        IsScannable = fielddto.IsScannable == 1,
                        Items = fielddto.Items == null ? null : fielddto.Items.Split(','),
                        Label = fielddto.Label,
                        Required = fielddto.Required == 1,
                        Retain = fielddto.Retain == 1,
                        AllowDuplicates = fielddto.AllowDuplicates == 1,
                        ReadOnly = fielddto.ReadOnly == 1,
                        Type = (FieldType)fielddto.Type,
                    };

                    // if we already have a skin id, add it to it
                    if (skinsecondaryfieldmap.ContainsKey(fielddto.SkinId))
                    {
                        skinsecondaryfieldmap[fielddto.SkinId].Add(fieldinfo);
                    }
                    // otherwise create a nrw instance
                    else
                    {
                        skinsecondaryfieldmap.Add(fielddto.SkinId, new List<FieldInfo>() { fieldinfo });
                    }
                }

                // select survey info
                foreach (SurveyExtraDTO siinfo in conn.Query<SurveyExtraDTO>(SelectSurveyExtras, appId))
                {
                    // Each extras row takes its SkinId as Id for matching; Mapping and
                    // QuestionCategoryOrder hold JSON text, so text that Json.NET cannot parse
                    // throws and ends the whole load, and RecordItems is split on a middle dot
                    // rather than a comma.
                    surveyinfo.Add(new Survey()
                    {
                        Id = siinfo.SkinId,
                        Mapping = JsonConvert.DeserializeObject<Dictionary<string, string>>(siinfo.Mapping),
                        ModuleFieldsMessageOnEnter = siinfo.ModuleFieldsMessageOnEnter,
                        ModuleFieldsMessageOnExit = siinfo.ModuleFieldsMessageOnExit,
                        ModuleFieldsShowCondition = (SurveyModuleFieldsShowCondition)siinfo.ModuleFieldsShowCondition,
                        ModuleFieldsShowConditionFieldId = siinfo.ModuleFieldsShowConditionFieldId,
                        ModuleFieldsShowConditionFieldValue = siinfo.ModuleFieldsShowConditionFieldValue,
                        PrimaryAnswerFieldId = siinfo.PrimaryAnswerFieldId,
                        QuestionCategoryOrder = JsonConvert.DeserializeObject<string[]>(siinfo.QuestionCategoryOrder),
                        RecordItems = siinfo.RecordItems == null ? null : siinfo.RecordItems.Split('·'),
                        RecordType = (SurveyRecordType)siinfo.RecordType,
                        SecondaryFieldsTitle = siinfo.SecondaryFieldsTitle,
                        ShowModuleFieldsOnEnter = (SurveyModuleFieldsShowStatus)siinfo.ShowModuleFieldsOnEnter,
                        ShowModuleFieldsOnExit = (SurveyModuleFieldsShowStatus)siinfo.ShowModuleFieldsOnExit,
                        ShowPrimaryAnswerFieldValue = siinfo.ShowPrimaryAnswerFieldValue == 1,
                        ShowSecondaryFields = siinfo.ShowSecondaryFields == 1,
                        UseExistingQuestionsOnly = siinfo.UseExistingQuestionsOnly == 1,
                        TransferAllQuestions = siinfo.TransferAllQuestions == 1,
                        TypeToParent = siinfo.TypeToParent == 1,
                        TypeRequired = siinfo.TypeRequired == 1
                    });
                }

                // select the fields and map them by skinid
                foreach (FieldDTO fielddto in conn.Query<FieldDTO>(SelectSkinFieldsForAppCommand, appId))
                {
                    // Skin fields are built like module and secondary fields and also carry MSG.
                    FieldInfo fieldinfo = new FieldInfo()
                    {
                        Id = fielddto.Id,
                        Increment = fielddto.Increment == 1,
                        IsScannable = fielddto.IsScannable == 1,
                        Items = fielddto.Items == null ? null : fielddto.Items.Split(','),
                        Label = fielddto.Label,
                        Required = fielddto.Required == 1,
                        Retain = fielddto.Retain == 1,
                        AllowDuplicates = fielddto.AllowDuplicates == 1,
                        ReadOnly = fielddto.ReadOnly == 1,
                        Type = (FieldType)fielddto.Type,
                        MSG = fielddto.MSG
                    };

                    // if we already have a skin id, add it to it
                    if (skinfieldmap.ContainsKey(fielddto.SkinId))
                    {
                        skinfieldmap[fielddto.SkinId].Add(fieldinfo);
                    }
                    // otherwise create a nrw instance
                    else
                    {
                        skinfieldmap.Add(fielddto.SkinId, new List<FieldInfo>() { fieldinfo });
                    }
                }

                // select the app skins and add the fields
                foreach (SkinDTO row in conn.Query<SkinDTO>(SelectSkinsForAppCommand, appId))
                {
                    // The stored integer type picks the class: Mobapp and MassClose rows become
                    // plain skins, and every other value, including ones outside the enum, becomes
                    // a survey.
                    SkinType skinType = (SkinType)row.Type;
                    Skin skin;

                    switch (skinType)
                    {
                        case SkinType.Mobapp:
                        case SkinType.MassClose:
                            {
                                skin = new Skin();
                                break;
                            }
                        default:
                            {
                                skin = new Survey();
                                break;
                            }
                    }

                    // survey is null for plain skins, which gates every survey-only assignment
                    // below.
                    Survey survey = skin as Survey;
                    skin.Cached = row.Cached == 1;
                    skin.Id = row.Id;
                    skin.ModuleId = row.ModuleId;
                    // TimerMessage and HideSkin are stored as text and read with Boolean.Parse,
                    // which accepts only true or false in any letter case, ignoring surrounding
                    // whitespace, and throws otherwise, aborting the load.
                    skin.TimerMessage = Boolean.Parse(row.TimerMessage);
                    skin.HideSkin = Boolean.Parse(row.HideSkin);
                    skin.Name = row.Name;
                    skin.Type = skinType;
                    skin.MassCloseButtonText = row.MassCloseButtonText;
                    
                    // A skin with no field rows is left untouched here, so Fields keeps whatever
                    // the Skin object was created with.
                    if (skinfieldmap.ContainsKey(row.Id))
                    {
                        skin.Fields = skinfieldmap[row.Id];
                    }

                    if (survey != null)
                    {
                        // SingleOrDefault throws if two extras rows share this skin id, so each
                        // survey skin may have at most one extras row. A skin with none, such as a
                        // survey-type skin sent as a plain skin, keeps a new survey's settings.
                        Survey skinsurvey = surveyinfo.SingleOrDefault(s => s.Id == row.Id) ?? new Survey();

                        // Questions, module fields and secondary fields are attached only when
                        // rows exist for this skin id, so a survey without them keeps what it was
                        // created with.
                        if (skinquestionmap.ContainsKey(row.Id))
                        {
                            survey.Questions = skinquestionmap[row.Id];
                        }

                        if (skinmodulefieldmap.ContainsKey(row.Id))
                        {
                            survey.ModuleFields = skinmodulefieldmap[row.Id];
                        }

                        if (skinsecondaryfieldmap.ContainsKey(row.Id))
                        {
                            survey.SecondaryFields = skinsecondaryfieldmap[row.Id];
                        }

                        // The extras settings are copied one by one from the matched or fresh
                        // Survey onto the skin's own survey object, because the extras object
                        // itself never goes into the app.
                        survey.Mapping = skinsurvey.Mapping;
                        survey.ModuleFieldsMessageOnEnter = skinsurvey.ModuleFieldsMessageOnEnter;
                        survey.ModuleFieldsMessageOnExit = skinsurvey.ModuleFieldsMessageOnExit;
                        survey.ModuleFieldsShowCondition = skinsurvey.ModuleFieldsShowCondition;
                        survey.ModuleFieldsShowConditionFieldId = skinsurvey.ModuleFieldsShowConditionFieldId;
                        survey.ModuleFieldsShowConditionFieldValue = skinsurvey.ModuleFieldsShowConditionFieldValue;
                        survey.RecordItems = skinsurvey.RecordItems;
                        survey.RecordType = skinsurvey.RecordType;
                        survey.PrimaryAnswerFieldId = skinsurvey.PrimaryAnswerFieldId;
                        survey.QuestionCategoryOrder = skinsurvey.QuestionCategoryOrder;
                        survey.SecondaryFieldsTitle = skinsurvey.SecondaryFieldsTitle;
                        survey.ShowModuleFieldsOnEnter = skinsurvey.ShowModuleFieldsOnEnter;
                        survey.ShowModuleFieldsOnExit = skinsurvey.ShowModuleFieldsOnExit;
                        survey.ShowPrimaryAnswerFieldValue = skinsurvey.ShowPrimaryAnswerFieldValue;
                        survey.ShowSecondaryFields = skinsurvey.ShowSecondaryFields;
                        survey.UseExistingQuestionsOnly = skinsurvey.UseExistingQuestionsOnly;
                        survey.TransferAllQuestions = skinsurvey.TransferAllQuestions;
                        survey.TypeToParent = skinsurvey.TypeToParent;
                        survey.TypeRequired = skinsurvey.TypeRequired;
                    }

                    // Skins are added in the order the query returns them, whether plain skin or
                    // survey.
                    skins.Add(skin);
                }

                // get the app gauges
                foreach (AppGaugeDTO data in conn.Query<AppGaugeDTO>(SelectGaugesForAppCommand, appId))
                {
                    // Gauges are linked to reports only through ReportId and are not nested under
                    // the Report objects.
                    gauges.Add(new GaugeInfo()
                    {
                        Color = data.Color,
                        Label = data.Label,
                        ReportId = data.ReportId,
                        Threshold = data.Threshold,
                        Value = data.Value,
                    });
                }

                // get the app summaries
                foreach (AppSummaryDTO data in conn.Query<AppSummaryDTO>(SelectSummariesForAppCommand, appId))
                {
                    // Summaries are linked to reports the same way, and IsFromDevice follows the
                    // same rule as the field flags, where only 1 means true.
                    summaries.Add(new Summary()
                    {
                        Color = data.Color,
                        IsFromDevice = data.IsFromDevice == 1,
                        ReportId = data.ReportId,
                        Title = data.Title,
                        Value = data.Value,
                    });
                }

                // pull the app out and return
                foreach (AppDTO row in conn.Query<AppDTO>(SelectAppCommand,appId))
                {
                    // Only the first app row is used: the method returns from inside the loop, so
                    // any further rows are never read.
                    return new App()
                    {
                        Gauges = gauges,
                        Id = row.Id,
                        Skins = skins,
                        Name = row.Name,
                        Reports = reports,
                        Summaries = summaries
                    };
                }

                // With no app row for the id the result is null, and the reports, skins, gauges
                // and summaries built above are discarded.
                return null;
            }
        }
        
        /// <summary>
        /// Gets up the list of values for the specified field
        /// </summary>
        /// <param name="reportId">The report id</param>
        /// <param name="fieldName">The name of the field</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <returns></returns>
        public async Task<IList<string>> GetFilterValuesAsync(string fieldName, int reportId, CancellationToken cancellationToken)
        {
            // The stored report set is read whole (skin id 0 skips the pending lookup), and the values
            // are taken from it.
            ReportSet reportSet = await this.GetReportSetXMLAsync(reportId, 0, cancellationToken);
            // Values are gathered from every record in the report set before duplicates are
            // removed.
            List<string> values = new List<string>();

            foreach (Dictionary<string, string> record in reportSet.Values)
            {
                // Records without the field are skipped rather than adding a null or empty value.
                if (record.Keys.Contains(fieldName) == true)
                {
                    values.Add(record[fieldName]);
                }
            }

            // Duplicates are removed, e.g. records with the field set to x, y and x plus one
            // record lacking it give x and y once each.
            values = values.Distinct().ToList();

            return values;
        }
    }
}
