/*
 * Two methods of SqlAppProvider. GetReportSetFilteredAsync reads a report's filter definitions,
 * turns up to two filter values into SQL subqueries over stored report data, joins them into one
 * record-id condition and passes that to GetReportSetAsync. SaveAppBuildersAsync writes the
 * supplied apps, skins, fields, survey settings and quick actions in one transaction while holding
 * Database.WriteLock. Before it overwrites skins, it reads the stored skin rows so that each
 * rewritten skin keeps its AppId and Cached flag. Each method opens its own connection through
 * Database.Connect and disposes it when done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Obbevan.eApp.DTO;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Models;

namespace Obbevan.eApp.Services.Sql
{
   public partial class SqlAppProvider : SqlDataProvider, IAppProvider, IAppService
   {
      /// <summary>
      /// Builds at most two record-id conditions from filter1 and filter2 and returns the matching
      /// rows of the report. TotalItemCount equals the number of rows returned.
      /// </summary>
      public async Task<ReportSet> GetReportSetFilteredAsync(int reportId, string filter1, string filter2, CancellationToken cancellationToken)
      {
         // The rows keep the order the query returns them in, which matters because filter
         // arguments are matched to them by index.
         List<ReportFilter> reportFilters = new List<ReportFilter>();
         // This using covers only the foreach, so the connection is released once the filter
         // definitions are read. GetReportSetAsync connects again later.
         using (var db = await Database.Connect())
         foreach (var filter in db.Query<ReportFilterDTO>(SelectReportFilters, reportId))
         {
            // The stored DataType is cast straight to the enum. A type other than DateTime, Text
            // or Number matches no case in the switch below, so its filter value adds no
            // condition.
            reportFilters.Add(new ReportFilter { Name = filter.Name, Type = (ReportColumnDataType)filter.DataType });
         }

         // There are always two slots. If the report defines more than two filters, the rest are
         // never filtered. If it defines fewer, the extra arguments are ignored through Math.Min.
         var filters = new[] { filter1, filter2 };
         var reportDataFilters = new List<string>();

         // Filters are matched by position. filter1 goes with the first filter row the query
         // returns, and filter2 goes with the second. A null argument leaves that column
         // unfiltered.
         for (int i = 0, iMax = Math.Min(reportFilters.Count, filters.Length); i < iMax; i++)
         {
            // Only null skips a slot. An empty Text filter still adds a condition that matches
            // Value = ''.
            if (filters[i] != null)
            {
               switch (reportFilters[i].Type)
               {
                  case ReportColumnDataType.DateTime:
                     // Each date filter has the form "start-end". '·' is turned into '/' before
                     // splitting on '-', so a date can be written with '·' without clashing with
                     // the range dash. An empty side leaves that bound open: "1·5·2020-" sets only
                     // a start.
                     var dateRange = filters[i].Replace('·', '/').Split('-');
                     // The value must contain a '-'. Without one, dateRange has one element and
                     // reading dateRange[1] throws. DateTime.Parse uses the current culture, so
                     // "1·5·2020-1·6·2020" becomes "1/5/2020" and "1/6/2020", read in that
                     // culture's date order.
                     DateTime? start = !String.IsNullOrEmpty(dateRange[0]) ? DateTime.Parse(dateRange[0]) : (DateTime?)null;
                     // A date without a time parses to midnight. The end bound for "-1·6·2020"
                     // therefore excludes values later on that same day.
                     DateTime? end = !String.IsNullOrEmpty(dateRange[1]) ? DateTime.Parse(dateRange[1]) : (DateTime?)null;
                     StringBuilder sbDateFilter = new StringBuilder();
                     // The filter's column name fills the placeholder in
                     // SelectReportDataFilterCommand, and the range conditions are appended after
                     // it.
                     sbDateFilter.AppendFormat(SelectReportDataFilterCommand, reportFilters[i].Name);
                     if (start != null)
                        sbDateFilter.Append(" AND CAST(Value AS INTEGER) >= ").Append(start.Value.Ticks);

                     if (end != null)
                        sbDateFilter.Append(" AND CAST(Value AS INTEGER) <= ").Append(end.Value.Ticks);

                     reportDataFilters.Add(sbDateFilter.ToString());
                     break;
                  case ReportColumnDataType.Text:
                  case ReportColumnDataType.Number:
                     // Text and Number filters are both compared as exact text equality on the
                     // stored Value.
                     var sb = new StringBuilder();
                     // Single quotes are doubled so the value stays one SQL string literal:
                     // O'Brien becomes 'O''Brien'.
                     sb.AppendFormat(SelectReportDataFilterCommand, reportFilters[i].Name).Append(" AND Value = '").Append(filters[i].Replace("'", "''")).Append("'");
                     reportDataFilters.Add(sb.ToString());
                     break;
               }
            }
         }

		 // INTERSECT keeps only records that match every filter. With a text filter and a date
		 // filter, a record must satisfy both to be returned. With no filter, every record is.
		 var recordIds = reportDataFilters.Count == 0 ? "1" : String.Concat("rd.RecordId IN (", String.Join(" INTERSECT ", reportDataFilters), ")");
		 // This overload takes a condition string. The paging overload GetReportSetAsync(reportId,
		 // startIndex) passes a formatted pagination command instead, so no page limit applies
		 // here.
		 var reportSet = await GetReportSetAsync(reportId, recordIds, cancellationToken);
         // The total is the number of rows returned, not a separate count query.
         reportSet.TotalItemCount = reportSet.Values.Count;
         return reportSet;
      }

      /// <summary>
      /// The supplied lists drive both the deletes and the upserts. All writes share one
      /// transaction and roll back together, apart from the skin delete, whose errors are
      /// swallowed.
      /// </summary>
      public async Task SaveAppBuildersAsync(IList<AppInfo> apps, IList<Skin> skins, IList<QuickAction> quickActions)
      {
         // The await for the connection happens before the lock is taken, because a lock block
         // cannot contain await. The whole transaction runs under WriteLock.
         using (var db = await Database.Connect())
         lock (Database.WriteLock)
         {
            // The transaction started here is ended only by the Commit or Rollback below.
            db.BeginTransaction();

            try
            {
               // If deleting skins fails, the error is swallowed here. The apps, skins and fields
               // are still written after it.
               try
               {
                  // The ids are integers, so the formatted list holds only digits and commas. For
                  // example, skins 3 and 7 give "3,7".
                  var ids = String.Join(",", skins.Select(s => s.Id));
                  db.Execute(String.Format(DeleteRedundantSkinsCommand, ids));
               }
               catch (Exception) { }

               // Deleting by id list comes before the upserts, so rows for apps that are no longer
               // supplied are removed first. Current apps are then rewritten.
               var appIds = String.Join(",", apps.Select(a => a.Id));
               // Unlike the skin delete, a failure here reaches the outer catch and rolls back
               // everything.
               db.Execute(String.Format(DeleteRedundantAppsCommand, appIds));

               foreach (var app in apps)
               {
                  // A null IconUri is stored as an empty string rather than null.
                  db.InsertOrReplace(new Apps
                  {
                     Id = app.Id,
                     Name = app.Name,
                     Description = app.Description,
                     DefaultSkinId = app.DefaultSkinId,
                     Color = app.Color,
                     IconURI = app.IconUri == null ? "" : app.IconUri.ToString(),
                     ShowAllReportFilters = app.ShowAllReportFilters
                  });
               }
               // Existing skin rows are read before any skin is overwritten. InsertOrReplace would
               // otherwise lose the stored AppId and Cached flag.
               List<int> cachedSkins = new List<int>();
               // The map is keyed by skin id and holds the stored AppId.
               Dictionary<int, int> skinsWithoutApps = new Dictionary<int, int>();
               // Every stored skin row is read, including skins absent from the supplied list.
               foreach (Skins s in db.Table<Skins>())
               {
                  int skinId = s.Id;
                  int appId = s.AppId;

                  // Despite its name, this map holds only skins that already have a non-zero
                  // AppId.
                  if (appId != 0)
                     skinsWithoutApps[skinId] = appId;
                  // Only a stored value of exactly 1 counts as cached.
                  if (s.Cached == 1)
                     cachedSkins.Add(skinId);
               }

               foreach (var skin in skins)
               {
                  // SingleOrDefault throws if two apps name the same default skin.
                  var app = apps.SingleOrDefault(a => a.DefaultSkinId == skin.Id);

                  // AppId is chosen in this order: the app that names the skin as its default,
                  // then the stored AppId, then 0. For example, skin 5 that is no app's default
                  // and has stored AppId 2 keeps 2.
                  var dbSkin = new Skins
                  {
                     Id = skin.Id,
                     AppId = app != null ? app.Id : (skinsWithoutApps.ContainsKey(skin.Id) ? skinsWithoutApps[skin.Id] : 0),
                     Name = skin.Name,
                     ModuleId = skin.ModuleId,
                     TimerMessage = skin.TimerMessage.ToString(),
                     HideSkin = skin.HideSkin.ToString(),
                     Type = (int)skin.Type,
                     Cached = Convert.ToByte(cachedSkins.IndexOf(skin.Id) == -1 ? false : true),
                     MassCloseButtonText = skin.MassCloseButtonText
                  };

                  // Cached, set above, comes only from the stored row, so a skin not stored before
                  // is written with Cached 0.
                  db.InsertOrReplace(dbSkin);

                  // This loop only inserts or replaces. It removes no field rows.
                  foreach (var field in skin.Fields)
                  {
                     var dbField = new SkinFields
                     {
                        Id = field.Id,
                        SkinId = skin.Id,
                        Type = (int)field.Type,
                        Label = field.Label,
                        Required = Convert.ToByte(field.Required),
                        Retain = Convert.ToByte(field.Retain),
                        AllowDuplicates = Convert.ToByte(field.AllowDuplicates),
                        ReadOnly = Convert.ToByte(field.ReadOnly),
                        Increment = Convert.ToByte(field.Increment),
                        IsScannable = Convert.ToByte(field.IsScannable),
                        Items = field.Items == null ? null : String.Join(",", field.Items),
                        MSG = field.MSG
                     };

                     db.InsertOrReplace(dbField);
                  }

                  // Only Survey skins get extras, questions, module fields and secondary fields.
                  // Other skins stop after their fields.
                  var survey = skin as Survey;

                  if (survey != null)
                  {
                     // RecordItems is joined with '·', while field Items are joined with ','.
                     var extras = new SurveyExtras
                     {
                        SkinId = survey.Id,
                        RecordItems = survey.RecordItems == null ? null : String.Join("·", survey.RecordItems),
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

                     // Mapping and QuestionCategoryOrder are stored as JSON text. A null value
                     // serializes to "null".
                     db.InsertOrReplace(extras);

                     // Questions is not null-checked, unlike ModuleFields and SecondaryFields. A
                     // null list throws and rolls back the save.
                     foreach (var question in survey.Questions)
                     {
                        var dbQuestion = new SurveyQuestions
                        {
                           Id = question.Id,
                           SkinId = survey.Id,
                           AnswerDefault = question.AnswerDefault,
                           Question = question.Question,
                           AdditionalQuestion = question.AdditionalQuestions,
                           Category = question.Category,
                           Type = question.Type,
                           Order = question.Order
                        };
                        db.InsertOrReplace(dbQuestion);
                     }

                     // Order is the module field's position in the list, counting from 0, 1, 2 for
                     // each survey.
                     int moduleFieldsOrder = 0;
                     if (survey.ModuleFields != null)
                     {
                        foreach (var moduleField in survey.ModuleFields)
                        {
                           var dbModuleField = new SurveyModuleFields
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
                              Items = moduleField.Items == null ? null : String.Join(",", moduleField.Items),
                              Order = moduleFieldsOrder++
                           };
                           db.InsertOrReplace(dbModuleField);
                        }
                     }

                     // Secondary fields carry no Order value, unlike module fields.
                     if (survey.SecondaryFields != null)
                     {
                        foreach (var field in survey.SecondaryFields)
                        {
                           var dbField = new SurveySecondaryFields
                           {
                              Id = field.Id,
                              SkinId = skin.Id,
                              Type = (int)field.Type,
                              Label = field.Label,
                              Required = Convert.ToByte(field.Required),
                              Retain = Convert.ToByte(field.Retain),
                              AllowDuplicates = Convert.ToByte(field.AllowDuplicates),
                              ReadOnly = Convert.ToByte(field.ReadOnly),
                              Increment = Convert.ToByte(field.Increment),
                              IsScannable = Convert.ToByte(field.IsScannable),
                              Items = field.Items == null ? null : String.Join(",", field.Items)
                           };

                           db.InsertOrReplace(dbField);
                        }
                     }
                  }
               }

               // Quick actions are written once, whatever kinds of skin the list holds.
               foreach (var qa in quickActions)
               {
                  // Quick actions are only upserted. No delete runs for them here.
                  var quickAction = new QuickActions
                  {
                     Id = qa.ID,
                     XML = qa.XML
                  };
                  db.InsertOrReplace(quickAction);
               }

               // Commit runs only after every app, skin and quick action has been written.
               db.Commit();
            }
            catch (Exception)
            {
               // A failure rolls back every statement above and still reaches the caller.
               db.Rollback();
               // A bare throw rethrows the original exception with its stack trace.
               throw;
            }
         }
      }
   }
}
