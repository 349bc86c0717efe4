/*
 * Downloads app dashboards, report pages, skins and report records from the remote services and
 * stores them through the local providers, while showing progress on the home fragment. A Caching
 * instance is built from layout metadata and the home fragment, and it borrows that fragment's
 * service and provider instances. SaveEverything caches the distinct quick-action reports and then
 * each app's dashboard. CacheQA requests the dashboards of the quick-action apps. Both hide
 * navigation menu groups and show the fragment's progress indicator until they finish. Report data
 * flows from LoadItems through LoadLaterPages to CacheWholeReport, and dashboards also feed
 * CacheSkin; most service failures are caught so one report or skin does not end the run.
 */
using Android.Content;
using Android.Support.Design.Widget;
using Android.Views;
using Android.Widget;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Mobile.UI.Home;
using Obbevan.eApp.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Obbevan.eApp.Mobile.UI.Common
{
    /// <summary>
    /// Holds the metadata lists and UI references for one caching run; its methods must run on the
    /// UI thread because they update views and show toasts between awaits.
    /// </summary>
    public class Caching
    {
        private Android.App.Activity _activity;

        private List<AppInfo> _apps;

        private List<Skin> _skins;

        private List<QuickAction> _quickActions;

        private HomeFragment _homeFragment;

        private NavigationView _navigationView;

        /// <summary>
        /// Static, so the last progress text is shared by every instance; SaveEverything sets it
        /// back to "0%" when it finishes.
        /// </summary>
        public static String Percentage = "0%";
        public IAppService AppService { get; set; }
        public IAppProvider AppProvider { get; set; }
        public IMobappService MobappService { get; set; }
        public IMobappProvider MobappProvider { get; set; }
        public ISurveyService SurveyService { get; set; }
        public ISurveyProvider SurveyProvider { get; set; }

        /// <summary>
        /// Item1 holds the apps, Item2 the skins and Item3 the quick actions; each is copied into a
        /// list so later changes to the caller's lists do not affect this instance.
        /// </summary>
        public Caching(Tuple<IList<AppInfo>, IList<Skin>, IList<QuickAction>> appLayoutMetadata, Android.App.Activity activity, HomeFragment homeFragment)
        {
            // The activity must be a DrawerActivity, because its navigation view is needed; any
            // other activity makes this cast throw.
            DrawerActivity drawerActivity = (DrawerActivity)activity;

            _homeFragment = homeFragment;
            _activity = activity;
            _apps = appLayoutMetadata.Item1.ToList();
            _skins = appLayoutMetadata.Item2.ToList();
            _quickActions = appLayoutMetadata.Item3.ToList();
            _navigationView = drawerActivity.GetNavView();

            // The services and providers are read from the fragment once, here, so replacing them
            // on the fragment later does not reach this instance.
            AppService = homeFragment.AppService;
            AppProvider = homeFragment.AppProvider;
            MobappService = homeFragment.MobappService;
            MobappProvider = homeFragment.MobappProvider;
            SurveyService = homeFragment.SurveyService;
            SurveyProvider = homeFragment.SurveyProvider;
        }

        /// <summary>
        /// Reads only the first quick action's definitions and passes false for both flags, so
        /// LoadDashboard only requests each dashboard and stores nothing here.
        /// </summary>
        public async Task CacheQA()
        {
            Toast.MakeText(_activity, "Saving Quick Actions...", ToastLength.Long).Show();
            DisplayCacheIndicator();
            List<int> doneIds = new List<int>();
            // Several definitions can share an app id; doneIds keeps each app to one request, e.g.
            // ids 4, 9, 4 give two requests.
            foreach (var definition in _quickActions[0].NEWRECORDDEFINITIONS)
            {
                if (!doneIds.Contains(definition.APPID))
                {
                    await LoadDashboard(definition.APPID, false, false);
                    doneIds.Add(definition.APPID);
                }
            }
            HideCacheIndicator();
            Toast.MakeText(_activity, "Save Complete", ToastLength.Long).Show();
        }

        /// <summary>
        /// Returns an empty list when there are no quick actions; otherwise the reports of all scan
        /// codes of the first quick action, keeping the first report seen for each REPORTID in
        /// order, e.g. ids 5, 7, 5 give 5, 7.
        /// </summary>
        private IEnumerable<Obbevan.eApp.Entities.QuickAction.QAReport> GetDistinctQaReports()
        {
            List<Obbevan.eApp.Entities.QuickAction.QAReport> reports = new List<Obbevan.eApp.Entities.QuickAction.QAReport>();
            List<Obbevan.eApp.Entities.QuickAction.QAReport> qaReports = _quickActions.FirstOrDefault()?.QaScanCodes.SelectMany(c => c.QaReports).ToList();

            if (qaReports != null)
                foreach (var report in qaReports)
                {
                    if (!reports.Select(r => r.REPORTID).Contains(report.REPORTID))
                    {
                        reports.Add(report);
                    }
                }

            return reports;
        }

        /// <summary>
        /// Reports are cached before apps, and each report is fetched once even when several quick
        /// actions list it.
        /// </summary>
        public async Task SaveEverything()
        {
            DisplayCacheIndicator();
            //More than one QA can have the same report, so we need to filter it to get the distinct reports
            var allQaReports = GetDistinctQaReports().ToArray();

            // An app is weighted as five steps and a report as one, so with 3 reports and 2 apps
            // total is 13 and the bar reads 23 %, 61 % and 100 % after each step.
            var total = allQaReports.Length + _apps.Count * 5;
            var done = 0;

            foreach (Obbevan.eApp.Entities.QuickAction.QAReport qaReport in allQaReports)
            {
                // Starts at index 0 and asks for the records to be stored as well as the report
                // XML.
                await LoadItems(qaReport, 0, true);
                done++;
                UpdateCacheIndicatorText(done, total);
            }
            foreach (AppInfo app in _apps)
            {
                // Both flags are true, so the dashboard, its reports with their records, and its
                // skins are all stored.
                await LoadDashboard(app.Id, true, true);
                done = done + 5;
                UpdateCacheIndicatorText(done, total);
            }
            Percentage = "0%";
            HideCacheIndicator();
            Toast.MakeText(_activity, "Save Complete", ToastLength.Long).Show();
        }

        private void UpdateCacheIndicatorText(int done, int total)
        {
            // Integer division truncates, e.g. 8 of 13 gives 800 / 13 = 61; total is never zero
            // here because this only runs inside a loop that has at least one item.
            Percentage = String.Format("{0} %", ((done * 100) / total));
            _homeFragment.progress_percentage.Text = Percentage;
        }

        private void DisplayCacheIndicator()
        {
            // Hiding the menu groups before showing progress keeps the user from opening those
            // menu entries while caching runs.
            DisplayViewGroups(false);
            _homeFragment.ShowProgress();
            _homeFragment.progress_percentage.Text = "0%";
        }

        private void HideCacheIndicator()
        {
            DisplayViewGroups(true);
            _homeFragment.HideProgress();
            // Besides restoring the menu groups, this makes the whole navigation view visible
            // again.
            _navigationView.Visibility = ViewStates.Visible;
        }

        /// <summary>
        /// Groups 1, 2 and 3 are toggled together; other groups in the menu are left as they are.
        /// </summary>
        private void DisplayViewGroups(bool visible)
        {
            _navigationView.Menu.SetGroupVisible(1, visible);
            _navigationView.Menu.SetGroupVisible(2, visible);
            _navigationView.Menu.SetGroupVisible(3, visible);
        }

        /// <summary>
        /// A WebException whose status is OK or BadRequest is swallowed, as is any exception that
        /// is not a WebException; other HTTP statuses are rethrown to the caller.
        /// </summary>
        private async Task LoadDashboard(int appid, bool shouldSaveDashboard, bool saveReportRecords)
        {
            //Load Dashboard
            try
            {
                var dash = await AppService.GetAppDashboardAsync(appid, System.Threading.CancellationToken.None);
                // With shouldSaveDashboard false, or when no dashboard comes back, nothing is
                // stored and no toast is shown.
                if (shouldSaveDashboard && dash != null)
                {
                    DisplayToast("Saving " + dash.Name + " App");
                    await AppProvider.SaveAppDashboardAsync(dash);
                    DisplayToast("Saving " + dash.Name + " Reports");
                    // Reports are stored one at a time, in dashboard order, before any of the
                    // dashboard's skins.
                    foreach (var report in dash.Reports)
                    {
                        await LoadItems(dash, report, 0, saveReportRecords);
                    }
                    DisplayToast("Saving " + dash.Name + " Skins");
                    foreach (var skin in dash.Skins)
                    {
                        await CacheSkin(skin.Id);
                    }
                }
            }
            catch (Exception e)
            {
                if (e is WebException we)
                {
                    // The status comes from the HTTP response attached to the exception; the throw
                    // that follows rethrows the original WebException.
                    var statusCode = ((HttpWebResponse)(we.Response)).StatusCode;
                    if (statusCode != HttpStatusCode.BadRequest && statusCode != HttpStatusCode.OK)
                        throw;
                }
            }
        }

        /// <summary>
        /// Caches one quick-action report; if the first page cannot be fetched it returns before
        /// showing a toast or storing anything.
        /// </summary>
        private async Task LoadItems(Obbevan.eApp.Entities.QuickAction.QAReport qaReport, int startIndex, bool saveReportRecords)
        {
            // The token comes from a new source that is never cancelled, so only the service
            // itself can end the request early.
            var reportRecordsTask = AppService.GetReportSetAsync(qaReport.REPORTID, startIndex, new System.Threading.CancellationTokenSource().Token);
            ReportSet reportSet;
            try
            {
                reportSet = await reportRecordsTask;
            }
            catch (TaskCanceledException)
            {
                return;
            }
            catch (WebException)
            {
                return;
            }
            catch (Exception)
            {
                return;
            }

            try
            {
                DisplayToast("Saving \"" + qaReport.LABEL + "\" Report");

                // A failure while saving the XML or a later page is ignored and processing
                // continues with the records.
                await AppProvider.SaveReportSetXMLAsync(qaReport.REPORTID, reportSet.XML, startIndex);
                await LoadLaterPages(qaReport.REPORTID, reportSet, startIndex);
            }
            catch (Exception)
            {

            }
            // If no skin matches SKINID, skin is null and CacheWholeReport fails inside its catch,
            // skipping the report's records.
            var skin = _skins.FirstOrDefault(x => x.Id == qaReport.SKINID);
            // EditAdd is any action other than View, so CacheWholeReport also stores answers for
            // this report's records.
            Report report = new Report()
            {
                Id = qaReport.REPORTID,
                SkinId = qaReport.SKINID,
                SkinAction = SkinAction.EditAdd,
                Filters = new List<ReportFilter>(),
                Title = "",
                SkinFieldId = ""
            };
            if (saveReportRecords)
            {
                DataAssist dataAssist = new DataAssist(_activity, AppProvider, AppService);
                // Loads the report's app data locally when DataAssist finds it is needed, before
                // the records that depend on it are stored.
                await dataAssist.LoadAppIfNeeded(qaReport.APPID, qaReport.SKINID);
                //Save all report records to mobappRecord
                await CacheWholeReport(skin, report);
            }
        }

        /// <summary>
        /// Dashboard variant: unlike the quick-action overload it shows no toast, does not call
        /// DataAssist, and finds the skin in the app's own skin list.
        /// </summary>
        private async Task LoadItems(App app, Report report, int startIndex, bool saveReportRecords)
        {
            var reportRecordsTask = AppService.GetReportSetAsync(report.Id, startIndex, new System.Threading.CancellationTokenSource().Token);
            ReportSet reportSet;
            try
            {
                reportSet = await reportRecordsTask;
            }
            catch (TaskCanceledException)
            {
                return;
            }
            catch (WebException)
            {
                return;
            }
            catch (Exception)
            {
                return;
            }

            try
            {
                // Page XML is stored under its start index, so each page from LoadLaterPages gets
                // its own entry.
                await AppProvider.SaveReportSetXMLAsync(report.Id, reportSet.XML, startIndex);
                await LoadLaterPages(report.Id, reportSet, startIndex);
            }
            catch (Exception)
            {

            }
            //Save all report records to mobappRecord
            if (saveReportRecords)
                await CacheWholeReport(app, report);
        }

        /// <summary>
        /// Stores the pages after the one read from startIndex, each from its own start index on,
        /// until the report's total or an empty page.
        /// </summary>
        private async Task LoadLaterPages(int reportId, ReportSet reportSet, int startIndex)
        {
            // startIndex only advances when the last page had values, so an empty page stops the
            // loop; e.g. 50 items per page with 120 in total fetches pages at 50 and 100, then
            // stops at 120.
            while (reportSet.Values.Count > 0 && (startIndex += reportSet.Values.Count) < reportSet.TotalItemCount)
            {
                // These pages use CancellationToken.None, and a failure here leaves the loop and
                // is caught by the caller's empty catch.
                reportSet = await AppService.GetReportSetAsync(reportId, startIndex, System.Threading.CancellationToken.None);
                await AppProvider.SaveReportSetXMLAsync(reportId, reportSet.XML, startIndex);
            }
        }

        private void DisplayToast(string message)
        {
            Toast.MakeText(_activity, message, ToastLength.Short).Show();
        }

        /// <summary>
        /// Caches one skin's parents with their questions, relationships and item lists, then marks
        /// it cached. Any failure, including the mark step, is swallowed, so the skin may stay
        /// unmarked with no error shown.
        /// </summary>
        private async Task CacheSkin(int skinId)
        {
            try
            {
                List<Task> tasksList = new List<Task>();
                //Cache the actual skin info.
                SkinTuple s = await SurveyService.GetSkinForCachingAsync(skinId, System.Threading.CancellationToken.None);
                // Survey-type skins skip the parents, questions and relationships and go straight
                // to the item lists below.
                if (s.Skin.Type != SkinType.Survey)
                {
                    IList<SurveyParent> surveyParentsList = await SurveyService.GetSurveyParentsAsync(skinId, System.Threading.CancellationToken.None);
                    await SurveyProvider.SaveSurveyParentsAsync(surveyParentsList, skinId);
                    // Each parent's questions are stored too, so that new records can be answered
                    // offline; catalog skins have no questions to store.
                    if (s.Skin.Type != SkinType.Catalog)
                    {
                        foreach (SurveyParent parent in surveyParentsList)
                        {
                            var surveyQuestions = await SurveyService.GetSurveyQuestionsAsync(skinId, parent.Id);
                            await SurveyProvider.SaveSurveyQuestionsAsync(surveyQuestions, skinId, parent.Id);
                        }
                    }
                    //Save Question Relationships.
                    try
                    {
                        // If the skin is not a Survey, the cast gives null and the empty catch
                        // absorbs the error, so the item lists below are still saved.
                        foreach (KeyValuePair<string, List<RelationshipItem>> list in (s.Skin as Survey).QuestionRelationships)
                        {
                            await SurveyProvider.SaveRelationshipItemsAsync(list.Value.ToList(), s.Skin.Id, list.Key);
                        }
                    }
                    catch
                    {
                    }
                    //Save Primary Relationships.
                    try
                    {
                        foreach (KeyValuePair<string, List<RelationshipItem>> list in (s.Skin as Survey).PrimaryRelationships)
                        {
                            await SurveyProvider.SaveRelationshipItemsAsync(list.Value.ToList(), s.Skin.Id, list.Key);
                        }
                    }
                    catch
                    {
                    }
                }
                if (s.OwnerItems != null)
                {
                    // Each list of owner items is saved with the skin id only, while reference and
                    // relationship lists also pass their dictionary key.
                    tasksList.AddRange(s.OwnerItems.Select(list => SurveyProvider.SaveOwnerItemsAsync(list.Value, skinId)));
                }
                if (s.ReferenceItems != null)
                {
                    tasksList.AddRange(s.ReferenceItems.Select(list => SurveyProvider.SaveReferenceItemsAsync(list.Value, skinId, list.Key)));
                }
                if (s.RelationshipItems != null)
                {
                    tasksList.AddRange(s.RelationshipItems.Select(list => SurveyProvider.SaveRelationshipItemsAsync(list.Value, skinId, list.Key)));
                }

                // The cached mark is started together with the item saves rather than after them,
                // so the order in which they finish is not fixed.
                tasksList.Add(SurveyProvider.UpdateSkinAsCachedAsync(skinId));
                // If any of the combined tasks fails, WhenAll throws and the outer catch returns
                // without raising the error.
                await Task.WhenAll(tasksList);
            }
            catch (WebException)
            {
                return;
            }
            catch (Exception)
            {
                return;
            }
        }

        private async Task CacheWholeReport(App app, Report report)
        {
            // Picks the app's skin whose id matches the report's SkinId, or null when none
            // matches.
            var skin = app.Skins.SingleOrDefault(s => s.Id == report.SkinId);
            await CacheWholeReport(skin, report);
        }

        private async Task CacheWholeReport(Skin skin, Report report)
        {
            try
            {
                List<Task> tasksList = new List<Task>();
                //Cache the actual skin info.
                SkinTuple s = await SurveyService.GetSkinForCachingAsync(skin.Id, System.Threading.CancellationToken.None);
                // The branch is chosen from the freshly fetched skin's type, while the drill check
                // further down reads the type of the skin passed in.
                if (s.Skin.Type == SkinType.Survey)
                {
                    IList<MobappRecord> mobappRecords = await MobappService.GetReportMobappRecordAsync(skin.Id, report.Id, System.Threading.CancellationToken.None);
                    int i = 0;
                    foreach (MobappRecord m in mobappRecords)
                    {
                        // The position within the returned list is passed as i, starting at 0,
                        // along with true and 0 as the last two arguments.
                        await MobappProvider.SaveMobappRecordAsync(m, i, skin.Id, true, 0);
                        i++;
                    }
                }
                else
                {
                    // Parents are stored before the records, which are later saved under a parent
                    // id.
                    IList<SurveyParent> surveyParentsList = await SurveyService.GetSurveyParentsAsync(skin.Id, System.Threading.CancellationToken.None);
                    await SurveyProvider.SaveSurveyParentsAsync(surveyParentsList, skin.Id);

                    IList<SurveyObject> surveyObjects = await SurveyService.GetReportSurveyRecordAsync(skin, report.Id, System.Threading.CancellationToken.None);
                    foreach (SurveyObject rec in surveyObjects)
                    {
                        SurveyRecord sr = rec.SurveyAnswers;
                        // The parent id is taken from the first answer; a record with no answers,
                        // or with no answer record at all, gets 0 and is skipped.
                        var fid = sr == null || sr.Answers.Count == 0 ? 0 : sr.Answers[0].ParentId;

                        if (fid != 0)
                        {
                            // Drill skins do not store questions per record, and basic surveys'
                            // records carry none.
                            if (skin.Type != SkinType.Drill && rec.SurveyQuestions != null)
                            {
                                IList<SurveyQuestion> surveyQuestions = rec.SurveyQuestions;
                                await SurveyProvider.SaveSurveyQuestionsAsync(surveyQuestions, skin.Id, fid, 0);
                            }

                            Tuple<SurveyRecordType, IList<SurveyRecordPrimitives>> surveyRecords = rec.SurveyRecords;

                            // Only the primitive record whose Id equals the object's sid is saved;
                            // SingleOrDefault throws if more than one matches, and that ends this
                            // skin through the outer catch.
                            SurveyRecordPrimitives surveyRecord = surveyRecords.Item2.SingleOrDefault(r => r.Id == rec.sid);

                            if (surveyRecord != null)
                            {
                                // The record is stored before its answers, and answers are skipped
                                // for reports whose SkinAction is View.
                                await SurveyProvider.SaveSurveyRecordsAsync(new SurveyRecordPrimitives[] { surveyRecord }, (Survey)skin, fid, true);
                                if (report.SkinAction != SkinAction.View)
                                    await SurveyProvider.SaveSurveyAnswersAsync(sr, skin.Id, surveyRecord, true);
                            }
                        }
                    }
                    //Save Question Relationships.
                    try
                    {
                        // Relationships are stored after all records, using the fetched skin's id,
                        // which is the same id that was requested.
                        foreach (KeyValuePair<string, List<RelationshipItem>> list in (s.Skin as Survey).QuestionRelationships)
                        {
                            await SurveyProvider.SaveRelationshipItemsAsync(list.Value.ToList(), s.Skin.Id, list.Key);
                        }
                    }
                    catch
                    {
                    }
                    //Save Primary Relationships.
                    try
                    {
                        foreach (KeyValuePair<string, List<RelationshipItem>> list in (s.Skin as Survey).PrimaryRelationships)
                        {
                            await SurveyProvider.SaveRelationshipItemsAsync(list.Value.ToList(), s.Skin.Id, list.Key);
                        }
                    }
                    catch
                    {
                    }
                }

                if (s.OwnerItems != null)
                {
                    tasksList.AddRange(s.OwnerItems.Select(list => SurveyProvider.SaveOwnerItemsAsync(list.Value, skin.Id)));
                }
                if (s.ReferenceItems != null)
                {
                    tasksList.AddRange(s.ReferenceItems.Select(list => SurveyProvider.SaveReferenceItemsAsync(list.Value, skin.Id, list.Key)));
                }
                if (s.RelationshipItems != null)
                {
                    tasksList.AddRange(s.RelationshipItems.Select(list => SurveyProvider.SaveRelationshipItemsAsync(list.Value, skin.Id, list.Key)));
                }

                // As in CacheSkin, the skin is marked as cached alongside the item saves, and only
                // a failure before this point leaves it unmarked.
                tasksList.Add(SurveyProvider.UpdateSkinAsCachedAsync(skin.Id));
                await Task.WhenAll(tasksList);
            }
            catch (WebException)
            {
                return;
            }
            catch (Exception)
            {
                return;
            }
        }
    }
}
