/*
 * Represents the outcome of one VBA run attempt as a STATE value plus a message. Static factories
 * give the rejection and compile states fixed requirement text from ChatHelper, format runtime
 * details into a template, prefix the exception text for OtherError, and leave Success and
 * ExcelBusy with an empty message.
 */
using ExcelFlow.LLM;
using System;

namespace ExcelFlow
{
    public class VBAExecuteState
    {
        /// <summary>
        /// NoEntry through HasMsgBox describe snippets turned away before running; CompileError,
        /// RuntimeError and OtherError describe failures while loading or running.
        /// </summary>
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
            return new VBAExecuteState { State = STATE.NoEntry, Message = ChatHelper.VBA_SUB_MAIN_REQUIREMENT };
        }

        public static VBAExecuteState HasCloseOrSaveState()
        {
            return new VBAExecuteState { State = STATE.HasCloseOrSave, Message = ChatHelper.VBA_NO_SAVE_CLOSE_REQUIREMENT };
        }

        public static VBAExecuteState UseCopyInLoopState()
        {
            return new VBAExecuteState { State = STATE.UseCopyInLoop, Message = ChatHelper.VBA_NO_COPY_IN_LOOP_REQUIREMENT };
        }

        public static VBAExecuteState HasIndependentChartState()
        {
            return new VBAExecuteState { State = STATE.HasIndependentChart, Message = ChatHelper.VBA_NO_INDEPENDENT_CHART_REQUIREMENT };
        }

        public static VBAExecuteState HasErrorHandlerState()
        {
            return new VBAExecuteState { State = STATE.HasErrorHandler, Message = ChatHelper.VBA_NO_ERRORHANDLER_REQUIREMENT };
        }

        public static VBAExecuteState HasMsgBoxState()
        {
            return new VBAExecuteState { State = STATE.HasMsgBox, Message = ChatHelper.VBA_NO_MSGBOX_REQUIREMENT };
        }

        public static VBAExecuteState CompileErrorState()
        {
            return new VBAExecuteState { State = STATE.CompileError, Message = ChatHelper.VBA_CHECK_COMPILATION_REQUIREMENT };
        }

        /// <summary>
        /// The message is passed as the single format argument to the runtime-error template, for
        /// example "Code: 11, Description: Division by zero, Line: x = 1 / 0".
        /// </summary>
        public static VBAExecuteState RuntimeErrorState(string message)
        {
            return new VBAExecuteState { State = STATE.RuntimeError, Message = string.Format(ChatHelper.VBA_CHECK_RUNTIME_ERROR_REQUIREMENT, message) };
        }

        public static VBAExecuteState SuccessState()
        {
            return new VBAExecuteState { State = STATE.Success, Message = string.Empty };
        }

        public static VBAExecuteState ExcelBusyState()
        {
            return new VBAExecuteState { State = STATE.ExcelBusy, Message = string.Empty };
        }

        /// <summary>
        /// ex must not be null, since its Message is read directly.
        /// </summary>
        public static VBAExecuteState OtherErrorState(Exception ex)
        {
            return new VBAExecuteState { State = STATE.OtherError, Message = "Other runtime error: " + ex.Message };
        }
    }
}
