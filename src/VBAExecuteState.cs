using System;

namespace ExcelFlow
{
    public class VBAExecuteState
    {
        public enum STATE
        {
            Success,
            NoEntry,
            HasCloseOrSave,
            UseCopyInLoop,
            HasIndependentChart,
            HasErrorHandler,
            HasMsgBox,
            ExcelBusy,
            CompileError,
            RuntimeError,
            OtherError
        }
        public STATE State { get; set; }
        public string Message { get; set; }

        public static VBAExecuteState NoEntryState()
        {
            VBAExecuteState vBAExecuteState = new VBAExecuteState();
            vBAExecuteState.State = VBAExecuteState.STATE.NoEntry;
            vBAExecuteState.Message = ExcelFlow.LLM.ChatHelper.VBA_SUB_MAIN_REQUIREMENT;
            return vBAExecuteState;
        }

        public static VBAExecuteState HasCloseOrSaveState()
        {
            VBAExecuteState vBAExecuteState = new VBAExecuteState();
            vBAExecuteState.State = VBAExecuteState.STATE.HasCloseOrSave;
            vBAExecuteState.Message = ExcelFlow.LLM.ChatHelper.VBA_NO_SAVE_CLOSE_REQUIREMENT;
            return vBAExecuteState;
        }

        public static VBAExecuteState UseCopyInLoopState()
        {
            VBAExecuteState vBAExecuteState = new VBAExecuteState();
            vBAExecuteState.State = VBAExecuteState.STATE.UseCopyInLoop;
            vBAExecuteState.Message = ExcelFlow.LLM.ChatHelper.VBA_NO_COPY_IN_LOOP_REQUIREMENT;
            return vBAExecuteState;
        }

        public static VBAExecuteState HasIndependentChartState()
        {
            VBAExecuteState vBAExecuteState = new VBAExecuteState();
            vBAExecuteState.State = VBAExecuteState.STATE.HasIndependentChart;
            vBAExecuteState.Message = ExcelFlow.LLM.ChatHelper.VBA_NO_INDEPENDENT_CHART_REQUIREMENT;
            return vBAExecuteState;
        }

        public static VBAExecuteState HasErrorHandlerState()
        {
            VBAExecuteState vBAExecuteState = new VBAExecuteState();
            vBAExecuteState.State = VBAExecuteState.STATE.HasErrorHandler;
            vBAExecuteState.Message = ExcelFlow.LLM.ChatHelper.VBA_NO_ERRORHANDLER_REQUIREMENT;
            return vBAExecuteState;
        }

        public static VBAExecuteState HasMsgBoxState()
        {
            VBAExecuteState vBAExecuteState = new VBAExecuteState();
            vBAExecuteState.State = VBAExecuteState.STATE.HasMsgBox;
            vBAExecuteState.Message = ExcelFlow.LLM.ChatHelper.VBA_NO_MSGBOX_REQUIREMENT;
            return vBAExecuteState;
        }

        public static VBAExecuteState ComplileErrorState()
        {
            VBAExecuteState vBAExecuteState = new VBAExecuteState();
            vBAExecuteState.State = VBAExecuteState.STATE.CompileError;
            vBAExecuteState.Message = ExcelFlow.LLM.ChatHelper.VBA_CHECK_COMPILATION_REQUIREMENT;
            return vBAExecuteState;
        }

        public static VBAExecuteState RuntimeErrorState(string message)
        {
            VBAExecuteState vBAExecuteState = new VBAExecuteState();
            vBAExecuteState.State = VBAExecuteState.STATE.RuntimeError;
            vBAExecuteState.Message = string.Format(ExcelFlow.LLM.ChatHelper.VBA_CHECK_RUNTIME_ERROR_REQUIREMENT, message);
            return vBAExecuteState;
        }

        public static VBAExecuteState SuccessState()
        {
            VBAExecuteState vBAExecuteState = new VBAExecuteState();
            vBAExecuteState.State = VBAExecuteState.STATE.Success;
            vBAExecuteState.Message = string.Empty;
            return vBAExecuteState;
        }

        public static VBAExecuteState ExcelBusyState()
        {
            VBAExecuteState vBAExecuteState = new VBAExecuteState();
            vBAExecuteState.State = VBAExecuteState.STATE.ExcelBusy;
            vBAExecuteState.Message = string.Empty;
            return vBAExecuteState;
        }

        public static VBAExecuteState OtherErrorState(Exception ex)
        {
            VBAExecuteState vBAExecuteState = new VBAExecuteState();
            vBAExecuteState.State = VBAExecuteState.STATE.OtherError;
            vBAExecuteState.Message = "Other runtime error: " + ex.Message;
            return vBAExecuteState;
        }
    }
}
