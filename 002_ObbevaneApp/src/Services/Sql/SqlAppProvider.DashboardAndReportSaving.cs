/*
 * Saves an app's dashboard to the SQLite store: gauges, summaries, skins with their fields and
 * survey extras, and reports with their filters, along with the app's mode and pages of report
 * data. Each save opens a connection from Database.Connect and then holds Database.WriteLock for
 * every write, so writes through this lock never interleave. The two multi-row saves write inside
 * one transaction, which is committed at the end or rolled back before the exception is rethrown.
 * Any await a save needs happens before the lock is taken, because C# does not allow await inside
 * a lock block.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obbevan.eApp.Entities;
using SQLite;
using System;
using Newtonsoft.Json;
using Obbevan.eApp.Models;

namespace Obbevan.eApp.Services.Sql
{
    public partial class SqlAppProvider : SqlDataProvider, IAppProvider, IAppService
    {
        /// <summary>
        /// Writes in a fixed order: gauges, summaries, removal of stale skins, reading of cached
        /// skin ids, skins with their children, then reports. The cached ids are read after the
        /// stale rows are gone and before the skins are replaced, so the Cached flag already stored
        /// for a skin carries over to its new row.
        /// </summary>
        public async Task SaveAppDashboardAsync(App app)
        {
            using (var db = await Database.Connect())
            {
                lock (Database.WriteLock)
                {
                    try
                    {
                        db.BeginTransaction();

                        //App Gauge Info
                        foreach (var gauge in app.Gauges)
                        {
                            // IndexOf gives the position of the first element equal to this gauge,
                            // so for distinct gauges Index is the list position, while a gauge
                            // equal to an earlier one gets the earlier one's Index.
                            var appGauge = new AppGauges
                            {
                                AppId = app.Id,
                                Index = app.Gauges.IndexOf(gauge),
                                Label = gauge.Label,
                                Value = gauge.Value,
                                Threshold = gauge.Threshold,
                                Color = gauge.Color,
                                ReportId = gauge.ReportId
                            };

                            db.InsertOrReplace(appGauge);
                        }

                        //App Summary Info
                        foreach (var summary in app.Summaries.Where(p => p != null))
                        {
                            var appSummary = new AppSummaries
                            {
                                AppId = app.Id,
                                Index = app.Summaries.IndexOf(summary),
                                Title = summary.Title,
                                Value = summary.Value,
                                IsFromDevice = Convert.ToByte(summary.IsFromDevice),
                                Color = summary.Color,
                                ReportId = summary.ReportId
                            };

                            db.InsertOrReplace(appSummary);
                        }

                        //Delete old skins
                        var skinIds = string.Join(",", app.Skins.Select(s => s.Id));
                        // An exception while finding or deleting stale skins is swallowed here, so
                        // the rest of the save still runs in the same transaction and is not
                        // rolled back for it.
                        try
                        {
                            // The AppId filter runs before AsEnumerable and the Id check runs in
                            // memory after it. Ids are compared as text against the split list:
                            // with skins 3 and 7, skinIds is "3,7", and a stored skin 5 for this
                            // app or for AppId 0 is selected for deletion. With no skins, the
                            // split yields one empty string, so every row for this app and AppId 0
                            // is selected.
                            var dbSkins = db.Table<Models.Skins>().Where(p => p.AppId == app.Id || p.AppId == 0).AsEnumerable().Where(p => !skinIds.Split(',').Contains(p.Id.ToString()));

                            foreach (var sk in dbSkins)
                                db.Delete(sk);

                        }
                        catch (Exception)
                        {
                        }

                        //Get cached skins
                        var cachedIds = db.Table<Models.Skins>().AsEnumerable().Where(p => Convert.ToBoolean(p.Cached)).Select(p => p.Id).ToList();

                        //Save app skins
                        foreach (var skin in app.Skins)
                        {
                            // Cached is 1 only when the skin's Id was among the cached ids read
                            // above: if cachedIds is [4], skin 4 gets 1 and skin 5 gets 0.
                            // TimerMessage and HideSkin are stored as their ToString text, and
                            // booleans are stored as bytes.
                            var sk = new Models.Skins
                            {
                                Id = skin.Id,
                                AppId = app.Id,
                                Name = skin.Name,
                                ModuleId = skin.ModuleId,
                                TimerMessage = skin.TimerMessage.ToString(),
                                HideSkin = skin.HideSkin.ToString(),
                                Type = (int)skin.Type,
                                Cached = Convert.ToByte(cachedIds.IndexOf(skin.Id) == -1 ? false : true),
                                MassCloseButtonText = skin.MassCloseButtonText
                            };

                            db.InsertOrReplace(sk);

                            // Each field row is keyed by the field's own Id and linked back
                            // through SkinId. Items are stored as one comma-joined string, or as
                            // null when the list is null.
                            foreach (var skinField in skin.Fields)
                            {
                                var sf = new Models.SkinFields
                                {
                                    Id = skinField.Id,
                                    SkinId = skin.Id,
                                    Type = (int)skinField.Type,
                                    Label = skinField.Label,
                                    Required = Convert.ToByte(skinField.Required),
                                    Retain = Convert.ToByte(skinField.Retain),
                                    AllowDuplicates = Convert.ToByte(skinField.AllowDuplicates),
                                    ReadOnly = Convert.ToByte(skinField.ReadOnly),
                                    Increment = Convert.ToByte(skinField.Increment),
                                    IsScannable = Convert.ToByte(skinField.IsScannable),
                                    Items = skinField.Items == null ? null : string.Join(",", skinField.Items),
                                    MSG = skinField.MSG
                                };
                                db.InsertOrReplace(sf);
                            }

                            // Only skins whose runtime type is Entities.Survey get survey rows;
                            // for every other skin, saving ends after its fields.
                            var survey = skin as Entities.Survey;

                            if (survey != null)
                            {

                                // RecordItems are joined with "·" rather than a comma. Mapping and
                                // QuestionCategoryOrder are stored as JSON text from
                                // JsonConvert.SerializeObject.
                                var surveyExtra = new Models.SurveyExtras
                                {
                                    SkinId = survey.Id,
                                    RecordItems = survey.RecordItems == null ? null : string.Join("·", survey.RecordItems),
                                    RecordType = (int)survey.RecordType,
                                    PrimaryAnswerFieldId = survey.PrimaryAnswerFieldId,
                                    ShowPrimaryAnswerFieldValue = Convert.ToByte(survey.ShowPrimaryAnswerFieldValue),
                                    UseExistingQuestionsOnly = Convert.ToByte(survey.UseExistingQuestionsOnly),
                                    TransferAllQuestions = Convert.ToByte(survey.TransferAllQuestions),
                                    TypeToParent = Convert.ToByte(survey.TypeToParent),
                                    TypeRequired = Convert.ToByte(survey.TypeRequired),
                                    ModuleFieldsMessageOnEnter = survey.ModuleFieldsMessageOnEnter,
                                    ModuleFieldsMessageOnExit = survey.ModuleFieldsMessageOnExit,
                                    ModuleFieldsShowCondition = (int)survey.ModuleFieldsShowCondition,
                                    ModuleFieldsShowConditionFieldId = survey.ModuleFieldsShowConditionFieldId,
                                    ModuleFieldsShowConditionFieldValue = survey.ModuleFieldsShowConditionFieldValue,
                                    ShowModuleFieldsOnEnter = (int)survey.ShowModuleFieldsOnEnter,
                                    ShowModuleFieldsOnExit = (int)survey.ShowModuleFieldsOnExit,
                                    Mapping = JsonConvert.SerializeObject(survey.Mapping),
                                    QuestionCategoryOrder = JsonConvert.SerializeObject(survey.QuestionCategoryOrder),
                                    SecondaryFieldsTitle = survey.SecondaryFieldsTitle,
                                    ShowSecondaryFields = Convert.ToByte(survey.ShowSecondaryFields)
                                };

                                db.InsertOrReplace(surveyExtra);

                                // Questions is enumerated without a null check, so a null list
                                // throws into the outer catch, which rolls back the whole app.
                                foreach (var surveyQuestion in survey.Questions)
                                {
                                    var sq = new Models.SurveyQuestions
                                    {
                                        Id = surveyQuestion.Id,
                                        SkinId = survey.Id,
                                        AnswerDefault = surveyQuestion.AnswerDefault,
                                        Question = surveyQuestion.Question,
                                        AdditionalQuestion = surveyQuestion.AdditionalQuestions,
                                        Category = surveyQuestion.Category,
                                        Type = surveyQuestion.Type,
                                        Order = surveyQuestion.Order
                                    };
                                    db.InsertOrReplace(sq);
                                }

                                // The counter starts at 0 for each survey and rises once per
                                // module field, so Order keeps the list order (0, 1, 2, …).
                                // Secondary fields below carry no Order.
                                int moduleFieldsOrder = 0;

                                // A null ModuleFields or SecondaryFields list is skipped, so no
                                // rows of that kind are written for the survey.
                                if(survey.ModuleFields != null)
                                {
                                    foreach (var moduleField in survey.ModuleFields)
                                    {
                                        var smf = new Models.SurveyModuleFields
                                        {
                                            Id = moduleField.Id,
                                            SkinId = skin.Id,
                                            Type = (int)moduleField.Type,
                                            Label = moduleField.Label,
                                            Required = Convert.ToByte(moduleField.Required),
                                            Retain = Convert.ToByte(moduleField.Retain),
                                            AllowDuplicates = Convert.ToByte(moduleField.AllowDuplicates),
                                            ReadOnly = Convert.ToByte(moduleField.ReadOnly),
                                            Increment = Convert.ToByte(moduleField.Increment),
                                            IsScannable = Convert.ToByte(moduleField.IsScannable),
                                            Items = moduleField.Items == null ? null : string.Join(",", moduleField.Items),
                                            Order = moduleFieldsOrder++
                                        };

                                        db.InsertOrReplace(smf);
                                    }
                                }

                                if (survey.SecondaryFields != null)
                                {
                                    foreach (var secondaryField in survey.SecondaryFields)
                                    {
                                        var ssf = new Models.SurveySecondaryFields
                                        {
                                            Id = secondaryField.Id,
                                            SkinId = skin.Id,
                                            Type = (int)secondaryField.Type,
                                            Label = secondaryField.Label,
                                            Required = Convert.ToByte(secondaryField.Required),
                                            Retain = Convert.ToByte(secondaryField.Retain),
                                            AllowDuplicates = Convert.ToByte(secondaryField.AllowDuplicates),
                                            ReadOnly = Convert.ToByte(secondaryField.ReadOnly),
                                            Increment = Convert.ToByte(secondaryField.Increment),
                                            IsScannable = Convert.ToByte(secondaryField.IsScannable),
                                            Items = secondaryField.Items == null ? null : string.Join(",", secondaryField.Items)
                                        };

                                        db.InsertOrReplace(ssf);
                                    }
                                }
                            }
                        }

                        foreach (var report in app.Reports)
                        {
                            // An empty SkinFieldId is stored as null, so empty and missing values
                            // end up stored the same way.
                            var r = new Models.Reports
                            {
                                Id = report.Id,
                                SkinId = report.SkinId,
                                Title = report.Title,
                                SkinAction = (int)report.SkinAction,
                                SkinFieldId = string.IsNullOrEmpty(report.SkinFieldId) ? null : report.SkinFieldId,
                                MassCloseSkinId = report.MassCloseSkinId
                            };

                            db.InsertOrReplace(r);

                            // The filter index restarts at 0 for each report and follows the order
                            // of the Filters list.
                            var rfIndex = 0;
                            foreach (var reportFilter in report.Filters)
                            {
                                var rf = new Models.ReportFilters
                                {
                                    ReportId = report.Id,
                                    Index = rfIndex++,
                                    Name = reportFilter.Name,
                                    DataType = (int)reportFilter.Type
                                };

                                db.InsertOrReplace(rf);
                            }
                        }

                        // The commit comes only after every gauge, summary, skin and report row
                        // has been written, so the whole app is stored in one transaction.
                        db.Commit();
                    }
                    catch (Exception)
                    {
                        // A failure rolls back every row of the app and reaches the caller, so a
                        // partial app is never cached.
                        db.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Writes one AppMode row with InsertOrReplace under the same write lock, without a
        /// transaction. A later call that maps to the same row key replaces the earlier mode.
        /// </summary>
        public async Task SaveAppMode(int appId, string appMode)
        {
            using (var db = await Database.Connect())
            {
                lock (Database.WriteLock)
                {
                    db.InsertOrReplace(new Obbevan.eApp.Models.AppMode { AppId = appId, Mode = appMode });
                }
            }
        }

        /// <summary>
        /// Stores one page of report data starting at row startIndex, together with the report's
        /// sort state and, when given, its columns. Column metadata comes from reportSet.Columns,
        /// or from GetReportColumns when that is null. This await happens before the lock, because
        /// the DateTime check below needs the column types.
        /// </summary>
        public async Task SaveReportSetAsync(int reportId, ReportSet reportSet, int startIndex)
        {
            using (var db = await Database.Connect())
            {
                var columns = reportSet.Columns ?? await GetReportColumns(reportId, CancellationToken.None);

                lock (Database.WriteLock)
                {

                    // The same counter numbers the columns first and then, after it is reset, the
                    // data rows.
                    int index = 0;

                    try
                    {
                        db.BeginTransaction();

                        var report = db.Table<Models.Reports>().FirstOrDefault(p => p.Id == reportId);
                        // The sort settings and total count are updated only when the report row
                        // exists. Columns and data are still written when it is missing.
                        if (report != null)
                        {
                            report.SortAscending = Convert.ToByte(reportSet.SortAscending);
                            report.SortColumnId = reportSet.SortColumnId;
                            report.TotalRecordCount = reportSet.TotalItemCount;
                            db.Update(report);
                        }

                        // Columns are written only when the set carries them, with Index taken
                        // from list order starting at 0.
                        if (reportSet.Columns != null)
                        {
                            foreach (var reportColumn in reportSet.Columns)
                            {
                                db.InsertOrReplace(new Models.ReportColumns
                                {
                                    Id = reportColumn.Id,
                                    ReportId = reportId,
                                    DataType = (int)reportColumn.DataType,
                                    Field = reportColumn.Field,
                                    Visible = Convert.ToByte(reportColumn.Visible),
                                    Index = index++
                                });
                            }
                        }

                        // Row numbering continues from startIndex: with startIndex 50 and three
                        // value sets, the rows get 50, 51 and 52, and every cell of one set shares
                        // its row's index.
                        index = startIndex;
                        foreach (var valueSet in reportSet.Values)
                        {
                            foreach (var item in valueSet)
                            {
                                var val = item.Value;

                                DateTime d;
                                // Single throws when the key matches no column or more than one,
                                // which rolls back the page. For DateTime columns, text that
                                // DateTime.TryParse accepts under the current culture is stored as
                                // its Ticks count. Text it cannot parse, and values of any other
                                // type, are stored unchanged.
                                if (columns.Single(c => c.Id == item.Key).DataType == ReportColumnDataType.DateTime && DateTime.TryParse(val, out d))
                                    val = d.Ticks.ToString();

                                // Every cell of the set carries the record id read from the set's
                                // entry under ReportIdColumnId and converted with Convert.ToInt32.
                                db.InsertOrReplace(new Models.ReportData 
                                { 
                                    ColumnId = item.Key, 
                                    ReportId = reportId, 
                                    Value = val, 
                                    Index = index,
                                    RecordId = Convert.ToInt32(valueSet[ReportIdColumnId])
                                });
                            }
                            // The row index moves on once per value set, not once per cell.
                            index++;
                        }

                        // The commit makes the sort state, the columns and all rows of the page
                        // visible together.
                        db.Commit();
                    }
                    catch (Exception)
                    {
                        // A failure rolls back every row written before it, such as the sort state,
                        // and still reaches the caller.
                        db.Rollback();
                        throw;
                    }
                }
            }
        }
    }
}
