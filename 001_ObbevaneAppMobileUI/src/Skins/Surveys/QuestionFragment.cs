/*
 * Runs a survey-entry screen where the user picks a parent, then a record under it, then answers
 * questions that can be filtered by category and type. Parents, records, questions and answers
 * each load from the online service when connected, and from the local provider when offline or
 * after a network error; online results are then cached locally. Edits collect in _pendingRecords,
 * keyed by record and backed up after each change, so CheckForRecovery can restore an interrupted
 * session. SaveAndFinish writes those records offline and ends the activity. OnCreate must run
 * before OnCreateView and OnActivityCreated, since it reads the intent and builds the adapter and
 * dialogs they use.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Java.Interop;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Mobile.UI.Apps;
using Obbevan.eApp.Mobile.UI.Common;
using Obbevan.eApp.Services;
using Obbevan.eApp.Sync;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Android.Support.V7.Widget;
using Android.Webkit;
using Android.Support.V7.App;
using Android.Graphics;
using Android.Views.InputMethods;

namespace Obbevan.eApp.Mobile.UI.Skins.Surveys
{
    /// <summary>
    /// The fragment sets RetainInstance, so its fields outlive a configuration change while its
    /// views are rebuilt; the selection state below must therefore be re-applied to new views
    /// rather than reloaded.
    /// </summary>
    public class QuestionFragment : BaseFragment {
        private Button _parentButton;
        private Button _categoryButton;
        private Button _typeButton;
        private Button _recordButton;

        private View _questionOverlay;
        private WebView _templateView;

        private RecyclerView _questionRecycler;

        /// <summary>
        /// Set once the exit prompt for module fields has been shown, so the next tap on the
        /// finishing menu item saves instead of prompting again.
        /// </summary>
        public bool _isPrimaryModuleFieldsMessageOnExitShown = false;

        /// <summary>
        /// Values from the module fields dialog; the same dictionary object is handed to pending
        /// records and to the dialog, so edits through one are seen by the others.
        /// </summary>
        private IDictionary<string, string> _primaryModuleFieldValues;
        private IList<SurveyParent> _parents;
        /// <summary>
        /// The full question set for the survey or parent, kept so filtering and BindAnswerData can
        /// go back to it after _questions has been narrowed.
        /// </summary>
        private IList<SurveyQuestion> _originalQuestions;

        /// <summary>
        /// Answers of the selected record; the adapter shows this list, and new answers are added
        /// to it before being copied into the pending record.
        /// </summary>
        private IList<SurveyAnswer> _answers;
        /// <summary>
        /// Edited records waiting to be saved. Lookups that must tolerate a different key object go
        /// through GetSelectedRecord, which matches by Id or TempId; ContainsKey and the indexer
        /// rely on the key type's own equality.
        /// </summary>
        private IDictionary<SurveyRecordPrimitives, SurveyRecord> _pendingRecords = new Dictionary<SurveyRecordPrimitives, SurveyRecord>();
        private IDictionary<SurveyRecordPrimitives, SurveyRecord> _allRecords = new Dictionary<SurveyRecordPrimitives, SurveyRecord>();
        /// <summary>
        /// Records listed under the selected parent; the index the record dialog returns points
        /// into this list.
        /// </summary>
        private IList<SurveyRecordPrimitives> _records = new List<SurveyRecordPrimitives>();
        private IList<SurveyQuestion> _questions;

        /// <summary>
        /// Read from the intent; Insert enables the parent and record pickers and View makes the
        /// module fields dialog read-only.
        /// </summary>
        private SkinAction _action;
        private Survey _survey;

        private SurveyParent _selectedParent;
        private SurveyRecordPrimitives _selectedRecord;

        private QuestionAdapter _questionAdapter;
        private RecordDialogFragment _recordDialogFragment;
        private PrimaryModuleFieldsDialogFragment _primaryModuleFieldsDialogFragment;
        private RelatedDocumentsDialogFragment _relatedDocumentsDialogFragment;
        private RelatedDocuments RelatedDocuments = new RelatedDocuments();
        private SelectableListDialogFragment _parentDialogFragment;
        private SelectableListDialogFragment _questionCategoryDialogFragment;
        private SelectableListDialogFragment _questionTypeDialogFragment;

        /// <summary>
        /// A load method returns at once while its task is still running, so at most one load of
        /// each kind is in flight; a completed or faulted task lets the next call start.
        /// </summary>
        private Task<SurveyRecord> _answerTask;
        private Task<IList<SurveyParent>> _parentTask;
        private Task<Tuple<SurveyRecordType, IList<SurveyRecordPrimitives>>> _recordTask;
        private Task<IList<SurveyQuestion>> _questionTask;

        /// <summary>
        /// OnDestroy cancels the answer, parent and record sources; a cancelled load returns
        /// without binding anything.
        /// </summary>
        private CancellationTokenSource _questionCancellationTokenSource;
        private CancellationTokenSource _recordCancellationTokenSource;
        private CancellationTokenSource _answerCancellationTokenSource;
        private CancellationTokenSource _parentCancellationTokenSource;

        /// <summary>
        /// Built once in OnCreate and passed with every backup, so a stored backup can be matched
        /// to the same skin, app and action.
        /// </summary>
        private SkinRecoveryInfo _recoveryInfo;
        /// <summary>
        /// Zero means nothing was preselected. For Insert, BindParentData compares it to parent
        /// Ids; for other actions it is taken as the Id of the record to open.
        /// </summary>
        private int _selectedId;
        private string _selectedQuestionCategory;
        private string _selectedQuestionType;

        private int _appId;

        /// <summary>
        /// Set when an existing record is opened before its record list is known. LoadAnswers then
        /// skips its own offline save, and LoadRecords performs it once the real record is in
        /// _records.
        /// </summary>
        private bool _awaitRecords = false;
        private bool _isRecovering = false;
        /// <summary>
        /// Read from the intent and cleared by CheckForRecovery, so a later OnActivityCreated on
        /// this retained instance does not look for a backup again.
        /// </summary>
        private bool _shouldRecover = false;

        private IMenuItem relatedDocumentsMenuItem;

        public ISurveyProvider SurveyProvider { get; set; }
        public ISurveyService SurveyService { get; set; }
        public IAppService AppService { get; set; }
        public SyncManager SyncManager { get; set; }

        /// <summary>
        /// Only read when the module fields dialog is built in OnCreate, so the dialog's read-only
        /// state is fixed for the life of the fragment.
        /// </summary>
        private bool SkinIsReadOnly
        {
            get { return _action == SkinAction.View; }
        }

        /// <summary>
        /// Both flags live on the retained instance, so the adapter's shared web view height is
        /// reset and the module fields prompt is shown only on the first OnActivityCreated, not
        /// after each rotation.
        /// </summary>
        bool runFirstTime = true;
        bool moduleFieldsPromptPending = true;
        /// <summary>
        /// The _parents check separates a fresh start, which loads everything, from re-attachment
        /// of the retained instance, which only re-applies the parent and record already chosen to
        /// the new views.
        /// </summary>
        public override async void OnActivityCreated(Bundle savedInstanceState) {
            base.OnActivityCreated(savedInstanceState);

            if (runFirstTime)
            {
                runFirstTime = false;
                // WebViewHeight is static on QuestionAdapter, so a value left from an earlier
                // screen would otherwise carry over.
                QuestionAdapter.WebViewHeight = 0;
            }
            Activity.Title = _survey.Name;

            // Recovery is checked before any data is bound, because _isRecovering changes how
            // BindAnswerData and BindRecordData behave.
            if (_shouldRecover) {
                await CheckForRecovery();
            }

            if (_parents == null) {
                // The questions embedded in the survey are shown first; for non-Interactive
                // surveys LoadQuestions replaces them once a parent is chosen.
                _originalQuestions = _survey.Questions;
                BindQuestionData(_originalQuestions);
                await LoadParents();

                // In recovery the last pending record is taken as the one to restore. Its parent
                // comes from the first answer, so a recovered record with no answers has no parent.
                if (_action == SkinAction.Insert && _isRecovering && _parents != null) {
                    var recoveredRecord = _pendingRecords.Last();
                    var parentId = recoveredRecord.Value.Answers?.FirstOrDefault()?.ParentId;
                    var parent = _parents.SingleOrDefault(p => p.Id == parentId);
                    if (parent != null) {
                        await SelectParent(_parents.IndexOf(parent));
                    }
                    // IndexOf returns -1 when no parent listed the recovered key in _records; the
                    // record is then left for the user to pick.
                    var index = _records.IndexOf(recoveredRecord.Key);
                    if (index != -1) {
                        // SetRecord runs before the answers are bound, since it resets the filters
                        // and makes the list usable only when a parent is already set.
                        SetRecord(index);
                        BindAnswerData(recoveredRecord.Value.Answers);
                        BindPrimaryModuleFieldValues(recoveredRecord.Value.ModuleFieldValues);
                    }
                } else if (_selectedId != 0 && _action != SkinAction.Insert) {
                    _awaitRecords = true;
                    _selectedRecord = new SurveyRecordPrimitives { Id = _selectedId };
                    await LoadAnswers();
                }
            } else {
                // SetParent is used here instead of SelectParent, because SelectParent would clear
                // the retained record and answers; SetParent only reloads records and questions
                // for the new views.
                if (_selectedParent != null) {
                    var index = _parents.IndexOf(_selectedParent);
                    if (index != -1) {
                        await SetParent(index);
                    }
                }

                if (_selectedRecord != null) {
                    // IndexOf finds the retained object because _records and _selectedRecord were
                    // kept together with the instance.
                    var index = _records.IndexOf(_selectedRecord);
                    if (index != -1) {
                        SetRecord(index);
                    }
                }
            }

            // The enter prompt applies only to Interactive surveys set to Always; with a message
            // the alert is shown first and its OK button opens the fields dialog.
            if (_survey.Type == SkinType.Interactive && _survey.ShowModuleFieldsOnEnter == SurveyModuleFieldsShowStatus.Always && moduleFieldsPromptPending)
            {
                moduleFieldsPromptPending = false;
                if (string.IsNullOrEmpty(_survey.ModuleFieldsMessageOnEnter)) {
                    ShowPrimaryModuleFields();
                } else {
                    ShowPrimaryModuleFieldsAlert(_survey.ModuleFieldsMessageOnEnter);
                }
            }
        }

        /// <summary>
        /// Reads the launch parameters and builds the adapter and dialogs once; later view rebuilds
        /// reuse them because the instance is retained.
        /// </summary>
        public override void OnCreate(Bundle savedInstanceState) {
            base.OnCreate(savedInstanceState);

            (Activity as DrawerActivity).RemoveSettings();

            HasOptionsMenu = true;
            RetainInstance = true;

            _action = (SkinAction)Activity.Intent.GetIntExtra("action", 0);
            _appId = Activity.Intent.GetIntExtra("appId", 0);
            _selectedId = Activity.Intent.GetIntExtra("selectedId", 0);
            _shouldRecover = Activity.Intent.GetBooleanExtra("shouldRecover", false);
            // The survey definition arrives as a serialized string in the intent and is
            // deserialized once; every later step reads its settings from _survey.
            _survey = Parameter.Deserialize<Survey>(Activity.Intent.GetStringExtra("skin"));

            // The parent dialog reports the chosen name, which SelectParent(string) maps back to
            // an index in _parents.
            _parentDialogFragment = new SelectableListDialogFragment {
                SearchBar = true,
                DoneCallback = async (item, index) => { await SelectParent(item); }
            };

            _primaryModuleFieldsDialogFragment = InitPrimaryModuleFieldsDialogFragment();

            var inputManager = (InputMethodManager)Context.GetSystemService(Android.Content.Context.InputMethodService);
            // The adapter raises QuestionSelected when a row is tapped; OnQuestionSelected turns
            // that into an answer in the pending record.
            _questionAdapter = new QuestionAdapter(_survey, inputManager, Activity);
            _questionAdapter.QuestionSelected += OnQuestionSelected;
            // With ShowClearButton the category and type dialogs can report null, which
            // CatCallback and TypeCallback treat as no filter.
            _questionCategoryDialogFragment = new SelectableListDialogFragment {
                SearchBar = true,
                DoneCallback = CatCallback,
                ShowClearButton = true
            };

            _questionTypeDialogFragment = new SelectableListDialogFragment {
                SearchBar = true,
                DoneCallback = TypeCallback,
                ShowClearButton = true
            };

            // An index of -1 means the user typed a new name, which becomes a new record; any
            // other index selects an existing entry in _records and loads its answers.
            _recordDialogFragment = new RecordDialogFragment {
                DoneCallback = async (item, index) => { await (index == -1 ? CreateRecord(item) : SelectRecord(index)); }
            };

            _recoveryInfo = new SkinRecoveryInfo {
                Action = _action,
                AppId = _appId,
                SelectedId = _selectedId,
                SkinId = _survey.Id
            };
        }
        /// <summary>
        /// A null item clears the category filter and restores the default button text from the
        /// string resource.
        /// </summary>
        public void CatCallback(string item, int index)
        {
            _selectedQuestionCategory = item;
            _categoryButton.Text = item ?? GetString(2131623994);
            FilterQuestions();
        }

        /// <summary>
        /// Passing "type" also rebuilds the category list, and when only one category remains
        /// CatCallback selects it, which filters again without the "type" flag, so the chain stops
        /// there.
        /// </summary>
        public void TypeCallback(string item, int index)
        {
            _selectedQuestionType = item;
            _typeButton.Text = item ?? GetString(2131623995);
            FilterQuestions("type");
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater) {
            base.OnCreateOptionsMenu(menu, inflater);
            inflater.Inflate(2131492870, menu);
        }

        /// <summary>
        /// Runs again for each new view hierarchy of the retained fragment, so button labels are
        /// restored from the retained filter values rather than reset.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, Android.Views.ViewGroup container, Bundle savedInstanceState) {
            var questionView = inflater.Inflate(2131427409, container, false);

            InitViewElementsForLayout(questionView);
            InitElementEvents();

            _categoryButton.Text = _selectedQuestionCategory ?? GetString(2131623994);
            _typeButton.Text = _selectedQuestionType ?? GetString(2131623995);
            // The type filter is hidden for Nursing and Therapy surveys and shown for the others.
            _typeButton.Visibility = _survey.Type == SkinType.Nursing || _survey.Type == SkinType.Therapy ? ViewStates.Gone : ViewStates.Visible;

            _questionRecycler.SetAdapter(_questionAdapter);
            _questionRecycler.SetLayoutManager(new LinearLayoutManager(Activity));

            EnableParentButton();
            // The question list stays covered by the overlay until a parent and a record are both
            // chosen.
            EnableQuestionRecycler(false);

            return questionView;
        }

        /// <summary>
        /// With RetainInstance, Android calls OnDestroy when the fragment really goes away, not on
        /// rotation; the backup is then deleted, and a failed delete is ignored.
        /// </summary>
        public override async void OnDestroy() {
            base.OnDestroy();
            _answerCancellationTokenSource?.Cancel();
            _parentCancellationTokenSource?.Cancel();
            _recordCancellationTokenSource?.Cancel();

            try {
                await SurveyProvider.DeleteRecordsBackupAsync(_survey.Id, _appId);
            } catch (Exception) {}
        }

        /// <summary>
        /// The first menu item saves and finishes. When an exit prompt is due, the first tap only
        /// shows it and sets the flag, and the next tap saves.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item) {
            if (item.ItemId == 2131230791) {
                if (_isPrimaryModuleFieldsMessageOnExitShown || !ShouldShowPrimaryModuleFieldsOnDismiss()) {
                     // SaveAndFinish touches views and dialogs, so it is started on the UI thread.
                     Activity.RunOnUiThread(async () => { await SaveAndFinish(); });
                }
                return true;
            }

            if (item.ItemId == 2131230787) {
                ShowPrimaryModuleFields();
                return true;
            }

            if (item.ItemId == 2131230777)
            {
                if (RelatedDocuments != null) {
                    ShowDocumentRelated();
                }
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        public override void OnPrepareOptionsMenu(IMenu menu) {
            base.OnPrepareOptionsMenu(menu);
            // A null ModuleFields makes the comparison false, so the item is hidden.
            menu.FindItem(2131230787).SetVisible(_survey.ModuleFields?.Count > 0);

            relatedDocumentsMenuItem = menu.FindItem(2131230777);
            // The related documents item starts hidden; its reference is kept so
            // BindRelatedDocuments can show it once documents arrive.
            relatedDocumentsMenuItem.SetVisible(false);
        }

        /// <summary>
        /// Copies the edited values into the answer held in this fragment, so later saves pick them
        /// up. The answer is also serialized into the activity intent.
        /// The pending records are then backed up, so a recovery finds the edit.
        /// </summary>
        public async void NotifySelectedAnswerChanged(SurveyAnswer answer) {
            // Answers are matched by question, so the object edited elsewhere may differ from the
            // one stored here; only its values are copied across.
            var matchingAnswer = GetAnswerByQuestion(answer.Question, false);
            if (matchingAnswer != null) {
                matchingAnswer.FieldData = answer.FieldData;
                matchingAnswer.SecondaryFieldData = answer.SecondaryFieldData;

                _questionAdapter.NotifySelectedItemChanged();

                Activity.Intent.PutExtra("answer", Parameter.Serialize(matchingAnswer));
                await BackupRecords();
            }
        }

        /// <summary>
        /// Field-level changes only refresh the selected row when the changed field is the primary
        /// answer field shown in the list, or "completedx".
        /// </summary>
        public void NotifySelectedAnswerChanged(string fieldName, string oldValue, string newValue) {
            if ((_survey.ShowPrimaryAnswerFieldValue && fieldName == _survey.PrimaryAnswerFieldId) || fieldName == "completedx") {
                _questionAdapter.NotifySelectedItemChanged();
            }
        }

        /// <summary>
        /// Returns true only after the server names duplicate values and the alert has been shown.
        /// When offline, when the check fails, or on any other exception, the result is false and
        /// saving goes on.
        /// </summary>
        protected async Task<bool> HasDups()
        {
            try
            {
                string idValuePairs = "";
                List<string> uniqueFieldIds = new List<string>();
                if (_survey.ModuleFields == null)
                    return false;

                var moduleFields = _survey.ModuleFields.ToList();
                // Only fields with AllowDuplicates set to false are sent for checking.
                foreach (FieldInfo field in moduleFields)
                {
                    if (field.AllowDuplicates == false)
                    {
                        uniqueFieldIds.Add(field.Id);
                    }
                }

                foreach (string id in uniqueFieldIds)
                {
                    string value = "";
                    // A unique field with no value yet is sent with an empty value. For fields A
                    // valued "x" and B unset the string is "A·x¶B·" once the trailing separator is
                    // trimmed.
                    if (_primaryModuleFieldValues.Keys.Contains(id))
                        value = _primaryModuleFieldValues[id];
                    idValuePairs += id + "·" + value + "¶";
                }
                idValuePairs = idValuePairs.TrimEnd('¶');

                if (IsConnected && OfflineManager.Offline_Status != "offline")
                {
                    IList<string> duplicateIds = new List<string>();
                    try
                    {
                        // A failed check leaves duplicateIds empty, which counts as no duplicates.
                        duplicateIds = await AppService.CheckDuplicateFields(_survey.ModuleId, idValuePairs, _selectedId.ToString());
                    }
                    catch (Exception)
                    {

                    }
                    if (duplicateIds.Count > 0)
                    {
                        // The server answers with field Ids, which are mapped back to labels for
                        // the message.
                        List<FieldInfo> duplicateFields = moduleFields.Where(x => duplicateIds.Contains(x.Id)).ToList();

                        var message = "";
                        foreach (FieldInfo field in duplicateFields)
                        {
                            message += "\"" + field.Label + "\"" + ", ";
                        }
                        // Trimming the space and then the comma removes the final ", ", so labels
                        // A and B give "\"A\", \"B\" are duplicates. Please enter new values."
                        message = message.TrimEnd(' ');
                        message = message.TrimEnd(',');
                        if (duplicateFields.Count > 1)
                        {
                            message += " are duplicates. Please enter new values.";
                        }
                        else
                        {
                            message += " is a duplicate. Please enter a new value.";
                        }
                        var duplicateAlert = new Android.Support.V7.App.AlertDialog.Builder(Activity);
                        duplicateAlert.SetMessage(message);
                        duplicateAlert.SetPositiveButton(global::Android.Resource.String.Ok, delegate
                        {
                            return;
                        });
                        Dialog duplicateDialog = duplicateAlert.Create();
                        duplicateDialog.Show();
                        return true;
                    }
                }
            }
            catch
            {

            }
    
            return false;
        }

        /// <summary>
        /// Validates, pads and saves every pending record offline, then closes the activity. Finish
        /// runs even when nothing was saved, so an unsaved session ends without a result; a failed
        /// save keeps the screen open.
        /// </summary>
        public async Task SaveAndFinish()
        {
            // A required type must be chosen before anything is saved; the user stays on the
            // screen.
            if (_survey.TypeRequired)
            {
                if (_selectedQuestionType == null || _selectedQuestionType == "")
                {
                    Toast.MakeText(Activity, "Type must be selected", ToastLength.Short).Show();
                    return;
                }
            }

            // Module field values that must stay unique are checked with the server first; a
            // duplicate is shown in an alert and nothing is saved.
            if (await HasDups())
            {
                return;
            }

            // Answers that were only tapped hold no values and are dropped first (HasModifiedItems).
            // With TransferAllQuestions off, or no record selected, everything pending is saved.
            // With it on, the selected record is only saved when at least one answer already
            // existed for the questions in scope.
            var forceSave = HasModifiedItems || (_survey.TransferAllQuestions && _selectedRecord != null);

            if (_survey.TransferAllQuestions && _selectedRecord != null)
            {
                List<SurveyQuestion> questionsInScope;
                bool found;

                // Makes sure the selected record has a pending entry before its answer list is
                // replaced below; an entry may be keyed by another object of the same Id or TempId.
                if (!_pendingRecords.ContainsKey(_selectedRecord))
                {
                    var record = GetSelectedRecord();
                    if (record == null)
                    {
                        record = _selectedRecord;
                        _pendingRecords[record] = new SurveyRecord
                        {
                            Answers = new List<SurveyAnswer>(),
                            ModuleFieldValues = _primaryModuleFieldValues,
                            RelatedDocuments = RelatedDocuments
                        };
                    }
                }

                // Starts from every question currently in _questions, which the type filter can
                // narrow below.
                questionsInScope = _questions.ToList();
                found = false;
                // With TypeToParent and no type chosen, no scope can be built, so nothing is
                // force-saved; records already pending may still be saved if HasModifiedItems was
                // true.
                if (_selectedQuestionType != null || !_survey.TypeToParent)
                {
                    if (_survey.TypeToParent)
                    {
                        questionsInScope = _questions.Where(x => x.Type == _selectedQuestionType).ToList();
                    }
                    else
                    {
                        questionsInScope = _questions.ToList();
                    }
                    // Each question in scope without an answer gets an empty one, so the saved
                    // record covers the whole scope. With 3 questions and 1 answered, 2 empty
                    // answers are added and found becomes true.
                    foreach (SurveyQuestion sq in questionsInScope)
                    {
                        var answer = GetAnswerByQuestion(sq, true);

                        if (answer == null)
                        {
                            var dateNow = DateTime.Now;
                            answer = new SurveyAnswer
                            {
                                AddDate = dateNow,
                                FieldData = new Dictionary<string, string>(),
                                LastUpdateDate = dateNow,
                                OriginalQuestionId = sq.Id,
                                ParentId = _selectedParent.Id,
                                Question = sq,
                                TempId = Guid.NewGuid().ToString()
                            };
                            _answers.Add(answer);
                        }
                        else
                        {
                            found = true;
                        }
                    }

                }
                else
                {
                    forceSave = false;
                }

                // The pending record's answer list is replaced by _answers, so the empty answers
                // added above are saved with it.
                _pendingRecords[GetSelectedRecord()].Answers = _answers;
                // Without an answer in scope the selected record is not saved; the other pending
                // records still are.
                if (!found)
                {
                    _pendingRecords.Remove(GetSelectedRecord());
                    if (_pendingRecords.Count == 0)
                        forceSave = false;
                }
            }

            if (forceSave)
            {
                // ToList copies the entries first, since the loop writes into the records' module
                // field values while iterating.
                foreach (var record in _pendingRecords.ToList())
                {
                    if (_survey.TypeToParent)
                    {
                        if (record.Value.ModuleFieldValues == null)
                        {
                            record.Value.ModuleFieldValues = new Dictionary<string, string>();
                        }

                        // Set rather than added: the values may hold the "Type" key already, or be
                        // shared by two records. A null key from a missing Mapping throws.
                        record.Value.ModuleFieldValues[_survey.Mapping?["Type"]] = _selectedQuestionType;
                    }
                    // A record that could not be stored keeps the screen open, with its backup.
                    if (!await SaveAnswersOffline(record.Value, record.Key, false))
                    {
                        return;
                    }
                }
                // The result tells the caller that data changed and should be refreshed.
                Activity.SetResult(Result.Ok, new Intent().PutExtra("requiresUpdate", true));
            }

            Activity.Finish();
        }

        /// <summary>
        /// Reading this property has a side effect: it drops empty answers from the selected
        /// pending record and may remove that record entirely.
        /// </summary>
        public bool HasModifiedItems {
            get {
                DismissSelectedRecordIfEmpty();
                return _pendingRecords?.Count > 0;
            }
        }

        /// <summary>
        /// Raised after a tapped question has an answer in the pending record, passing that answer
        /// to subscribers.
        /// </summary>
        public event EventHandler<QuestionSelectedEventArgs> QuestionSelected;

        /// <summary>
        /// Writes all pending records with the recovery info; a failure is shown to the user and
        /// not rethrown, so editing goes on.
        /// </summary>
        private async Task BackupRecords() {
            try {
                await SurveyProvider.BackupSurveyRecordsAsync(_pendingRecords, _recoveryInfo);
            } catch (Exception e) {
                ShowError(e);
            }
        }

        /// <summary>
        /// ToList gives _answers its own list, so clearing or adding answers here does not change
        /// the list passed in.
        /// </summary>
        private async void BindAnswerData(IList<SurveyAnswer> answers) {
            _answers = answers?.ToList() ?? new List<SurveyAnswer>();

            // For an existing record the parent is not chosen by the user; it is taken from the
            // first answer's ParentId.
            if (_selectedId != 0 && _action != SkinAction.Insert && _answers.Count != 0 && _parents != null) {
                var parentId = _answers[0].ParentId;
                var parent = _parents.SingleOrDefault(p => p.Id == parentId);
                if (parent != null) {
                    await SetParent(_parents.IndexOf(parent));
                }
            }

            var questions = _answers.Select(a => a.Question).ToList();

            try {
                if (_survey.Type == SkinType.Interactive && !_survey.UseExistingQuestionsOnly) {
                    // Interactive surveys also list original questions not yet answered, matched
                    // by question text rather than Id; any error leaves only the answered
                    // questions.
                    questions = questions.Concat(_originalQuestions.Where(q => _answers.All(a => a.Question.Question != q.Question))).ToList();
                }
             } catch (Exception) { }

            // A new, empty record gets answers pre-filled from each question's AnswerDefault.
            // SelectQuestion adds no answer while a required type is not selected, and the
            // question then keeps no default.
            if (questions.Count == 0 && _originalQuestions != null)
            {
                foreach (var question in _originalQuestions)
                {
                    if (question.AnswerDefault != "" && question.AnswerDefault != null)
                    {
                        SelectQuestion(question);
                        var answer = GetAnswerByQuestion(question, false);
                        if (answer != null)
                            answer.FieldData[_survey.PrimaryAnswerFieldId] = question.AnswerDefault;
                    }
                }

            }

            // While recovering, or with no answered questions, the full original list is shown;
            // otherwise only the answered questions and any appended ones.
            BindQuestionData((_isRecovering || questions.Count == 0) ? _originalQuestions : questions);

            // Pending edits are merged now only when no record list is awaited; while
            // _awaitRecords is set the answers come from the load itself.
            if (_isRecovering && !_awaitRecords) {
                RecoverRecord();
            }

            if (_selectedParent != null && _selectedRecord != null) {
                EnableQuestionRecycler(true);
            }

            // For existing records under TypeToParent the type filter is taken from the first
            // question and applied at once.
            if (_survey.TypeToParent && _action != SkinAction.Insert)
            {
                _selectedQuestionType = _questions.First().Type;
                _questionTypeDialogFragment.SetItem(_selectedQuestionType);
                _typeButton.Text = _selectedQuestionType;
                FilterQuestions();
            }
        }

        /// <summary>
        /// An empty or null result keeps the previous _parents, so a failed or empty offline load
        /// does not erase a list already shown.
        /// </summary>
        private async void BindParentData(IList<SurveyParent> parents) {
            if (parents == null || parents.Count == 0) {
                return;
            }

            _parents = parents;

            _parentDialogFragment.FragmentListValues = _parents.Select(p => p.Name).ToList();
            _parentDialogFragment.SelectedItem = _selectedParent?.Name;

            EnableParentButton();

            // Only an Insert with a preselected Id goes on; there _selectedId names the parent to
            // select automatically.
            if (_action != SkinAction.Insert || _selectedId == 0) {
                return;
            }

            var parent = _parents.SingleOrDefault(p => p.Id == _selectedId);
            if (parent != null) {
                await SelectParent(_parents.IndexOf(parent));
            }
        }

        /// <summary>
        /// Values are ignored when the survey has no module fields; otherwise the field and the
        /// dialog get the same dictionary.
        /// </summary>
        private void BindPrimaryModuleFieldValues(IDictionary<string, string> values)
        {
            if (_survey.ModuleFields != null)
                _primaryModuleFieldsDialogFragment.FieldValues = _primaryModuleFieldValues = values;

        }

        /// <summary>
        /// A null argument becomes an empty set, so RelatedDocuments is never null after binding.
        /// The menu item reference is set in OnPrepareOptionsMenu.
        /// </summary>
        protected virtual void BindRelatedDocuments(RelatedDocuments relatedDocuments)
        {
            relatedDocuments = relatedDocuments ?? new RelatedDocuments();

            RelatedDocuments = relatedDocuments;
            var hasRelatedDocuments = relatedDocuments.GetAllRelatedDocuments().Any();
            relatedDocumentsMenuItem.SetVisible(hasRelatedDocuments);
        }

        /// <summary>
        /// Questions are shown sorted by Order. Filters are reset unless TypeToParent holds a
        /// chosen type, which must survive rebinding.
        /// </summary>
        private void BindQuestionData(IList<SurveyQuestion> questions) {
            _questions = questions?.OrderBy(q => q.Order).ToList() ?? new List<SurveyQuestion>();
            if (_selectedQuestionType == null || !_survey.TypeToParent)
            {
                ResetQuestionFilters();
            }

            _questionAdapter.SetData(_questions, _answers);
            _questionAdapter.NotifyDataSetChanged();

            _questionCategoryDialogFragment.FragmentListValues = _questions.Select(question => question.Category).Distinct().ToList();
            _questionCategoryDialogFragment.SelectedItem = _selectedQuestionCategory;

            // Type choices come from the survey's silo items when any exist, skipping blank names;
            // otherwise from the distinct types of the loaded questions.
            if (_survey.TypeSiloItems.Any())
            {
                _questionTypeDialogFragment.FragmentListValues = _survey.TypeSiloItems.Where(x => !string.IsNullOrWhiteSpace(x.Name)).Select(x => x.Name).ToList();

            }
            else
            {
                _questionTypeDialogFragment.FragmentListValues = _questions.Select(question => question.Type).Distinct().ToList();
            }
            _questionTypeDialogFragment.SelectedItem = _selectedQuestionType;

            // The first question's AdditionalQuestions is loaded as HTML into the template view;
            // the callback given to QuestionWebViewClient builds a fresh adapter, attaches it and
            // rebinds the data.
            if (_questions.Count > 0 && _questions[0].AdditionalQuestions != null && _questions[0].AdditionalQuestions != "") {
                var templateWebViewClient = new QuestionWebViewClient(() => {
                    var inputManager = (InputMethodManager)Context.GetSystemService(Android.Content.Context.InputMethodService);
                    _questionAdapter = new QuestionAdapter(_survey, inputManager, Activity);
                    _questionAdapter.QuestionSelected += OnQuestionSelected;
                    _questionRecycler.SetAdapter(_questionAdapter);
                    _questionAdapter.SetData(_questions, _answers);
                    _questionAdapter.NotifyDataSetChanged();
                });
                _templateView.SetWebViewClient(templateWebViewClient);
                _templateView.LoadDataWithBaseURL(null, _questions[0].AdditionalQuestions, "text/html", "utf-8", null);
            }

            // Outside Insert, a single type choice is selected automatically, which also narrows
            // the category list through TypeCallback.
            if (_questionTypeDialogFragment.FragmentListValues.Count == 1 && _action != SkinAction.Insert)
            {
                _selectedQuestionType = _questionTypeDialogFragment.FragmentListValues[0];
                _questionTypeDialogFragment.SelectedItem = _selectedQuestionType;

                TypeCallback(_selectedQuestionType, 0);
            }
        }

        /// <summary>
        /// A null result keeps everything; a null list keeps the old records but still updates the
        /// survey's record type.
        /// </summary>
        private void BindRecordData(Tuple<SurveyRecordType, IList<SurveyRecordPrimitives>> records) {
            if (records == null) {
                return;
            }

            if (records.Item2 != null) {
                _records = records.Item2;
            }

            _survey.RecordType = records.Item1;

            if (_selectedId != 0 && _action != SkinAction.Insert) {
                _selectedRecord = _records.SingleOrDefault(r => r.Id == _selectedId);
                if (_selectedRecord != null) {
                    _recordButton.Text = _selectedRecord.Name;
                }
            } else {
                if (_isRecovering && _selectedRecord != null) {
                    _recordButton.Text = _selectedRecord.Name;
                }
                _recordDialogFragment.Items = _records.Select(r => r.Name).ToList();
                _recordDialogFragment.RecordItems = _survey.RecordItems;
                _recordDialogFragment.RecordType = _survey.RecordType;
            }
        }

        /// <summary>
        /// Backed-up records from an interrupted session become the pending records, and an alert
        /// tells the user they were restored.
        /// </summary>
        private async Task CheckForRecovery() {
            var pendingRecords = await SurveyProvider.GetUnsavedSurveyRecordsAsync(_survey.Id, _appId);
            if (pendingRecords != null && pendingRecords.Count != 0) {
                _isRecovering = true;
                _pendingRecords = pendingRecords;
                new GenericAlertDialog().SetMessage(Resource.String.RECOVERY_ALERT_MSG).SetTitle(Resource.String.RECOVERY_ALERT_TITLE).Show(
                        FragmentManager, "recoveryAlertDialog");
            }
            _shouldRecover = false;
        }

        /// <summary>
        /// A new record has no server Id, only a TempId, which later lookups and SaveAnswersOffline
        /// use to treat it as unsaved.
        /// </summary>
        private async Task CreateRecord(string name) {
            var record = new SurveyRecordPrimitives { Name = name, TempId = Guid.NewGuid().ToString() };
            _records.Add(record);
            _recordDialogFragment.Items = _records.Select(r => r.Name).ToList();
            // It is selected without loading answers, since a new record has none.
            await SelectRecord(_records.Count - 1, false);
        }

        /// <summary>
        /// Called before switching parent or record and when checking for changes, so
        /// tapped-but-empty records are not saved.
        /// </summary>
        private void DismissSelectedRecordIfEmpty() {
            if (_selectedRecord == null || !_pendingRecords.ContainsKey(_selectedRecord)) {
                return;
            }

            var pendingRecord = _pendingRecords[_selectedRecord];

            // An answer is kept when any primary value or any secondary value set holds a
            // non-empty string. An answer whose only value is "" is dropped.
            pendingRecord.Answers = pendingRecord.Answers?.Where(a => {
                return a.FieldData.Values.Any(v => !string.IsNullOrEmpty(v))
                    || a.SecondaryFieldData.Any(sf => sf.ValueDictionary.Values.Any(v => !string.IsNullOrEmpty(v)));
            }).ToList();

            if (pendingRecord.Answers == null || pendingRecord.Answers.Count == 0) {
                // The record itself is removed only when it also has no module field value filled
                // in.
                if (pendingRecord.ModuleFieldValues == null || pendingRecord.ModuleFieldValues.Values.All(string.IsNullOrEmpty)) {
                    _pendingRecords.Remove(_selectedRecord);
                }
            }
        }

        private void EnableParentButton() {
            // Parents can be chosen only when inserting without a preset Id and with at least one
            // parent loaded.
            _parentButton.Enabled = _action == SkinAction.Insert && _selectedId == 0 && _parents != null && _parents.Count != 0;
        }

        private void EnableQuestionRecycler(bool enabled) {
            _questionOverlay.Visibility = enabled ? ViewStates.Gone : ViewStates.Visible;
            // Refreshing the adapter here lets rows redraw for the new enabled state.
            _questionAdapter.NotifyDataSetChanged();
        }

        private void EnableRecordButton() {
            _recordButton.Enabled = _action == SkinAction.Insert ;
        }

        /// <summary>
        /// Category and type filters are combined; a null filter lets every value through.
        /// </summary>
        protected virtual void FilterQuestions(string filter="") {
            var searchedList = _questions.Where(question => (_selectedQuestionCategory == null || question.Category == _selectedQuestionCategory) && (_selectedQuestionType == null || question.Type == _selectedQuestionType))
                .ToList();

            _questionAdapter.SetData(searchedList, _answers, _selectedQuestionType != null);
            _questionAdapter.NotifyDataSetChanged();

            if (filter == "type")
            {
                // The category list shown before narrowing is kept in CopyOfItems.
                _questionCategoryDialogFragment.CopyOfItems = _questionCategoryDialogFragment.FragmentListValues.ToList();
                if (_survey.CategorySiloItems.Any())
                {
                    _questionCategoryDialogFragment.FragmentListValues = _survey.CategorySiloItems.Where(x => !string.IsNullOrWhiteSpace(x.Name)).Select(x => x.Name).ToList();

                }
                else
                {
                    _questionCategoryDialogFragment.FragmentListValues = _questions.Select(question => question.Category).Distinct().ToList();
                }
                if (_questionCategoryDialogFragment.FragmentListValues.Count == 1)
                {
                    _selectedQuestionCategory = _questionCategoryDialogFragment.FragmentListValues[0];
                    _questionCategoryDialogFragment.SelectedItem = _selectedQuestionCategory;

                    CatCallback(_selectedQuestionCategory, 0);
                }
            }
        }

        /// <summary>
        /// An answer matches when its Id or its OriginalQuestionId equals the question's Id. With
        /// several matches SingleOrDefault throws, an alert may be shown, and the first match is
        /// used.
        /// </summary>
        private SurveyAnswer GetAnswerByQuestion(SurveyQuestion question, bool alertOnError) {
            try {
                return _answers.SingleOrDefault(a => a.Id == question.Id || a.OriginalQuestionId == question.Id);
            } catch (InvalidOperationException) {
                if (alertOnError) {
                    new GenericAlertDialog().SetMessage(Resource.String.INVALID_RECORD_MSG).SetTitle(global::Android.Resource.String.DialogAlertTitle).Show(
                            FragmentManager, "ambiguousAnswersDialog");
                }
                return _answers.FirstOrDefault(a => a.Id == question.Id || a.OriginalQuestionId == question.Id);
            }
        }

        protected virtual SurveyRecordPrimitives GetSelectedRecord() {
            // Finds the pending key equal to the selected record by Id (for saved records) or by
            // TempId (for new ones); null when no record is selected.
            return _selectedRecord == null ? null : _pendingRecords.Keys.SingleOrDefault(i => (i.Id != 0 && i.Id == _selectedRecord.Id) || (i.TempId != null && i.TempId == _selectedRecord.TempId));
        }

        /// <summary>
        /// With no connection the local copy is used; a network error also falls back to it. Since
        /// the online task has completed by then, LoadAnswersOffline's running-task check lets it
        /// start.
        /// </summary>
        private async Task LoadAnswers() {
            if (_answerTask != null && !_answerTask.IsCompleted) {
                return;
            }

            if (!IsConnected || OfflineManager.Offline_Status == "offline")
            {
                await LoadAnswersOffline(false);
                return;
            }

            _answerCancellationTokenSource = new CancellationTokenSource();
            _answerTask = SurveyService.GetSurveyAnswersAsync(_selectedRecord.Id, _survey, _answerCancellationTokenSource.Token);

            SurveyRecord surveyRecord;
            try {
                surveyRecord = await _answerTask;
            } catch (TaskCanceledException) {
                return;
            }
            catch (System.Net.WebException)
            {
                await LoadAnswersOffline(false);
                return;
            }
            catch (Exception e) {
                ShowError(e);
                return;
            }

            if (surveyRecord != null) {
                BindAnswerData(surveyRecord.Answers);
                BindPrimaryModuleFieldValues(surveyRecord.ModuleFieldValues);
                BindRelatedDocuments(surveyRecord.RelatedDocuments);

                // Online answers are cached locally as synced, unless the record list is still
                // awaited, in which case LoadRecords saves them once the record is known.
                if (!_awaitRecords) {
                    await SaveAnswersOffline(surveyRecord, _selectedRecord, true);
                }
            }
        }

        /// <summary>
        /// With loadRemotely true, an empty local result for a record with a server Id falls back
        /// to the service; otherwise the wait for records ends here.
        /// </summary>
        private async Task LoadAnswersOffline(bool loadRemotely) {
            if (_answerTask != null && !_answerTask.IsCompleted) {
                return;
            }

            _answerCancellationTokenSource = new CancellationTokenSource();
            _answerTask = SurveyProvider.GetSurveyAnswersAsync(_survey.Id, _selectedRecord, _answerCancellationTokenSource.Token);

            SurveyRecord surveyRecord;
            try {
                surveyRecord = await _answerTask;
            } catch (TaskCanceledException) {
                return;
            } catch (Exception e) {
                ShowError(e);
                return;
            }

            if (surveyRecord != null) {
                BindAnswerData(surveyRecord.Answers);
                BindPrimaryModuleFieldValues(surveyRecord.ModuleFieldValues);
                BindRelatedDocuments(surveyRecord.RelatedDocuments);
            }

            if ((surveyRecord?.Answers == null || surveyRecord.Answers.Count == 0) && _selectedRecord.Id != 0 && loadRemotely) {
                await LoadAnswers();
            } else {
                // Clearing the flag stops LoadRecords from saving answers that were just read from
                // local storage.
                _awaitRecords = false;
            }
        }

        /// <summary>
        /// Parents fetched online are bound first and then cached locally; a failed cache write is
        /// shown but does not undo the binding.
        /// </summary>
        private async Task LoadParents() {
            if (_parentTask != null && !_parentTask.IsCompleted) {
                return;
            }

            if (!IsConnected || OfflineManager.Offline_Status == "offline")
            {
                await LoadParentsOffline(false);
                return;
            }

            _parentCancellationTokenSource = new CancellationTokenSource();
            _parentTask = SurveyService.GetSurveyParentsAsync(_survey.Id, _parentCancellationTokenSource.Token);

            IList<SurveyParent> parents;
            try {
                parents = await _parentTask;
            } catch (TaskCanceledException) {
                return;
            }
            catch (System.Net.WebException) {
                await LoadParentsOffline(false);
                return;
            }
            catch (Exception e) {
                ShowError(e);
                return;
            }

            BindParentData(parents);

            if (parents != null) {
                try {
                    await SurveyProvider.SaveSurveyParentsAsync(parents, _survey.Id);
                } catch (Exception e) {
                    ShowError(e);
                }
            }
        }

        private async Task LoadParentsOffline(bool loadRemotely) {
            if (_parentTask != null && !_parentTask.IsCompleted) {
                return;
            }

            // Any earlier parent request is cancelled before the local read starts.
            _parentCancellationTokenSource?.Cancel();
            _parentCancellationTokenSource = new CancellationTokenSource();
            _parentTask = SurveyProvider.GetSurveyParentsAsync(_survey.Id, _parentCancellationTokenSource.Token);

            IList<SurveyParent> parents;
            try {
                parents = await _parentTask;
            } catch (TaskCanceledException) {
                return;
            } catch (Exception e) {
                ShowError(e);
                return;
            }

            // Binding is posted to the main looper because it updates views and dialogs.
            using (var handler = new Handler(Looper.MainLooper)) {
                handler.Post(() => {
                    BindParentData(parents);
                });
            }

            if ((parents == null || parents.Count == 0) && loadRemotely) {
                await LoadParents();
            }
        }

        /// <summary>
        /// Online questions replace _originalQuestions so later filtering and answer binding use
        /// the parent's own question set.
        /// </summary>
        private async Task LoadQuestions(int skinId, int parentId) {
            if (_questionTask != null && !_questionTask.IsCompleted) {
                return;
            }

            if (!IsConnected || OfflineManager.Offline_Status == "offline")
            {
                await LoadQuestionsOffline(skinId, parentId, false);
                return;
            }

            _questionCancellationTokenSource = new CancellationTokenSource();
            _questionTask = SurveyService.GetSurveyQuestionsAsync(skinId, parentId, _questionCancellationTokenSource.Token);

            IList<SurveyQuestion> questions;
            try {
                questions = await _questionTask;
            } catch (TaskCanceledException) {
                return;
            }
            catch (System.Net.WebException)
            {
                await LoadQuestionsOffline(skinId, parentId, false);
                return;
            }
            catch (Exception e) {
                ShowError(e);
                return;
            }

            // Null questions are bound as an empty list but are not cached.
            _originalQuestions = questions;

            BindQuestionData(questions);

            if (questions != null) {
                try {
                    await SurveyProvider.SaveSurveyQuestionsAsync(questions, skinId, parentId, 0);
                } catch (Exception e) {
                    ShowError(e);
                }
            }
        }

        private async Task LoadQuestionsOffline(int skinId, int parentId, bool loadRemotely) {
            if (_questionTask != null && !_questionTask.IsCompleted) {
                return;
            }

            _questionCancellationTokenSource?.Cancel();
            _questionCancellationTokenSource = new CancellationTokenSource();
            _questionTask = SurveyProvider.GetSurveyQuestionsAsync(skinId, parentId, _questionCancellationTokenSource.Token);

            IList<SurveyQuestion> questions;
            try {
                questions = await _questionTask;
            } catch (TaskCanceledException) {
                return;
            } catch (Exception e) {
                ShowError(e);
                return;
            }

            _originalQuestions = questions;

            BindQuestionData(questions);

            if ((questions == null || questions.Count == 0) && loadRemotely) {
                await LoadQuestions(skinId, parentId);
            }
        }

        /// <summary>
        /// After binding and caching the record list, an answer save that was held back while
        /// waiting for records is done here.
        /// </summary>
        private async Task LoadRecords(int parentId) {
            if (_recordTask != null && !_recordTask.IsCompleted) {
                return;
            }

            if (!IsConnected || OfflineManager.Offline_Status == "offline")
            {
                await LoadRecordsOffline(parentId, false);
                return;
            }

            _recordCancellationTokenSource = new CancellationTokenSource();
            _recordTask = SurveyService.GetSurveyRecordsAsync(_survey.Id, parentId, _recordCancellationTokenSource.Token);

            Tuple<SurveyRecordType, IList<SurveyRecordPrimitives>> records;
            try {
                records = await _recordTask;
            } catch (TaskCanceledException) {
                return;
            }
            catch (System.Net.WebException)
            {
                await LoadRecordsOffline(parentId, false);
                return;
            }
            catch (Exception e) {
                ShowError(e);
                return;
            }

            BindRecordData(records);

            if (records != null) {
                try {
                    await SurveyProvider.SaveSurveyRecordsAsync(records.Item2, _survey, parentId, true);
                } catch (Exception e) {
                    ShowError(e);
                }
            }

            if (_awaitRecords) {
                _awaitRecords = false;

                // The current answers, module field values and related documents are saved as
                // synced under the record just found by BindRecordData.
                var surveyRecord = new SurveyRecord {
                    Answers = _answers,
                    ModuleFieldValues = _primaryModuleFieldValues,
                    RelatedDocuments = RelatedDocuments
                };
                await SaveAnswersOffline(surveyRecord, _selectedRecord, true);
            }
        }

        /// <summary>
        /// Unlike the other offline loaders, this one does not cancel an earlier record request
        /// before starting.
        /// </summary>
        private async Task LoadRecordsOffline(int parentId, bool loadRemotely) {
            if (_recordTask != null && !_recordTask.IsCompleted) {
                return;
            }

            _recordCancellationTokenSource = new CancellationTokenSource();
            _recordTask = SurveyProvider.GetSurveyRecordsAsync(_survey.Id, parentId, _recordCancellationTokenSource.Token);

            Tuple<SurveyRecordType, IList<SurveyRecordPrimitives>> records;
            try {
                records = await _recordTask;
            } catch (TaskCanceledException) {
                return;
            } catch (Exception e) {
                ShowError(e);
                return;
            }

            BindRecordData(records);

            if ((records?.Item2 == null || records.Item2.Count == 0) && loadRemotely) {
                await LoadRecords(parentId);
            }
        }

        /// <summary>
        /// Creates an answer for the tapped question when none exists, makes sure the selected
        /// record has a pending entry holding it, backs up, and then passes the answer on through
        /// QuestionSelected.
        /// </summary>
        private async void OnQuestionSelected(object sender, QuestionAdapter.QuestionSelectedEventArgs e) {

            if (_survey.TypeRequired)
            {
                if (_selectedQuestionType == null || _selectedQuestionType == "")
                {
                    Toast.MakeText(Activity, "Type must be selected", ToastLength.Short).Show();
                    return;
                }
            }

            var answer = GetAnswerByQuestion(e.Question, true);
            if (answer == null) {
                var dateNow = DateTime.Now;
                answer = new SurveyAnswer {
                    AddDate = dateNow,
                    FieldData = new Dictionary<string, string>(),
                    LastUpdateDate = dateNow,
                    OriginalQuestionId = e.Question.Id,
                    ParentId = _selectedParent.Id,
                    Question = e.Question,
                    TempId = Guid.NewGuid().ToString()
                };
                _answers.Add(answer);
            }

            if (answer.SecondaryFieldData == null) {
                answer.SecondaryFieldData = new List<SurveySecondaryValueSet>();
            }

            var record = GetSelectedRecord();
            if (record == null) {
                record = _selectedRecord;
                _pendingRecords[record] = new SurveyRecord {
                    Answers = new List<SurveyAnswer>(),
                    ModuleFieldValues = _primaryModuleFieldValues,
                    RelatedDocuments = RelatedDocuments
                };
            }

            // Comparing by Id or TempId keeps an answer from being added twice when the pending
            // list holds a different object for it.
            if (!_pendingRecords[record].Answers.Any(a => (a.Id != 0 && a.Id == answer.Id) || (a.TempId != null && a.TempId == answer.TempId))) {
                _pendingRecords[record].Answers.Add(answer);
            }

            await BackupRecords();

            QuestionSelected?.Invoke(this, new QuestionSelectedEventArgs(answer));
        }
        /// <summary>
        /// Does the same as OnQuestionSelected without backing up or raising the event;
        /// BindAnswerData uses it to seed default answers.
        /// </summary>
        private void SelectQuestion(SurveyQuestion question)
        {
            if (_survey.TypeRequired)
            {
                if (_selectedQuestionType == null || _selectedQuestionType == "")
                {
                    Toast.MakeText(Activity, "Type must be selected", ToastLength.Short).Show();
                    return;
                }
            }

            var answer = GetAnswerByQuestion(question, true);
            if (answer == null)
            {
                var dateNow = DateTime.Now;
                answer = new SurveyAnswer
                {
                    AddDate = dateNow,
                    FieldData = new Dictionary<string, string>(),
                    LastUpdateDate = dateNow,
                    OriginalQuestionId = question.Id,
                    ParentId = _selectedParent.Id,
                    Question = question,
                    TempId = Guid.NewGuid().ToString()
                };
                _answers.Add(answer);
            }

            if (answer.SecondaryFieldData == null)
            {
                answer.SecondaryFieldData = new List<SurveySecondaryValueSet>();
            }

            var record = GetSelectedRecord();
            if (record == null)
            {
                record = _selectedRecord;
                _pendingRecords[record] = new SurveyRecord
                {
                    Answers = new List<SurveyAnswer>(),
                    ModuleFieldValues = _primaryModuleFieldValues,
                    RelatedDocuments = RelatedDocuments
                };
            }

            if (!_pendingRecords[record].Answers.Any(a => (a.Id != 0 && a.Id == answer.Id) || (a.TempId != null && a.TempId == answer.TempId)))
            {
                _pendingRecords[record].Answers.Add(answer);
            }
         
        }

        /// <summary>
        /// Each backed-up answer either overwrites the values of the matching loaded answer,
        /// matched by Id or TempId, or is appended when it has no match. Module field values and
        /// related documents are restored from the backup too.
        /// </summary>
        private void RecoverRecord() {
            var pendingRecord = _pendingRecords.Keys.SingleOrDefault(k => (k.Id != 0 && k.Id == _selectedRecord.Id) || (k.TempId != null && k.TempId == _selectedRecord.TempId));
            if (pendingRecord != null) {
                var answersToAdd = new List<SurveyAnswer>();
                if (_pendingRecords[pendingRecord].Answers != null) {
                    foreach (var pendingAnswer in _pendingRecords[pendingRecord].Answers) {
                        var answer = _answers.SingleOrDefault(a => (a.Id != 0 && a.Id == pendingAnswer.Id) || (a.TempId != null && a.TempId == pendingAnswer.TempId));
                        if (answer == null) {
                            answersToAdd.Add(pendingAnswer);
                        } else {
                            answer.FieldData = pendingAnswer.FieldData;
                            answer.SecondaryFieldData = pendingAnswer.SecondaryFieldData;
                        }
                    }
                }
                foreach (var answerToAdd in answersToAdd) {
                    _answers.Add(answerToAdd);
                }
                BindPrimaryModuleFieldValues(_pendingRecords[pendingRecord].ModuleFieldValues);
                if (_pendingRecords[pendingRecord].RelatedDocuments != null)
                {
                    BindRelatedDocuments(_pendingRecords[pendingRecord].RelatedDocuments);
                }
            }
        }

        /// <summary>
        /// Clears both filters and puts back the default button texts.
        /// </summary>
        private void ResetQuestionFilters() {
            _selectedQuestionCategory = _selectedQuestionType = null;
            _categoryButton.SetText(2131623994);
            _typeButton.SetText(2131623995);
        }

        /// <summary>
        /// Unsaved or new records (Id 0 or a TempId) are written as records first so the answers
        /// have an owner row, under the parent of their answers, else the selected parent.
        /// Returns false, with the error shown, when either write failed.
        /// </summary>
        public async Task<bool> SaveAnswersOffline(SurveyRecord surveyRecord, SurveyRecordPrimitives record, bool synced) {
            var saved = true;
            // A record with no server Id, or one carrying a TempId, is written as a record row
            // before its answers.
            if (record.Id == 0 || record.TempId != null) {
                try {
                    // The parent comes from the first answer with a non-zero ParentId; with no
                    // such answer the selected parent is used.
                    var parentId = surveyRecord.Answers?.FirstOrDefault(a => a.ParentId != 0)?.ParentId ?? _selectedParent.Id;
                    await SurveyProvider.SaveSurveyRecordsAsync(new List<SurveyRecordPrimitives> { record }, _survey, parentId, false);
                } catch (Exception e) {
                    ShowError(e);
                    saved = false;
                }
            }

            try {
                await SurveyProvider.SaveSurveyAnswersAsync(surveyRecord, _survey.Id, record, synced);
            } catch (Exception e) {
                ShowError(e);
                saved = false;
            }
            return saved;
        }

        /// <summary>
        /// Choosing the parent already selected does nothing. Otherwise the current record and its
        /// answers are cleared and the record list is rebuilt for the new parent.
        /// </summary>
        private async Task SelectParent(int index) {
            if (_selectedParent == _parents[index]) {
                return;
            }

            DismissSelectedRecordIfEmpty();

            _selectedParent = _parents[index];
            _parentButton.Text = _selectedParent.Name;

            EnableRecordButton();

            ResetQuestionFilters();

            if (_selectedRecord != null) {
                _selectedRecord = null;
                _recordButton.SetText(2131623996);
                _answers.Clear();

                EnableQuestionRecycler(false);
            }

            // In Insert mode the record list comes from pending records whose first answer belongs
            // to this parent, not from storage.
            if (_action == SkinAction.Insert) {
                // A pending record with an empty answer list, such as one created from the module
                // fields dialog, has no parent and is not listed.
                BindRecordData(new Tuple<SurveyRecordType, IList<SurveyRecordPrimitives> >(_survey.RecordType, _pendingRecords.Where(r => r.Value.Answers?.FirstOrDefault()?.ParentId == _selectedParent.Id).Select(r => r.Key).ToList()));
            } else {
                await LoadRecords(_selectedParent.Id);
            }

            // Interactive surveys keep their embedded questions; the others load questions per
            // parent.
            if (_survey.Type != SkinType.Interactive) {
                await LoadQuestions(_survey.Id, _selectedParent.Id);
            }

            // For date records, a record named with today's date in MM/dd/yyyy form is created and
            // selected at once.
            if (_recordDialogFragment.RecordType == SurveyRecordType.date)
            {
                await CreateRecord(System.DateTime.Today.ToString("MM/dd/yyyy"));
            }
        }

        /// <summary>
        /// Maps a name from the parent dialog to its index; the first parent with that name is
        /// used.
        /// </summary>
        private async Task SelectParent(string value) {
            var parent = _parents.FirstOrDefault(x => x.Name == value);
            await SelectParent(_parents.IndexOf(parent));
        }

        /// <summary>
        /// Selecting the record already selected does nothing. Empty pending data of the previous
        /// record is dropped before the switch.
        /// </summary>
        private async Task SelectRecord(int index, bool loadAnswers) {
            if (_selectedRecord == _records[index]) {
                return;
            }

            DismissSelectedRecordIfEmpty();

            var recordWasAlreadySelected = _selectedRecord != null;

            SetRecord(index);
            _answers?.Clear();
            BindQuestionData(_questions);

            if (loadAnswers) {
                // With a preselected Id the answers come from the service; otherwise from the
                // pending record, if one exists for this key.
                if (_selectedId != 0) {
                    await LoadAnswers();
                } else if (_pendingRecords.ContainsKey(_selectedRecord)) {
                    BindAnswerData(_pendingRecords[_selectedRecord].Answers);
                    BindPrimaryModuleFieldValues(_pendingRecords[_selectedRecord].ModuleFieldValues);
                    BindRelatedDocuments(_pendingRecords[_selectedRecord].RelatedDocuments);
                }
            } else {
                // A new record starts with no answers, and BindAnswerData may seed defaults; any
                // error there is ignored.
                try
                {
                    BindAnswerData(null);
                } catch (Exception) {}
                // Module field values are reset only when moving from another record, so values
                // entered before the first record was chosen are kept.
                if (recordWasAlreadySelected) {
                    BindPrimaryModuleFieldValues(null);
                }
            }
        }

        private async Task SelectRecord(int index) {
            await SelectRecord(index, true);
        }

        /// <summary>
        /// Unlike SelectParent, this keeps the selected record and answers and does not rebuild the
        /// Insert record list; it is used to re-apply a known parent.
        /// </summary>
        private async Task SetParent(int index) {
            _selectedParent = _parents[index];
            _parentButton.Text = _selectedParent.Name;

            EnableRecordButton();

            ResetQuestionFilters();

            if (_action != SkinAction.Insert) {
                await LoadRecords(_selectedParent.Id);
            }

            if (_survey.Type != SkinType.Interactive) {
                await LoadQuestions(_survey.Id, _selectedParent.Id);
            } else if (_answers != null && _selectedRecord != null) {
                EnableQuestionRecycler(true);
            }
        }

        /// <summary>
        /// Filters are reset before the selection changes; the list is enabled only when answers
        /// and a parent are present.
        /// </summary>
        private void SetRecord(int index) {
            ResetQuestionFilters();

            _selectedRecord = _records[index];
            _recordButton.Text = _selectedRecord.Name;

            if (_answers != null && _selectedParent != null) {
                EnableQuestionRecycler(true);
            }
        }

        public bool ShouldPromtPrimaryModuleField {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Decides whether module fields must be shown before leaving. Under Condition, the value
        /// of the condition field is compared with the configured value; a missing field means no
        /// prompt.
        /// </summary>
        public bool ShouldShowPrimaryModuleFieldsOnDismiss() {
            var conditionFieldId = _survey.ModuleFieldsShowConditionFieldId;

            var shouldShowFields = false;
            if (_survey.ShowModuleFieldsOnExit == SurveyModuleFieldsShowStatus.Always) {
                shouldShowFields = true;
            } else if (_survey.ShowModuleFieldsOnExit == SurveyModuleFieldsShowStatus.Condition) {
                if (_primaryModuleFieldValues != null && _primaryModuleFieldValues.ContainsKey(conditionFieldId)) {
                    if (_survey.ModuleFieldsShowCondition == SurveyModuleFieldsShowCondition.EqualTo) {
                        shouldShowFields = _primaryModuleFieldValues[conditionFieldId] == _survey.ModuleFieldsShowConditionFieldValue;
                    } else if (_survey.ModuleFieldsShowCondition == SurveyModuleFieldsShowCondition.NotEqualTo) {
                        shouldShowFields = _primaryModuleFieldValues[conditionFieldId] != _survey.ModuleFieldsShowConditionFieldValue;
                    }
                }
            }

            // When a prompt is due it is shown here and the flag is set, so the caller's next
            // attempt saves.
            if (shouldShowFields) {
                ShowPrimaryModuleFieldsAlert(this._survey.ModuleFieldsMessageOnExit);
                _isPrimaryModuleFieldsMessageOnExitShown = true;
            }

            return shouldShowFields;
        }

        private void ShowPrimaryModuleFields() {
            _primaryModuleFieldsDialogFragment.Show(FragmentManager, "primaryModuleFieldsDialog");
        }

        private void ShowDocumentRelated() {
            _relatedDocumentsDialogFragment = new RelatedDocumentsDialogFragment();
            // The documents are handed to the dialog through a static property before it is shown.
            RelatedDocumentsDialogFragment.RelatedDocument = RelatedDocuments;
            _relatedDocumentsDialogFragment.Show(FragmentManager, "_documentRelatedDialogFragment");
        }

        /// <summary>
        /// The alert's OK button opens the module fields dialog; any exception while showing it is
        /// ignored.
        /// </summary>
        private void ShowPrimaryModuleFieldsAlert(string message) {
            try {
                new GenericAlertDialog().SetDismissCallback(() => ShowPrimaryModuleFields()).SetMessage(message).Show(FragmentManager,
                        "primaryModuleFieldsAlertDialog"
                        );
            } catch {}
        }

        private void InitViewElementsForLayout(View questionView) {
            _templateView = questionView.FindViewById<WebView>(Resource.Id.templateView);
            _parentButton = questionView.FindViewById<Button>(Resource.Id.parentButton);
            _recordButton = questionView.FindViewById<Button>(Resource.Id.recordButton);
            _categoryButton = questionView.FindViewById<Button>(Resource.Id.categoryButton);
            _typeButton = questionView.FindViewById<Button>(Resource.Id.typeButton);
            _questionRecycler = questionView.FindViewById<RecyclerView>(Resource.Id.questionRecycler);
            _questionOverlay = questionView.FindViewById(Resource.Id.questionOverlay);
        }

        private void SetFontsForView(int size = 3)
        {
            FontHelper.SetFontSize(_parentButton, size);
            FontHelper.SetFontSize(_categoryButton, size);
            FontHelper.SetFontSize(_typeButton, size);
            FontHelper.SetFontSize(_recordButton, size);
        }

        /// <summary>
        /// Each picker button opens its dialog; the dialogs' callbacks then apply the choice.
        /// </summary>
        private void InitElementEvents() {
            _parentButton.Click += delegate { _parentDialogFragment.Show(FragmentManager, "parentDialog"); };
            _typeButton.Click += delegate { _questionTypeDialogFragment.Show(FragmentManager, "typeDialog"); };
            _categoryButton.Click += delegate { _questionCategoryDialogFragment.Show(FragmentManager, "categoryDialog"); };
            _recordButton.Click += delegate { _recordDialogFragment.Show(FragmentManager, "recordDialog"); };
        }

        /// <summary>
        /// When the dialog is done, its values become the fragment's module field values and are
        /// attached to the selected pending record, creating one with no answers when the record
        /// has none yet.
        /// </summary>
        private PrimaryModuleFieldsDialogFragment InitPrimaryModuleFieldsDialogFragment() {
            var primaryModuleFieldsDialogFragment = new PrimaryModuleFieldsDialogFragment(){Survey = _survey,ReadOnly = SkinIsReadOnly};
            primaryModuleFieldsDialogFragment.DoneButtonClick += formValues => {
                _primaryModuleFieldValues = formValues;
                var record = GetSelectedRecord();
                if (record != null) {
                    _pendingRecords[record].ModuleFieldValues = _primaryModuleFieldValues;
                    _pendingRecords[record].RelatedDocuments = RelatedDocuments;
                } else { // prepopulating keys that we don't have
                    if (_selectedRecord != null) {
                        _pendingRecords[_selectedRecord] = new SurveyRecord() { Answers = new List<SurveyAnswer>() };
                        _pendingRecords[_selectedRecord].ModuleFieldValues = _primaryModuleFieldValues;
                        _pendingRecords[_selectedRecord].RelatedDocuments = RelatedDocuments;
                    }
                }
            };

            return primaryModuleFieldsDialogFragment;
        }

        /// <summary>
        /// A simple alert whose message can be a resource id or a string; the id wins when it is
        /// non-zero. The title is set only when an id is given, and OK runs the dismiss callback.
        /// </summary>
        private class GenericAlertDialog: BaseDialogFragment {
            private Action _dismissCallback;
            private string _message;
            private int _messageId;
            private int _titleId;

            public override Dialog OnCreateDialog(Bundle savedInstanceState) {
                var alertDialog = new Android.Support.V7.App.AlertDialog.Builder(Activity).SetPositiveButton(global::Android.Resource.String.Ok, (sender, e) => { _dismissCallback?.Invoke(); });

                if (_titleId != 0) {
                    alertDialog.SetTitle(_titleId);
                }

                if (_messageId != 0) {
                    alertDialog.SetMessage(_messageId);
                } else {
                    alertDialog.SetMessage(_message);
                }

                return alertDialog.Create();
            }

            /// <summary>
            /// Each setter returns the same dialog so calls can be chained before Show.
            /// </summary>
            public GenericAlertDialog SetDismissCallback(Action callback) {
                _dismissCallback = callback;
                return this;
            }

            public GenericAlertDialog SetMessage(int messageId) {
                _messageId = messageId;
                return this;
            }

            public GenericAlertDialog SetMessage(string message) {
                _message = message;
                return this;
            }

            public GenericAlertDialog SetTitle(int titleId) {
                _titleId = titleId;
                return this;
            }
        }
    }
}
