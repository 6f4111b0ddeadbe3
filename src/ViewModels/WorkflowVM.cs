/*
 * Drives the workflow side panel of one Excel window. It loads workflows and their taasks from the
 * add-in's WorkflowService and renames or deletes them through modal dialogs. It runs a single
 * taask or a whole workflow by sending a prompt to the LLM client and executing the VBA code that
 * comes back. Each run loops in DoExecute, where the AI may ask for column data, which the user
 * confirms in a modal, or may return code whose failure is fed back for another attempt. Busy
 * state is shared with the chat panel through Prism events filtered by this window's handle. A run
 * ends in a confirm or escape panel that calls VBAService's dump or restore steps.
 */
using ExcelFlow.Constants;
using ExcelFlow.Controls;
using ExcelFlow.Events;
using ExcelFlow.LLM;
using ExcelFlow.Local;
using ExcelFlow.Models;
using ExcelFlow.Windows;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace ExcelFlow.ViewModels
{
  /// <summary>
  /// Created per panel with the view, its dispatcher and the event aggregator. Dispose must be
  /// called to drop the three event subscriptions made in the constructor.
  /// </summary>
  public class WorkflowVM : INotifyPropertyChanged, IDisposable
  {
    private WorkflowPanel _view;
    /// <summary>
    /// onDataRequestAsync opens its modal through Dispatcher.Invoke on this dispatcher, so the
    /// dialog is created on the view's thread whichever thread reaches that point.
    /// </summary>
    private Dispatcher _viewDispatcher;

    private ObservableCollection<Workflow> _workflows;

    private Workflow _selectedWorkflow;

    /// <summary>
    /// Visibility values are resource-key strings from UIConstants.DynamicKeys.Visibility. At start
    /// only the workflow list is visible; the taask pane, both loaders and the taask list are
    /// hidden.
    /// </summary>
    private string _taasksPanVisibility = UIConstants.DynamicKeys.Visibility.Hidden;
    private string _workflowLoaderVisibility = UIConstants.DynamicKeys.Visibility.Hidden;
    private string _taaskLoaderVisibility = UIConstants.DynamicKeys.Visibility.Hidden;
    private string _workflowListVisibility = UIConstants.DynamicKeys.Visibility.Visible;
    private string _taasksListVisibility = UIConstants.DynamicKeys.Visibility.Hidden;
    /// <summary>
    /// Set false by PrepareExecution for the length of a run and set back to true by
    /// ResetExecution.
    /// </summary>
    private bool _isWorkflowEditEnabled = true;

    private WorkflowService _workflowService;

    public ObservableCollection<Workflow> Workflows
    {
      get => _workflows;
      set
      {
        _workflows = value;
        OnPropertyChanged(nameof(Workflows));
      }
    }

    /// <summary>
    /// Setting a workflow starts GetTaasks on the thread pool without awaiting it. It also clears
    /// the execution history, so plans recorded for the previous workflow are not sent as
    /// background for the next run. Setting null, as Refresh does, still starts GetTaasks, which
    /// then does nothing.
    /// </summary>
    public Workflow SelectedWorkflow
    {
      get => _selectedWorkflow;
      set
      {
        _selectedWorkflow = value;
        OnPropertyChanged(nameof(SelectedWorkflow));
        Task.Run(GetTaasks);
        TaaskExecutionHistory.Clear();
      }
    }

    public string TaasksPanVisibility
    {
      get => _taasksPanVisibility;
      set
      {
        // Each visibility setter raises PropertyChanged only when the key actually changes.
        if (_taasksPanVisibility != value)
        {
          _taasksPanVisibility = value;
          OnPropertyChanged(nameof(TaasksPanVisibility));
        }
      }
    }

    public string WorkflowLoaderVisibility
    {
      get => _workflowLoaderVisibility;
      set
      {
        if (_workflowLoaderVisibility != value)
        {
          _workflowLoaderVisibility = value;
          OnPropertyChanged(nameof(WorkflowLoaderVisibility));
        }
      }
    }

    public string TaaskLoaderVisibility
    {
      get => _taaskLoaderVisibility;
      set
      {
        if (_taaskLoaderVisibility != value)
        {
          _taaskLoaderVisibility = value;
          OnPropertyChanged(nameof(TaaskLoaderVisibility));
        }
      }
    }

    public string WorkflowListVisibility
    {
      get => _workflowListVisibility;
      set
      {
        if (_workflowListVisibility != value)
        {
          _workflowListVisibility = value;
          OnPropertyChanged(nameof(WorkflowListVisibility));
        }
      }
    }

    public string TaasksListVisibility
    {
      get => _taasksListVisibility;
      set
      {
        if (_taasksListVisibility != value)
        {
          _taasksListVisibility = value;
          OnPropertyChanged(nameof(TaasksListVisibility));
        }
      }
    }

    public bool IsWorkflowEditEnabled
    {
      get => _isWorkflowEditEnabled;
      set
      {
        if (_isWorkflowEditEnabled != value)
        {
          _isWorkflowEditEnabled = value;
          OnPropertyChanged(nameof(IsWorkflowEditEnabled));
        }
      }
    }

    /// <summary>
    /// True from SetWorkflowBusy until ReleaseWorkflowBusy. The chat-panel onload handler reads it
    /// to decide whether to republish the busy event.
    /// </summary>
    private bool _workflowIsBusy;
    public bool WorkflowIsBusy
    {
      get => _workflowIsBusy;
      set
      {
        if (_workflowIsBusy != value)
        {
          _workflowIsBusy = value;
          OnPropertyChanged(nameof(WorkflowIsBusy));
        }
      }
    }

    public ICommand RenameWorkflowCommand { get; }
    public ICommand DeleteWorkflowCommand { get; }
    public ICommand RenameTaaskCommand { get; }
    public ICommand DeleteTaaskCommand { get; }
    public ICommand RefreshCommand { get; }

    public ICommand RunTaaskCommand { get; }
    public ICommand RunWorkflowCommand { get; }
    /// <summary>
    /// The window handle string captured here is the filter for every subscription, so events from
    /// other Excel windows' panels are ignored.
    /// </summary>
    public WorkflowVM(WorkflowPanel view, Dispatcher dispatcher, IEventAggregator eventAggregator)
    {
      _view = view;
      _viewDispatcher = dispatcher;
      _eventAggregator = eventAggregator;

      _currentWindowHwnd = Globals.ThisAddIn.Application.Hwnd.ToString();

      // The VBA service is bound to the workbook that is active when the panel is constructed.
      _vbaService = new VBAService(Globals.ThisAddIn.Application.ActiveWorkbook);

      RenameWorkflowCommand = new RelayCommand(RenameWorkflow);
      RenameTaaskCommand = new RelayCommand<Taask>(RenameTaask);

      DeleteWorkflowCommand = new RelayCommand(DeleteWorkflow);
      DeleteTaaskCommand = new RelayCommand<Taask>(DeleteTaask);

      RefreshCommand = new RelayCommand(Refresh);
      RunTaaskCommand = new RelayCommand<Taask>(RunTaask);
      RunWorkflowCommand = new RelayCommand(RunWorkflow);

      ConfirmCommand = new RelayCommand(Confirm);
      RejectCommand = new RelayCommand(Reject);
      EscapeCommand = new RelayCommand(Escape);

      // A WorkflowUpdatedEvent for this window reloads the list through the same command the
      // refresh button uses.
      _refreshToken = _eventAggregator.GetEvent<WorkflowUpdatedEvent>()
                                      .Subscribe(
                                        _ => RefreshCommand.Execute(null),
                                        p => p.WindowHwnd == _currentWindowHwnd
                                      );

      // When the chat panel loads while a run is in progress, the busy event is published again so
      // the newly loaded panel learns about it.
      _chatPanelOnloadToken = _eventAggregator.GetEvent<ChatPanelOnloadEvent>()
                                              .Subscribe(_ =>
                                              {
                                                if(WorkflowIsBusy)
                                                {
                                                  CurrentWindowBusy();
                                                }
                                              },
                                              p => p.WindowHwnd == _currentWindowHwnd);

      // The chat panel hands over its BusyTcs, and RunTaask and RunWorkflow refuse to start while
      // that source is incomplete. A later event overwrites the stored source.
      _chatBusyToken = _eventAggregator.GetEvent<PubSubEvent<ChatBusyEvent>>()
                                      .Subscribe(busyEvent =>
                                      {
                                        _chatBusyConfirmations[_currentWindowHwnd] = busyEvent.BusyTcs;
                                      },
                                      p => p.WindowHwnd == _currentWindowHwnd);

      // Assigned before the initial refresh below, because Refresh reaches GetWorkflows, which
      // calls through this field.
      _workflowService = Globals.ThisAddIn.WorkflowService;

      RefreshCommand.Execute(null);
    }

    private void CurrentWindowBusy()
    {
      // Replaces the stored event each time, so ReleaseWorkflowBusy completes only the most
      // recently published one.
      _workflowBusyEvent = new WorkflowBusyEvent()
      {
        WindowHwnd = _currentWindowHwnd,
      };

      _eventAggregator.GetEvent<PubSubEvent<WorkflowBusyEvent>>().Publish(_workflowBusyEvent);
    }

    /// <summary>
    /// Public so the view can announce its load to the other subscribers for this window.
    /// </summary>
    public void PublishOnloadEvent()
    {
      _eventAggregator.GetEvent<WorkflowPanelOnloadEvent>().Publish(new Payload()
      {
        WindowHwnd = _currentWindowHwnd,
      });
    }

    private void SetWorkflowBusy()
    {
      WorkflowIsBusy = true;
      CurrentWindowBusy();
    }

    /// <summary>
    /// Depends on _workflowBusyEvent having been set by CurrentWindowBusy. TrySetResult leaves an
    /// already completed source as it is, so the second call that follows from Confirm or Reject,
    /// after OnExecute has released, does not throw.
    /// </summary>
    private void ReleaseWorkflowBusy()
    {
      WorkflowIsBusy = false;
      _workflowBusyEvent.IsBusy = false;
      _workflowBusyEvent.BusyTcs?.TrySetResult(true);
    }

    /// <summary>
    /// async void because it is the RefreshCommand handler. Clearing the selection first hides the
    /// taask pane and empties the execution history before the list is replaced.
    /// </summary>
    private async void Refresh()
    {
      SelectedWorkflow = null;
      TaasksPanVisibility = UIConstants.DynamicKeys.Visibility.Hidden;
      WorkflowListVisibility = UIConstants.DynamicKeys.Visibility.Hidden;

      WorkflowLoaderVisibility = UIConstants.DynamicKeys.Visibility.Visible;

      // Gives the dispatcher a chance to render the loader before the fetch starts.
      await Task.Delay(50);

      await GetWorkflows();

      WorkflowLoaderVisibility = UIConstants.DynamicKeys.Visibility.Hidden;

      WorkflowListVisibility = UIConstants.DynamicKeys.Visibility.Visible;
    }

    private async Task GetWorkflows()
    {
      Workflows = await _workflowService.GetAllWorkflowsAsync();
    }

    private async Task GetTaasks()
    {
      // Giữ workflow đang chọn: trong lúc chờ, Refresh hoặc lựa chọn mới có thể đổi SelectedWorkflow
      var _workflow = SelectedWorkflow;
      if (_workflow != null)
      {
        TaasksPanVisibility = UIConstants.DynamicKeys.Visibility.Visible;
        TaaskLoaderVisibility = UIConstants.DynamicKeys.Visibility.Visible;
        TaasksListVisibility = UIConstants.DynamicKeys.Visibility.Hidden;

        await Task.Delay(50);

        _workflow.Taasks = await _workflowService.GetTaasksByWorkflowIdAsync(_workflow.Id);

        // FormatRelevantSheets is called on each taask here with its result discarded;
        // gatherConversationInfo uses the returned text.
        foreach (var taask in _workflow.Taasks)
        {
          taask.FormatRelevantSheets();
        }

        // Raising SelectedWorkflow again makes bindings that go through it re-read the Taasks just
        // assigned.
        OnPropertyChanged(nameof(SelectedWorkflow));

        TaaskLoaderVisibility = UIConstants.DynamicKeys.Visibility.Hidden;

        TaasksListVisibility = UIConstants.DynamicKeys.Visibility.Visible;
      }
    }

    private void RenameWorkflow()
    {
      if(SelectedWorkflow == null )
      {
        return;
      }

      RenameWorkflowEntity(SelectedWorkflow);
    }

    private void RenameTaask(Taask taask)
    {
      RenameWorkflowEntity(taask);
    }

    /// <summary>
    /// The category key depends on the runtime type. Any WorkflowEntityBase that is neither a
    /// Workflow nor a Taask returns without opening a dialog.
    /// </summary>
    private void RenameWorkflowEntity(WorkflowEntityBase entity)
    {
      var _category = string.Empty;

      switch (entity)
      {
        case Workflow _:
          _category = UIConstants.DynamicKeys.Workflow.Category;
          break;
        case Taask _:
          _category = UIConstants.DynamicKeys.Taask.Category;
          break;
      }

      if(string.IsNullOrEmpty(_category))
      {
        return;
      }

      var _renameModal = new RenameModal();
      var _renameModalVM = (RenameModalVM)_renameModal.DataContext;

      _renameModalVM.Category = _category;
      _renameModalVM.NewName = entity.Name;

      // The trimmed name is written to the entity before the update call, and the modal closes
      // only after the service call completes. ShowDialog below blocks until then, or until the
      // user closes the window some other way.
      _renameModalVM.ConfirmCommand = new RelayCommand(async () =>
      {
        entity.Name = _renameModalVM.NewName.Trim();

        await _workflowService.UpdateEntityName(entity);

        _renameModal.Close();
      });

      _renameModal.ShowDialog();
    }

    private void DeleteWorkflow()
    {
      if(SelectedWorkflow == null)
      {
        return;
      }

      DeleteWorkflowEntity(SelectedWorkflow);
    }

    private void DeleteTaask(Taask taask)
    {
      DeleteWorkflowEntity(taask);
    }

    /// <summary>
    /// Uses the same type dispatch as renaming, but also picks the delete message shown in the
    /// modal.
    /// </summary>
    private void DeleteWorkflowEntity(WorkflowEntityBase entity)
    {
      var _category = string.Empty;
      var _message = string.Empty;

      switch (entity)
      {
        case Workflow _:
          _category = UIConstants.DynamicKeys.Workflow.Category;
          _message = UIConstants.DynamicKeys.Workflow.DeleteModalMessage;
          break;
        case Taask _:
          _category = UIConstants.DynamicKeys.Taask.Category;
          _message = UIConstants.DynamicKeys.Taask.DeleteModalMessage;
          break;
      }

      if (string.IsNullOrEmpty(_category))
      {
        return;
      }

      var _deleteModal = new DeleteModal();
      var _deleteModalVM = (DeleteModalVM)_deleteModal.DataContext;

      _deleteModalVM.Category = _category;
      _deleteModalVM.Message = _message;
      _deleteModalVM.EntityName = entity.Name;

      // For a workflow, Workflows.Remove uses SelectedWorkflow, which is the deleted entity
      // because DeleteWorkflow passes it; clearing the selection then hides the taask pane. For a
      // taask, it is removed from the selected workflow's Taasks.
      _deleteModalVM.ConfirmCommand = new RelayCommand(async () =>
      {
        await _workflowService.DeleteEntity(entity);

        _deleteModal.Close();

        switch (entity)
        {
          case Workflow _:
            Workflows.Remove(SelectedWorkflow);
            SelectedWorkflow = null;
            TaasksPanVisibility = UIConstants.DynamicKeys.Visibility.Hidden;
            break;
          case Taask taask:
            SelectedWorkflow.Taasks.Remove(taask);
            break;
        }
      });

      _deleteModal.ShowDialog();
    }

    // Trả về bool: Có thực hiện tiếp tác vụ tiếp theo không
    private async Task<bool> OnExecute(Taask taask)
    {
      // Busy state is set before the run and released in finally, so the chat panel sees the
      // workflow free again even when a step throws.
      try
      {
        SetWorkflowBusy();

        taask.CurrentStyleKey = UIConstants.DynamicKeys.Taask.Executing;
        taask.ShowLoader();

        // Each execution starts a fresh conversation made of the system prompt and the user prompt
        // built from the taask. DoExecute appends replies and follow-ups to this same list.
        var _remoteConversation = new List<Message>()
        {
          new Message(RemoteConversationRole.SYSTEM, ChatHelper.SYSTEM_PROMPT),
          new Message(RemoteConversationRole.USER, gatherConversationInfo(taask)),
        };

        var _isSuccess = await DoExecute(taask, _remoteConversation);

        // The error hint modal opens before finally runs, so busy state stays set until the user
        // closes it.
        if (!_isSuccess)
        {
          ShowAutoExecuteErrorHint(taask);
        }

        // Chi tiết trạng thái execute được đặt trong DoExecute
        return _isSuccess;
      }
      finally
      {
        ReleaseWorkflowBusy();
      }
    }

    /// <summary>
    /// Each pass through DoExecute's loop is one AI request, including passes started by a data
    /// request, so data requests and VBA repairs share these five attempts.
    /// </summary>
    const int MAX_RETRY = 5;
    private async Task<bool> DoExecute(Taask taask, List<Message> remoteConversation)
    {
      // Example: attempt 1 returns a data request the user confirms (retry), attempt 2 returns
      // code that fails with a state other than OtherError (retry), and attempt 3 succeeds and
      // returns true. Five retries in a row end with Maximum attempts reached.
      int _nextRetryIndex = 0;
      while (_nextRetryIndex < MAX_RETRY)
      {
        _nextRetryIndex++;

        taask.ExecutionStatus = $"Executing - Attempt #{_nextRetryIndex}";
        taask.ShowLoader();

        // Nhận response từ giao diện AI
        var _responseMessage = await getResponseMessage(remoteConversation);

        if (_responseMessage == null)
        {
          // Fail
          taask.ExecutionStatus = "AI request failed";
          taask.ShowAlert();
          return false;
        }

        var (_isRetry, _isSuccess) = await handleResponseMessageAsync(_responseMessage, taask, remoteConversation);

        if (_isRetry)
        {
          // Tăng _nextRetryIndex => Repeat While sẽ kiểm tra
          continue;
        }
        else
        {
          return _isSuccess;
        }
      }

      // MAX RETRY
      taask.ExecutionStatus = "Maximum attempts reached";
      taask.ShowAlert();
      return false;
    }

    /// <summary>
    /// Client.Send fills the response message passed to it. The message is appended to the
    /// conversation only after Send completes, so on the next attempt the AI sees its own earlier
    /// reply. Any exception becomes null, which DoExecute reports as AI request failed without
    /// retrying.
    /// </summary>
    private async Task<Message> getResponseMessage(List<Message> remoteConversation)
    {
      var _responseMessage = new Message(RemoteConversationRole.ASSISTANT, string.Empty);

      try
      {
        await ExcelFlow.LLM.Client.Send(remoteConversation, _responseMessage);

        remoteConversation.Add(_responseMessage);

        return _responseMessage;
      }
      catch (Exception)
      {
        return null;
      }
    }

    private ExcelFlowResponse parseResponseMessage(Message responseMessage)
    {
      try
      {
        return ExcelFlowResponseParser.Parse(responseMessage?.RealContent);
      }
      catch
      {
        return null;
        // Bắt lỗi của Parse() trường hợp không phải JSON
      }
    }

    /// <summary>
    /// The tuple is (isRetry, isSuccess). A reply that cannot be parsed ends the run as failed with
    /// No action taken. An unrecognised ResponseType also fails, but leaves the status text
    /// unchanged.
    /// </summary>
    private async Task<Tuple<bool, bool>> handleResponseMessageAsync(Message responseMessage, Taask taask, List<Message> remoteConversation)
    {
      var _response = parseResponseMessage(responseMessage);

      if (_response == null)
      {
        taask.ExecutionStatus = "No action taken";
        taask.ShowAlert();
        return Tuple.Create(false, false);
      }

      switch (_response.ResponseType)
      {
        case ResponseType.DataRequest:

          // A data request asks for a retry only when the user confirmed the modal; it never
          // reports success on its own.
          return Tuple.Create(await onDataRequestAsync(_response, taask, remoteConversation), false);

        case ResponseType.Code:

          return await onVBAExecuteAsync(_response, taask, remoteConversation);

        default:
          return Tuple.Create(false, false);

      }
    }

    /// <summary>
    /// Builds two texts per column request: _requiredInfo is shown to the user in the modal, and
    /// _requiredData is sent to the AI on confirm. Example: workbook Book1, sheet Data, columns A
    /// and B with B empty. The info then lists the request for A and B plus Columns that cannot be
    /// retrieved: B. The data text holds the header line and data for A, and only the header line
    /// for B.
    /// </summary>
    private async Task<bool> onDataRequestAsync(ExcelFlowResponse response, Taask taask, List<Message> remoteConversation)
    {
      var _taskName = response.Operation;

      var _requiredInfo = string.Empty;
      var _requiredData = string.Empty;
      var _dataLost = false;

      taask.ExecutionStatus = response.Message;

      foreach (var _requirement in response.DataRequirements)
      {
        _requiredInfo = $"{_requiredInfo}{_requirement.Workbook.WorkbookName}:\n";

        foreach (var _sheet in _requirement.Workbook.Sheets)
        {
          _requiredInfo = $"{_requiredInfo}- From Sheet: \"{_sheet.SheetName}\", please get column(s): {string.Join(", ", _sheet.Columns)}\n";

          var _nullColumns = new List<string>();

          foreach (var _column in _sheet.Columns)
          {
            _requiredData = $"{_requiredData}{_requirement.Workbook.WorkbookName} / {_sheet.SheetName} / {_column}\n";

            var _columnData = ExcelService.GetDataByColumn(_requirement.Workbook.WorkbookName, _sheet.SheetName, _column);

            if (string.IsNullOrEmpty(_columnData))
            {
              _nullColumns.Add(_column);
            }
            else
            {
              _requiredData = $"{_requiredData}{_columnData}\n";
            }
          }

          // Any empty column marks the data as lost, which sets IsDataValid false on the modal.
          if (_nullColumns.Count > 0)
          {
            _requiredInfo = $"{_requiredInfo}Columns that cannot be retrieved: {string.Join(", ", _nullColumns)}\n";

            _dataLost = true;
          }
        }
      }

      var _retryTcs = new TaskCompletionSource<bool>();

      // Invoke blocks this thread until ShowDialog returns, so the completion source is already
      // set by the time it is awaited below.
      _viewDispatcher.Invoke(() =>
      {
        var _requireDataModal = new Windows.RequireDataModal();
        var _requireDataModalVM = (RequireDataModalVM)_requireDataModal.DataContext;

        _requireDataModalVM.TaskName = _taskName;
        _requireDataModalVM.RequiredData = _requiredInfo;

        if (_dataLost)
        {
          _requireDataModalVM.IsDataValid = false;
        }

        _requireDataModalVM.ConfirmCommand = new RelayCommand(() =>
        {
          remoteConversation.Add(new Message(RemoteConversationRole.USER, _requiredData));

          taask.ExecutionStatus = "Applying AI decision";
          taask.ShowLoader();
          _requireDataModal.DialogResult = true;
          _requireDataModal.Close();
        });

        _requireDataModalVM.CancelCommand = new RelayCommand(() =>
        {
          taask.ExecutionStatus = "No data provided";
          taask.ShowAlert();
          _requireDataModal.DialogResult = false;
          _requireDataModal.Close();
        });

        // Closed fires however the window closes. A close without Confirm or Cancel leaves
        // DialogResult null, which counts as no retry.
        _requireDataModal.Closed += (s, e) =>
        {
          _retryTcs.SetResult(_requireDataModal.DialogResult ?? false);
        };

        _requireDataModal.ShowDialog();
      });

      return await _retryTcs.Task;
    }

    /// <summary>
    /// Waits for VBA access, runs the returned code and maps the resulting state. Success records
    /// the plan and workbooks for later prompts and reports success, and OtherError stops without a
    /// retry. Every other state appends the error message to the conversation and asks for a retry.
    /// An exception fails the taask without a retry.
    /// </summary>
    private async Task<Tuple<bool, bool>> onVBAExecuteAsync(ExcelFlowResponse response, Taask taask, List<Message> remoteConversation)
    {
      try
      {
        await ShowVBAEnabledAsync(taask);

        taask.ExecutionStatus = "Executing VBA Code";

        var _vbaCode = response.VbaCode;

        var _executeState = await _vbaService.ExecuteAsync(_vbaCode);

        switch (_executeState.State)
        {
          case VBAExecuteState.STATE.Success:

            taask.CurrentStyleKey = UIConstants.DynamicKeys.Taask.Done;
            taask.ShowOK();
            taask.ExecutionStatus = "VBA Code executed";

            var _plan = response.Metadata.Description;
            var _workbooks = response.Metadata.Workbooks;
            // A null workbook list is recorded as None.
            var _workbookList = _workbooks == null ? "None" : string.Join("\n", _workbooks);

            TaaskExecutionHistory.Add($"Plan: {_plan}");
            TaaskExecutionHistory.Add($"Referenced Workbooks:\n{_workbookList}");

            return Tuple.Create(false, true);

          case VBAExecuteState.STATE.OtherError:

            taask.ExecutionStatus = "VBA excution canceled";
            taask.ShowAlert();

            return Tuple.Create(false, false);

          default:

            remoteConversation.Add(new Message(RemoteConversationRole.USER, _executeState.Message));

            taask.ExecutionStatus = "Self-repairing";
            taask.ShowAlert();

            await Task.Delay(100);

            return Tuple.Create(true, false);
        }
      }
      catch (Exception)
      {
        return Tuple.Create(false, false);
      }
    }

    /// <summary>
    /// Polls once a second with no upper bound, so the run waits here until CheckBeforeExecutable
    /// returns true.
    /// </summary>
    private async Task ShowVBAEnabledAsync(Taask taask)
    {
      while (!_vbaService.CheckBeforeExecutable())
      {
        taask.ExecutionStatus = "Waiting for VBA access to be enabled";

        await Task.Delay(1000);
      }
    }

    /// <summary>
    /// Fills ChatHelper.AUTO_EXECUTE_PROMPT_TEMPLATE with four parts in order: background,
    /// reference code, currently opened workbooks and action. The background lists earlier
    /// successes from TaaskExecutionHistory, or uses the first-taask text when the history is
    /// empty. Both the data-mappings text and the choice of action depend on whether DataMappings
    /// is empty.
    /// </summary>
    private string gatherConversationInfo(Taask taask)
    {
      var _taaskName = taask.Name;
      var _vbaCode = taask.VbaCode;
      var _relevantSheets = taask.FormatRelevantSheets();
      var _relevantWorkbooks = ExcelService.GetOpenedWorkbooksInfo(Globals.ThisAddIn.Application.ActiveWorkbook);

      var _backgroundInfo = string.Empty;

      if (TaaskExecutionHistory.Count > 0)
      {
        _backgroundInfo = string.Format(ChatHelper.AUTO_EXECUTE_WORKFLOW_BACKGROUND, string.Join("\n", TaaskExecutionHistory), taask.Name);
      }
      else
      {
        _backgroundInfo = ChatHelper.AUTO_EXECUTE_WORKFLOW_BACKGROUND_FIRST;
      }

      var _dataMappings = "N/A";

      if(!string.IsNullOrEmpty(taask.DataMappings))
      {
        _dataMappings = "Data mappings:\n" + taask.DataMappings;
      }

      var _referenceCode = string.Format(ChatHelper.AUTO_EXECUTE_REFERENCE_CODE, _taaskName, _relevantSheets, _dataMappings, _vbaCode);

      var _currentWorkbooks = string.Format(ChatHelper.AUTO_EXECUTE_CURRENT_WORKBOOKS, _relevantWorkbooks);

      var _action = string.Empty;

      if(!string.IsNullOrEmpty(taask.DataMappings))
      {
        _action = ChatHelper.AUTO_EXECUTE_ACTION_DATA_MAPPINGS;
      }
      else
      {
        _action = ChatHelper.AUTO_EXECUTE_ACTION_NO_DATA_MAPPINGS;
      }

      return string.Format(ChatHelper.AUTO_EXECUTE_PROMPT_TEMPLATE, _backgroundInfo, _referenceCode, _currentWorkbooks, _action);
    }

    private void ShowAutoExecuteErrorHint(Taask taask)
    {
      var _errorHintModal = new AutoExecuteErrorHintModal();
      var _errorHintModalVM = (AutoExecuteErrorHintModalVM)_errorHintModal.DataContext;

      _errorHintModalVM.TaaskName = taask.Name;
      _errorHintModalVM.SheetNames = taask.RelevantSheets;

      _errorHintModal.ShowDialog();
    }

    private void ShowInvalidOperationHint(string category)
    {
      var _hintModal = new InvalidOperationHintModal();
      ((InvalidOperationHintModalVM)_hintModal.DataContext).Category = category;

      _hintModal.ShowDialog();
    }

    /// <summary>
    /// Copies the taask list's scroll offset to the avatar list before swapping them, so the swap
    /// keeps the same position; ResetExecution copies it back the other way.
    /// </summary>
    private void PrepareExecution()
    {
      IsWorkflowEditEnabled = false;

      _view.AvatarTaasksListScrollViewer.ScrollToVerticalOffset(_view.TaasksListScrollViewer.VerticalOffset);
      AvatarListVisibility = UIConstants.DynamicKeys.Visibility.Visible;
      TaasksListVisibility = UIConstants.DynamicKeys.Visibility.Hidden;
    }

    private void ResetExecution()
    {
      IsWorkflowEditEnabled = true;
      AvatarListVisibility = UIConstants.DynamicKeys.Visibility.Hidden;
      TaasksListVisibility = UIConstants.DynamicKeys.Visibility.Visible;
      ConfirmPanelVisibility = UIConstants.DynamicKeys.Visibility.Hidden;
      EscapePanelVisibility = UIConstants.DynamicKeys.Visibility.Hidden;

      _view.TaasksListScrollViewer.ScrollToVerticalOffset(_view.AvatarTaasksListScrollViewer.VerticalOffset);

      // Needs a selected workflow. Every taask goes back to the Waiting style with its indicators
      // hidden.
      foreach (var _taask in SelectedWorkflow.Taasks)
      {
        _taask.CurrentStyleKey = UIConstants.DynamicKeys.Taask.Waiting;
        _taask.HideAll();
      }
    }

    /// <summary>
    /// A stored chat-busy source that is still incomplete blocks the run with a hint. A completed
    /// one is removed, so later runs skip the check until the chat panel sends a new one. With no
    /// entry, the run starts at once.
    /// </summary>
    private async void RunTaask(Taask taask)
    {
      if (_chatBusyConfirmations.TryGetValue(_currentWindowHwnd, out var _chatBusyTcs))
      {
        if (!_chatBusyTcs.Task.IsCompleted)
        {
          ShowInvalidOperationHint(UIConstants.DynamicKeys.Taask.Category);

          return;
        }

        _chatBusyConfirmations.TryRemove(_currentWindowHwnd, out _);
      }

      PrepareExecution();

      // Single-taask runs take no backup. The result decides whether the confirm panel or the
      // escape panel appears.
      if (await OnExecute(taask))
      {
        ConfirmPanelVisibility = UIConstants.DynamicKeys.Visibility.Visible;
      }
      else
      {
        EscapePanelVisibility = UIConstants.DynamicKeys.Visibility.Visible;
      }
    }

    private async void RunWorkflow()
    {
      if (_chatBusyConfirmations.TryGetValue(_currentWindowHwnd, out var _chatBusyTcs))
      {
        if (!_chatBusyTcs.Task.IsCompleted)
        {
          ShowInvalidOperationHint(UIConstants.DynamicKeys.Workflow.Category);

          return;
        }

        _chatBusyConfirmations.TryRemove(_currentWindowHwnd, out _);
      }

      PrepareExecution();

      // The backup is taken once for the whole workflow, before the first taask.
      _vbaService.BackupSheets();

      if (await OnExecuteAllTaasks())
      {
        ConfirmPanelVisibility = UIConstants.DynamicKeys.Visibility.Visible;
      }
      else
      {
        EscapePanelVisibility = UIConstants.DynamicKeys.Visibility.Visible;
      }
    }

    /// <summary>
    /// Runs taasks in order and stops at the first failure, restoring sheets from the backup.
    /// DumpTempStoredSheets is called after each success. An empty Taasks list returns false, so
    /// the escape panel appears.
    /// </summary>
    private async Task<bool> OnExecuteAllTaasks()
    {
      var _allTaasksAreSuccess = false;

      foreach (var taask in SelectedWorkflow.Taasks)
      {
        var _isSuccess = await OnExecute(taask);

        if (!_isSuccess)
        {
          _vbaService.RestoreSheets(); // Backup dành cho khi lỗi trong quá trình thực thi workflow, KHÔNG backup trong thực thi từng taask đơn lẻ

          _allTaasksAreSuccess = false;

          break;
        }
        else
        {
          _allTaasksAreSuccess = true;

          _vbaService.DumpTempStoredSheets();
        }
      }

      return _allTaasksAreSuccess;
    }

    #region Data members
    private WorkflowBusyEvent _workflowBusyEvent;

    private readonly IEventAggregator _eventAggregator;
    private readonly SubscriptionToken _refreshToken;
    private readonly SubscriptionToken _chatPanelOnloadToken;
    private readonly SubscriptionToken _chatBusyToken;
    private readonly string _currentWindowHwnd;

    /// <summary>
    /// Holds the chat panel's busy completion sources; in this class the only key used is
    /// _currentWindowHwnd.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, TaskCompletionSource<bool>> _chatBusyConfirmations = new System.Collections.Concurrent.ConcurrentDictionary<string, TaskCompletionSource<bool>>();

    private readonly VBAService _vbaService;
    /// <summary>
    /// Plan and workbook lines from successful taasks. gatherConversationInfo reads them, and they
    /// are cleared whenever SelectedWorkflow is set.
    /// </summary>
    private readonly List<string> TaaskExecutionHistory = new List<string>();
    #endregion

    #region Shared
    private string _avatarListVisibility = UIConstants.DynamicKeys.Visibility.Hidden;
    public string AvatarListVisibility
    {
      get => _avatarListVisibility;
      set
      {
        if (_avatarListVisibility != value)
        {
          _avatarListVisibility = value;
          OnPropertyChanged(nameof(AvatarListVisibility));
        }
      }
    }

    private string _confirmPanelVisibility = UIConstants.DynamicKeys.Visibility.Hidden;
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

    private string _escapePanelVisibility = UIConstants.DynamicKeys.Visibility.Hidden;
    public string EscapePanelVisibility
    {
      get => _escapePanelVisibility;
      set
      {
        if (_escapePanelVisibility != value)
        {
          _escapePanelVisibility = value;
          OnPropertyChanged(nameof(EscapePanelVisibility));
        }
      }
    }

    public ICommand ConfirmCommand { get; }
    public ICommand RejectCommand { get; }
    public ICommand EscapeCommand { get; }
    #endregion

    #region Action handling for Taask dual Command
    /// <summary>
    /// Calls the VBA service's dump steps for temp-stored and backup sheets, then restores the
    /// panel and releases busy state.
    /// </summary>
    private void Confirm()
    {
      _vbaService.DumpTempStoredSheets();
      _vbaService.DumpBackupSheets();

      ResetExecution();
      ReleaseWorkflowBusy();
    }

    /// <summary>
    /// Restores sheets and then recovers them before resetting the panel, in the same order Escape
    /// uses.
    /// </summary>
    private void Reject()
    {
      _vbaService.RestoreSheets();
      _vbaService.RecoverSheets();

      ResetExecution();
      ReleaseWorkflowBusy();
    }

    /// <summary>
    /// Does not call ReleaseWorkflowBusy; the escape panel appears only after OnExecute's finally
    /// has already released it.
    /// </summary>
    private void Escape()
    {
      _vbaService.RestoreSheets();
      _vbaService.RecoverSheets();

      ResetExecution();
    }
    #endregion

    #region INotifyPropertyChanged implementation
    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion

    #region Cleanup

    /// <summary>
    /// Releases the three Prism subscriptions; afterwards, events for this window no longer reach
    /// this instance.
    /// </summary>
    public void Dispose()
    {
      _refreshToken?.Dispose();

      _chatPanelOnloadToken?.Dispose();

      _chatBusyToken?.Dispose();
    }
    #endregion
  }
}
