/*
 * Drives an LLM chat panel inside Excel that turns user requests into VBA runs. A send adds the
 * user text to the bound message list and also to a separate conversation that goes to
 * Client.Send, wrapped with the open workbooks' structure when that structure has changed. The
 * reply is parsed and then either run as VBA, answered with requested column data, or left as
 * text. A run that fails with a retryable state feeds the error back to the model for another
 * attempt, up to MAX_RETRY times. A successful run switches to a confirm panel where the user
 * keeps the change, saves it as a workflow task, or rejects it. While a turn runs, the panel
 * publishes a ChatBusyEvent for its own window and completes that event's task when the turn ends;
 * before running code it waits on any pending WorkflowBusyEvent.
 */
using ExcelFlow.Events;
using ExcelFlow.LLM;
using ExcelFlow.Local;
using ExcelFlow.Models;
using ExcelFlow.Windows;
using Prism.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace ExcelFlow.ViewModels
{
    public class ChatPanelVM : INotifyPropertyChanged, IDisposable
    {
        Dispatcher _viewDispatcher;
        /// <summary>
        /// Assigned only in CreateWorkflowAsync, so it stays null until the first save creates a
        /// workflow.
        /// </summary>
        WorkflowService _workflowService;
        private readonly IEventAggregator _eventAggregator;

        public Conversation Conversation { get; set; }
        /// <summary>
        /// Messages shown in the chat list; Conversation.Messages refers to this same collection.
        /// </summary>
        public ObservableCollection<Models.Message> LocalMessages { get; }
        /// <summary>
        /// Default view over LocalMessages that hides entries whose role equals SYSTEM_TO_API_ROLE.
        /// </summary>
        public ICollectionView FilterOutRoleSystemMessages { get; }
        /// <summary>
        /// -1 means no workflow has been created by this panel yet; OnSaveConfirm creates one on
        /// the first save.
        /// </summary>
        private int _workflowId = -1;
        /// <summary>
        /// Conversation sent to the model. It starts with the system prompt and then receives user
        /// turns, assistant replies, execution errors, requested data and confirm/reject feedback.
        /// Each assistant reply is the same object that is shown in LocalMessages.
        /// </summary>
        private List<Models.Message> _remoteConversation = new List<Models.Message>();
        /// <summary>
        /// Hwnd of the Excel window. It tags published events and filters subscribed ones, so
        /// events from other windows are ignored.
        /// </summary>
        private readonly string _currentWindowHwnd;

        /// <summary>
        /// True while OnSend awaits a turn; it keeps the send button off.
        /// </summary>
        private bool _isReceivingFromLLM;

        /// <summary>
        /// Workbook description last sent to the model; a new user message is wrapped with the
        /// structure only when this value differs.
        /// </summary>
        private string _excelStructure;

        private string _userMessageText;
        public string UserMessage
        {
            get => _userMessageText;
            set
            {
                if (_userMessageText != value)
                {
                    _userMessageText = value;
                    OnPropertyChanged(nameof(UserMessage));
                    OnUserMessageChanged();
                }
            }
        }

        private bool _isSendButtonEnabled;
        public bool IsSendButtonEnabled
        {
            get => _isSendButtonEnabled;
            set
            {
                if (_isSendButtonEnabled != value)
                {
                    // Stores value && !_isReceivingFromLLM, so a request to enable the button
                    // during a receive stores false.
                    _isSendButtonEnabled = value && !_isReceivingFromLLM;
                    OnPropertyChanged(nameof(IsSendButtonEnabled));
                }
            }
        }

        private bool _isRefreshButtonEnabled = true;
        public bool IsRefreshButtonEnabled
        {
            get => _isRefreshButtonEnabled;
            set
            {
                if (_isRefreshButtonEnabled != value)
                {
                    _isRefreshButtonEnabled = value;
                    OnPropertyChanged(nameof(IsRefreshButtonEnabled));
                }
            }
        }

        /// <summary>
        /// The chat and confirm panels are switched by these Visibility names; ShowChatBox and
        /// ShowConfirmPanel keep exactly one of them Visible.
        /// </summary>
        private string _chatPanelVisibility = Visibility.Visible.ToString();
        public string ChatPanelVisibility
        {
            get => _chatPanelVisibility;
            set
            {
                if (_chatPanelVisibility != value)
                {
                    _chatPanelVisibility = value;
                    OnPropertyChanged(nameof(ChatPanelVisibility));
                }
            }
        }

        private string _confirmPanelVisibility = Visibility.Hidden.ToString();
        public string ConfirmPanelVisibility
        {
            get => _confirmPanelVisibility;
            set
            {
                if (_confirmPanelVisibility != value)
                {
                    _confirmPanelVisibility = value;
                    OnPropertyChanged(nameof(ConfirmPanelVisibility));
                }
            }
        }

        public ICommand SendCommand { get; }
        public ICommand ConfirmCommand { get; }
        public ICommand ConfirmAndSaveCommand { get; }
        public ICommand RejectCommand { get; }
        public ICommand RefreshCommand { get; }

        /// <summary>
        /// True from the start of a send until ReleaseChatBusy. _chatBusyEvent holds the last
        /// ChatBusyEvent published, and ReleaseChatBusy completes its BusyTcs.
        /// </summary>
        private bool _chatIsBusy;
        private ChatBusyEvent _chatBusyEvent;
        private SubscriptionToken _workflowBusyToken;
        /// <summary>
        /// Latest WorkflowBusyEvent received for this window; only the key _currentWindowHwnd is
        /// ever used. WaitForWorkflowIdle awaits the stored event and then removes it.
        /// </summary>
        private readonly ConcurrentDictionary<string, WorkflowBusyEvent> _workflowBusyConfirmations = new ConcurrentDictionary<string, WorkflowBusyEvent>();
        private readonly SubscriptionToken _workflowPanelOnloadToken;
        private readonly VBAService _vbaService;
        /// <summary>
        /// Set when the user sends requested column data; OnSaveConfirm stores data mappings in the
        /// task only then. Confirm, save, reject and cancel each clear it.
        /// </summary>
        private bool _isDataRequired;

        /// <summary>
        /// The counter is checked before it is incremented, so with 5 the first run plus five
        /// retries can execute before the panel gives up.
        /// </summary>
        private const int MAX_RETRY = 5;
        private int _retryCount = 0;

        public ChatPanelVM(Dispatcher dispatcher, IEventAggregator eventAggregator)
        {
            _viewDispatcher = dispatcher;
            _eventAggregator = eventAggregator;


            // The hwnd is read once, so this view model belongs to one Excel window.
            _currentWindowHwnd = Globals.ThisAddIn.Application.Hwnd.ToString();
            Conversation = new Conversation();

            // The VBA service is bound to the workbook that is active when the panel is
            // constructed.
            _vbaService = new VBAService(Globals.ThisAddIn.Application.ActiveWorkbook);
            LocalMessages = new ObservableCollection<Models.Message>();
            this.InitProperties();
            FilterOutRoleSystemMessages = CollectionViewSource.GetDefaultView(LocalMessages);
            // Filter: Exclude messages whose Role is "system"
            FilterOutRoleSystemMessages.Filter = item => ((Models.Message)item).Role != ChatHelper.SYSTEM_TO_API_ROLE;

            SendCommand = new RelayCommand(OnSend, CanSend);
            ConfirmCommand = new RelayCommand(OnConfirm);
            ConfirmAndSaveCommand = new RelayCommand(OnSaveConfirm);
            RejectCommand = new RelayCommand(OnReject);
            RefreshCommand = new RelayCommand(OnRefresh);

            IsSendButtonEnabled = false;

            // The filter predicates accept only events whose WindowHwnd is this window's, so
            // several Excel windows sharing one aggregator don't react to each other.
            _workflowPanelOnloadToken = _eventAggregator.GetEvent<WorkflowPanelOnloadEvent>().Subscribe(OnWorkflowPanelOnload, IsCurrentWindow);
            _workflowBusyToken = _eventAggregator.GetEvent<PubSubEvent<WorkflowBusyEvent>>().Subscribe(OnWorkflowBusy, IsCurrentWindow);

            // The welcome text goes only to the UI list, not to the model conversation.
            LocalMessages.Add(new Models.Message(ChatHelper.ASSISTANT_TO_UI_ROLE, ChatHelper.WELCOME_MESSAGE));
        }

        /// <summary>
        /// Links the Conversation model to the UI list and seeds the model conversation with the
        /// system prompt; OnRefresh calls it again after clearing both lists.
        /// </summary>
        private void InitProperties()
        {
            Conversation.Messages = this.LocalMessages;
            _remoteConversation.Add(new Models.Message(ChatHelper.SYSTEM_TO_API_ROLE, ChatHelper.SYSTEM_PROMPT));
        }

        public void PublishOnloadEvent()
        {
            _eventAggregator.GetEvent<ChatPanelOnloadEvent>().Publish(new Payload { WindowHwnd = _currentWindowHwnd });
        }

        /// <summary>
        /// If a workflow panel for this window loads mid-turn, the busy state is published again so
        /// that panel sees it; this replaces _chatBusyEvent with a new instance.
        /// </summary>
        private void OnWorkflowPanelOnload(Payload payload)
        {
            if (_chatIsBusy) { PublishBusyEvent(); }
        }

        private bool IsCurrentWindow(Payload payload)
        {
            return payload.WindowHwnd == _currentWindowHwnd;
        }

        private void OnWorkflowBusy(WorkflowBusyEvent busyEvent)
        {
            // A newer busy notice overwrites an older one that is still stored.
            _workflowBusyConfirmations[_currentWindowHwnd] = busyEvent;
        }

        private bool IsCurrentWindow(WorkflowBusyEvent busyEvent)
        {
            return busyEvent.WindowHwnd == _currentWindowHwnd;
        }

        private void PublishBusyEvent()
        {
            // Each call creates a fresh ChatBusyEvent, so ReleaseChatBusy completes only the most
            // recent one.
            _chatBusyEvent = new ChatBusyEvent { WindowHwnd = _currentWindowHwnd };
            _eventAggregator.GetEvent<PubSubEvent<ChatBusyEvent>>().Publish(_chatBusyEvent);
        }
        private async void OnSend()
        {
            // Send and refresh stay off until StartSendingMessage returns. When code runs
            // successfully, the chat itself stays busy after that point, until the confirm panel
            // is answered.
            IsSendButtonEnabled = false;
            _isReceivingFromLLM = true;
            IsRefreshButtonEnabled = false;

            await StartSendingMessage();
            _isReceivingFromLLM = false;
            // Recomputes the send state now that the flag is cleared. ProcessUserMessage emptied
            // the text, so send normally stays off until the user types again.
            OnUserMessageChanged();
            IsRefreshButtonEnabled = true;
        }

        private void OnUserMessageChanged()
        {
            // Whitespace-only text counts as empty: "  " trims to "" and disables send.
            // InvalidateRequerySuggested makes WPF query CanSend again.
            IsSendButtonEnabled = !string.IsNullOrEmpty(UserMessage) && UserMessage.Trim() != "" && !_isReceivingFromLLM;
            CommandManager.InvalidateRequerySuggested();
        }

        private bool CanSend()
        {
            return IsSendButtonEnabled;
        }

        /// <summary>
        /// Keeps the executed change: it calls DumpTempStoredSheets, returns to the chat box, tells
        /// the model the code worked, and ends the turn so a waiting workflow can proceed.
        /// </summary>
        private void OnConfirm()
        {
            _vbaService.DumpTempStoredSheets();
            ShowChatBox();
            _remoteConversation.Add(new Models.Message(ChatHelper.USER_TO_API_ROLE, ChatHelper.VBA_FEEDBACK_GOOD));
            ReleaseChatBusy();
            _isDataRequired = false;
        }

        /// <summary>
        /// Works like confirm but also saves the last assistant reply's VBA as a task in this
        /// panel's workflow. The last remote message is the reply that produced the run, because
        /// the success path appends nothing after it, even after retries.
        /// </summary>
        private async void OnSaveConfirm()
        {
            _vbaService.DumpTempStoredSheets();
            ShowChatBox();
            if (_remoteConversation.Count == 0) return;
            var assistantMsg = _remoteConversation[_remoteConversation.Count - 1];

            var response = ParseAndValidateResponse(assistantMsg);
            if (response == null) return;

            var taskName = response.Metadata.Description;
            var relevantSheets = response.Metadata.Workbooks;
            var vbaCode = response.VbaCode;
            var dataMappingsString = ExcelFlowResponseParser.GetDataMappingsString(response);

            Models.Message execMsg = new Models.Message(ChatHelper.SYSTEM_TO_UI_ROLE, "正在保存...", true);
            LocalMessages.Add(execMsg);


            // A workflow is created on the first save. One is also created when
            // GetWorkflowByIdAsync returns null for the stored id.
            if (_workflowId == -1)
            {
                await CreateWorkflowAsync();
            }

            var workflow = await _workflowService.GetWorkflowByIdAsync(_workflowId);
            if (workflow == null)
            {
                await CreateWorkflowAsync();
            }
            // The relevant-workbook entries are joined with ';', and a null list gives "". Data
            // mappings are kept only when column data was sent during this turn.
            var taask = new Models.Taask
            {
                Name = taskName ?? "(empty taask)",
                RelevantSheets = relevantSheets == null ? "" : string.Join(";", relevantSheets),
                VbaCode = vbaCode,
                WorkflowId = _workflowId,
                DataMappings = this._isDataRequired ? dataMappingsString : "",
            };

            await _workflowService.AddTaaskAsync(taask);

            execMsg.Content = $"Taask_{taask.Name} saved!";
            execMsg.ShowOK();

            _remoteConversation.Add(new Models.Message(ChatHelper.USER_TO_API_ROLE, ChatHelper.VBA_FEEDBACK_GOOD));
            // Tells subscribers for this window that the workflow changed.
            _eventAggregator.GetEvent<WorkflowUpdatedEvent>().Publish(new Payload { WindowHwnd = _currentWindowHwnd });

            ReleaseChatBusy();
            _isDataRequired = false;
        }

        private void OnReject()
        {
            // Mirrors confirm, but it calls RestoreSheets instead of DumpTempStoredSheets and
            // reports VBA_FEEDBACK_BAD to the model.
            _vbaService.RestoreSheets();
            ShowChatBox();
            _remoteConversation.Add(new Models.Message(ChatHelper.USER_TO_API_ROLE, ChatHelper.VBA_FEEDBACK_BAD));
            ReleaseChatBusy();
            _isDataRequired = false;
        }

        /// <summary>
        /// Ends the chat turn: the chat is no longer busy, and a workflow waiting on it may run.
        /// </summary>
        private void ReleaseChatBusy()
        {
            _chatIsBusy = false;
            // TrySetResult makes a second release a no-op, and the null check covers a release
            // before any busy event was published.
            _chatBusyEvent?.BusyTcs.TrySetResult(true);
        }

        private void OnRefresh()
        {
            // Starts a new chat: it clears both lists and forgets the sent workbook structure, so
            // the next message includes the structure again. The workflow id is kept, so later
            // saves still go to the same workflow.
            LocalMessages.Clear();
            _remoteConversation.Clear();
            _excelStructure = null;
            this.InitProperties();
        }

        private async Task CreateWorkflowAsync()
        {
            // Uses the add-in's shared WorkflowService and names the workflow after the active
            // workbook; the returned id is kept for all later saves.
            _workflowService = Globals.ThisAddIn.WorkflowService;
            var workflow = new Models.Workflow
            {
                Name = "新工作流",
                FileName = ExcelService.GetActiveWorkbookName(),
            };
            _workflowId = await _workflowService.AddWorkflowAsync(workflow);
        }

        private async Task StartSendingMessage()
        {
            // Busy is published before the user message is appended and sent, so a workflow panel
            // sees the chat as busy for the whole turn.
            _retryCount = 0;
            _chatIsBusy = true;
            PublishBusyEvent();
            ProcessUserMessage();
            await SendConversationWithErrorAndProcess();
        }

        private async Task<Models.Message> SendConversation()
        {
            // An empty pending assistant message goes to the UI first and Client.Send fills it in.
            // Only on success is it appended to the remote conversation; on failure it is swapped
            // for an alert and null is returned, leaving no reply in the remote conversation.
            var assistantMsg = new Models.Message(ChatHelper.ASSISTANT_TO_UI_ROLE, "", true);
            // Invoke makes the bound collection change on the view's thread, whatever thread calls
            // this.
            _viewDispatcher.Invoke(() =>
            {
                LocalMessages.Add(assistantMsg);

            });

            try
            {
                await Client.Send(_remoteConversation, assistantMsg);
            }
            catch (Exception e)
            {
                var errorMsg = new Models.Message(ChatHelper.SYSTEM_TO_UI_ROLE, Resource.RequestFailed + e.Message);
                errorMsg.ShowAlert();
                _viewDispatcher.Invoke(() =>
                {
                    LocalMessages.Add(errorMsg);
                    return LocalMessages.Remove(assistantMsg);
                });
                return null;
            }

            this._remoteConversation.Add(assistantMsg);

            return assistantMsg;
        }

        private async Task SendConversationWithErrorAndProcess()
        {
            // Sends and then processes the reply. A failed send, or any exception from parsing or
            // running, resets the retry count and releases busy, with the error shown as an alert.
            try
            {
                var responseMessage = await SendConversation();
                if (responseMessage == null)
                {
                    _retryCount = 0;
                    ReleaseChatBusy();
                    return;
                }
                await ParseAndExecute(responseMessage);

            }
            catch (Exception e)
            {
                var errorMsg = new Models.Message(ChatHelper.SYSTEM_TO_UI_ROLE, e.Message);
                errorMsg.ShowAlert();
                _viewDispatcher.Invoke(() => { LocalMessages.Add(errorMsg); });
                _retryCount = 0;
                ReleaseChatBusy();
            }
        }

        private async Task ParseAndExecute(Models.Message responseMessage)
        {
            // Created up front, but it reaches the UI only on the invalid-reply and code paths.
            Models.Message execMsg = new Models.Message(ChatHelper.SYSTEM_TO_UI_ROLE, "正在执行 ...", true);
            var response = ParseAndValidateResponse(responseMessage);
            if (response == null)
            {
                _retryCount = 0;
                execMsg.Content = "响应无效! 请检查 AI 响应.";
                execMsg.ShowAlert();
                _viewDispatcher.Invoke(() =>
                {
                    LocalMessages.Add(execMsg);
                });
                ReleaseChatBusy();
                return;
            }


            // Code is run and a data request opens the data modal; any other response type just
            // ends the turn.
            switch (response.ResponseType)
            {
                case ResponseType.Code:
                    await ParseAndExecuteWithErrorHandle(response.VbaCode, execMsg);
                    break;
                case ResponseType.DataRequest:
                    ParseAndRequestData(response);
                    break;
                default:
                    _retryCount = 0;
                    ReleaseChatBusy();
                    break;
            }
        }

        private async Task ParseAndExecuteWithErrorHandle(string vbaCode, Models.Message execMsg)
        {
            _viewDispatcher.Invoke(() =>
            {
                LocalMessages.Add(execMsg);
            });
            // Waits both for the workflow panel to finish a pending run and for the VBA editor
            // check to pass; the two run concurrently, and execution starts when both complete.
            await Task.WhenAll(WaitForWorkflowIdle(), GetCodeConfirm());
            var execState = await _vbaService.ExecuteAsync(vbaCode);
            // Success leaves the chat busy and shows the confirm panel, whose buttons release it.
            // OtherError ends the turn without a retry, and every other state sends the error back
            // to the model for a new attempt.
            switch (execState.State)
            {
                case VBAExecuteState.STATE.Success:
                    execMsg.Content = "运行成功！";
                    execMsg.ShowOK();
                    ShowConfirmPanel();
                    _retryCount = 0;
                    break;
                case VBAExecuteState.STATE.OtherError:
                    execMsg.Content = "点击[取消]，您可尝试更改聊天上下文或者重新描述您的任务并重试！";
                    execMsg.ShowAlert();
                    _retryCount = 0;
                    ReleaseChatBusy();
                    break;
                default:
                    await RetryParseAndExecuteRecursively(execState.Message, execMsg);
                    break;

            }
        }

        private ExcelFlowResponse ParseAndValidateResponse(Models.Message responseMessage)
        {
            try
            {
                // Any exception from the parser yields null, which callers treat as an invalid
                // reply.
                return ExcelFlowResponseParser.Parse(responseMessage?.RealContent);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Mutually recursive with SendConversationWithErrorAndProcess: the error text is appended
        /// as a user message and the whole send-parse-execute cycle runs again. With MAX_RETRY 5,
        /// the first run and five retries fail, raising the counter to 5, and the sixth failure
        /// finds 5 &gt;= 5 and stops.
        /// </summary>
        private async Task RetryParseAndExecuteRecursively(string errorMsg, Models.Message execMsg)
        {
            if (_retryCount >= MAX_RETRY)
            {
                execMsg.Content = "4次重试失败。请重新描述您的任务或者更改聊天上下文.";
                execMsg.ShowAlert();
                _retryCount = 0;
                ReleaseChatBusy();
                return; // Exit if max retries reached
            }
            _retryCount++;
            execMsg.Content = "重试位置错误.";
            execMsg.ShowAlert();

            _remoteConversation.Add(new Models.Message(ChatHelper.USER_TO_API_ROLE, errorMsg));
            await SendConversationWithErrorAndProcess();
        }

        private async Task WaitForWorkflowIdle()
        {
            // Waits only if this window's workflow panel reported busy. The stored event is
            // removed once its task completes, so the next run doesn't wait on it again; with no
            // stored event the method returns at once.
            if (_workflowBusyConfirmations.TryGetValue(_currentWindowHwnd, out var busyEvent) && busyEvent.IsBusy)
            {

                var confirmMessage = new Models.Message(ChatHelper.SYSTEM_TO_UI_ROLE, "工作直线忙，正在排队等待中...", true);
                _viewDispatcher.Invoke(() => { LocalMessages.Add(confirmMessage); });
                await busyEvent.BusyTcs.Task;
                _workflowBusyConfirmations.TryRemove(_currentWindowHwnd, out busyEvent);
                confirmMessage.Content = "代码已执行，请确认...";
                confirmMessage.ShowOK();
            }
        }

        private async Task GetCodeConfirm()
        {
            Models.Message editingMessage = null;
            // Polls CheckBeforeExecutable once a second until it passes. One pending message
            // appears on the first failed check and is marked OK when the check passes; if the
            // check passes at once, nothing is shown.
            while (!_vbaService.CheckBeforeExecutable())
            {
                if (editingMessage == null)
                {
                    editingMessage = new Models.Message(ChatHelper.SYSTEM_TO_UI_ROLE, "代码编辑中，请（重新）开始执行代码...", true);
                    _viewDispatcher.Invoke(() => { LocalMessages.Add(editingMessage); });
                }
                await Task.Delay(1000);
            }
            if (editingMessage != null)
            {
                editingMessage.Content = "代码已执行，请确认...";
                editingMessage.ShowOK();
            }
        }

        private void ParseAndRequestData(ExcelFlowResponse response)
        {
            // Builds two texts from the data requirements: a readable summary for the modal, and
            // the payload for the model. In the payload each column is a header line followed by
            // its data; for workbook W, sheet S and column C the header is "W_S_C". A column with
            // no data keeps its header but gets no data line, and it is listed as missing.
            string taskName = response.Operation;
            string requiredInfo = "", requiredData = "";
            bool dataLost = false;
            foreach (var dr in response.DataRequirements)
            {
                requiredInfo = requiredInfo + dr.Workbook.WorkbookName + "上如下sheet：\n";
                foreach (var sheet in dr.Workbook.Sheets)
                {
                    requiredInfo = requiredInfo + "\tSheet" + sheet.SheetName + "上如下列：" + string.Join("', '", sheet.Columns) + "\n";
                    var lostColumns = new List<string>();
                    foreach (var column in sheet.Columns)
                    {
                        requiredData = requiredData + dr.Workbook.WorkbookName + "_" + sheet.SheetName + "_" + column + "\n";
                        var columnData = ExcelService.GetDataByColumn(dr.Workbook.WorkbookName, sheet.SheetName, column);
                        if (string.IsNullOrEmpty(columnData))
                        {
                            lostColumns.Add(column);
                        }
                        else
                        {
                            requiredData = requiredData + columnData + "\n";
                        }

                    }

                    // Any missing column marks the request invalid in the modal.
                    if (lostColumns.Count > 0)
                    {
                        requiredInfo = requiredInfo + "\t\t( 并未找到相应列:'" + string.Join("', '", lostColumns) + "\n";
                        dataLost = true;
                    }
                }
            }

            // ShowDialog blocks inside Invoke until the modal closes, so this method returns only
            // after that.
            _viewDispatcher.Invoke(() =>
            {
                var requireDataModal = new RequireDataModal();

                var vm = (RequireDataModalVM)requireDataModal.DataContext;
                vm.TaskName = taskName;
                vm.RequiredData = requiredInfo;
                if (dataLost) vm.IsDataValid = false;
                // Confirm appends the column data as a user message and starts another
                // send-and-process cycle without awaiting it; the chat stays busy through that
                // cycle.
                vm.ConfirmCommand = new RelayCommand(() =>
                {
                    requireDataModal.Close();
                    var sendDataMsg = new Models.Message(ChatHelper.SYSTEM_TO_UI_ROLE, "数据已发送！", false);
                    sendDataMsg.ShowOK();
                    _viewDispatcher.Invoke(() =>
                    {
                        LocalMessages.Add(sendDataMsg);
                    });
                    this._remoteConversation.Add(new Models.Message(ChatHelper.USER_TO_API_ROLE, requiredData));
                    this.SendConversationWithErrorAndProcess();
                    _isDataRequired = true;
                },
                        null
                    );
                // Cancel ends the turn and releases busy.
                vm.CancelCommand = new RelayCommand(() =>
                {
                    requireDataModal.Close();
                    var cancelMsg = new Models.Message(ChatHelper.SYSTEM_TO_UI_ROLE, "您取消了数据发送。", false);
                    this._viewDispatcher.Invoke(() =>
                    {
                        LocalMessages.Add(cancelMsg);
                    });
                    _isDataRequired = false;
                    ReleaseChatBusy();
                }
                    );
                requireDataModal.ShowDialog();
            });

            _retryCount = 0;
        }

        public void ShowChatBox()
        {
            ChatPanelVisibility = Visibility.Visible.ToString();
            ConfirmPanelVisibility = Visibility.Hidden.ToString();
        }
        public void ShowConfirmPanel()
        {
            ChatPanelVisibility = Visibility.Hidden.ToString();
            ConfirmPanelVisibility = Visibility.Visible.ToString();
        }

        private void ProcessUserMessage()
        {

            // Strips only leading and trailing runs of line breaks, so "\r\n\nHi\n" becomes "Hi"
            // and surrounding spaces are kept.
            UserMessage = Regex.Replace(UserMessage, @"^(\r?\n)+|(\r?\n)+$", "");
            var openedExcelString = ExcelService.GetOpenedWorkbooksInfo(Globals.ThisAddIn.Application.ActiveWorkbook);
            // The structure is sent only when it differs from what was last sent. On the first
            // message _excelStructure is null, so the template is used unless the description is
            // also null.
            var formattedTemplate = _excelStructure != openedExcelString ?
                                        string.Format(ChatHelper.USER_PROMPT_TEMPLATE, openedExcelString, UserMessage)
                                        : UserMessage;

            _remoteConversation.Add(new Models.Message(ChatHelper.USER_TO_API_ROLE, formattedTemplate));
            _excelStructure = openedExcelString;
            // The UI copy replaces USER_PROMPT_DELIMITER with a fixed phrase, while the remote
            // copy keeps the text as it was sent. Clearing UserMessage afterwards also turns the
            // send button off through the setter.
            UserMessage = UserMessage.Replace(ChatHelper.USER_PROMPT_DELIMITER, "以上excel结构可能已经失效：");
            LocalMessages.Add(new Models.Message(ChatHelper.USER_TO_API_ROLE, UserMessage));
            UserMessage = string.Empty;
        }



        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Dispose()
        {
            // Disposing the tokens unsubscribes from both window-filtered events, so the panel
            // receives no further busy or onload notices.
            _workflowBusyToken?.Dispose();
            _workflowPanelOnloadToken?.Dispose();
        }


    }
}
