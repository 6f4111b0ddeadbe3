/*
 * String constants looked up by key: the Visibility names, and for workflows and for taasks a
 * category label and a message for the delete modal, plus the taask style keys.
 */
namespace ExcelFlow.Constants
{
    public static class UIConstants
    {
        public static class DynamicKeys
        {
            /// <summary>
            /// The names of System.Windows.Visibility, which bindings turn back into the value.
            /// </summary>
            public static class Visibility
            {
                public const string Visible = "Visible";
                public const string Hidden = "Hidden";
            }

            public static class Workflow
            {
                public const string Category = "工作流";
                public const string DeleteModalMessage = "删除工作流会同时删除它的所有任务，且无法恢复。";
            }

            public static class Taask
            {
                public const string Category = "任务";
                public const string DeleteModalMessage = "删除的任务无法恢复。";
                /// <summary>
                /// Waiting is the default of Taask.CurrentStyleKey, so a new or loaded taask starts
                /// there; Executing and Done are the other taask style keys beside it.
                /// </summary>
                public const string Executing = "TaaskExecuting";
                public const string Done = "TaaskDone";
                public const string Waiting = "TaaskWaiting";
            }
        }
    }
}
