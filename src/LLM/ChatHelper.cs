using ExcelFlow.ViewModels;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ExcelFlow.LLM
{
    /// <summary>
    /// Prompt texts sent to the model, plus extractors for tagged or fenced blocks in its replies.
    /// </summary>
    public class ChatHelper
    {
        /// <summary>
        /// Roles of the messages sent to the API, and of those only shown in the chat (SYSTEM_TO_UI_ROLE,
        /// the status lines). The assistant's messages are both shown and sent back as its turns.
        /// </summary>
        public static readonly string SYSTEM_TO_API_ROLE = "system";
        public static readonly string USER_TO_API_ROLE = "user";
        public static readonly string ASSISTANT_TO_UI_ROLE = "assistant";
        public static readonly string SYSTEM_TO_UI_ROLE = "status";

        /// <summary>
        /// 欢迎内容
        /// </summary>
        public static readonly string WELCOME_MESSAGE = @"您好，我是 ExcelFlow 智能助手，可以帮助您生成 Excel VBA 代码或回答相关问题。您可以向我提出需求，例如：

请计算当前工作簿sheet1中的销售数量总数。

我会尽量生成符合需求的 VBA 代码供您使用。";

        // 简化版VBA规则；只包含所有VBA都通用的规则
        public static readonly string VBA_RULES = @"1) 代码是一个简易的Excel VBA示例，需展示主要的、可运行的核心功能，而不是一个庞杂的系统。
2) 强调简洁、易读和替代性设计（如避免复杂算法，或使用更直接的结构），并通过精炼的注释说明设计理念。
3) 组织结构和文档可以采用标准化的示例格式，但内容需保持独立，根据实际需求调整详细程度。
4) 目标是为那些寻求独特或创新的VBA解决方案的用户，提供一个易于理解和修改的代码示范。
5) 变量尽量一致性，相同名称的变量引用相同的Excel区域。
6) 只输出一个JSON对象{response_type, vba_code, metadata{description, workbooks[{workbook, sheets[]}], data_mappings[{workbook{name, sheets[{name, columns[]}]}}]}, data_requirements[{workbook{name, sheets[{name, columns[]}]}}], operation, message}。`response_type`是`code`、`data_request`或`irrelevant`：`code`需`vba_code`（生成的VBA代码）和`metadata`（`description`是任务简述，`workbooks`是代码引用的工作簿及其工作表，`data_mappings`是代码用到的列）；需要先读取数据时用`data_request`，需`data_requirements`（要读取的列）和`operation`（任务名），`message`说明原因；与Excel VBA无关时用`irrelevant`，只需`message`回答。
7) 必须以一个名为`Main`的Sub开头，它是程序的入口。除了`Main`外的函数、子函数和方法可以有任意名称来展示模块化的分层结构。
8) 代码不要关闭或保存任何文件。
9) 禁止使用ActiveX控件，优先采用表单控件替代。
";

        /// <summary>
        /// 系统提示
        /// </summary> 
        public static readonly string SYSTEM_PROMPT = $@"你是一个高级的、精通Excel VBA代码的生成器，需要按照用户的Excel使用需求，生成相应的Excel VBA代码。{VBA_RULES}
以下是用户的Excel使用需求：{{user_requirement}}
";

        /// <summary>
        /// Separates the workbook structure from the user's request in the first prompt.
        /// </summary>
        public static readonly string USER_PROMPT_DELIMITER = "以上是当前打开的Excel结构。";

        // 更精简的版本，需要时使用
        public static readonly string VBA_RULES_SIMPLE = @"代码是一个简易的Excel VBA示例，需展示主要的、可运行的核心功能，而不是一个庞杂的系统。";

        /// <summary>
        /// Static fields initialize in textual order, so VBA_RULES_SIMPLE and USER_PROMPT_DELIMITER must
        /// stay declared above this line or they interpolate as empty. The doubled braces leave a literal
        /// {0} (the workbook structure) and {1} (the request) for string.Format to fill.
        /// </summary>
        public static readonly string USER_PROMPT_TEMPLATE = @$"开发一个基于以下Excel工具需求的实时工具，包括所有必要的VBA功能以确保执行。

当前打开的Excel结构：
{{0}}
{USER_PROMPT_DELIMITER}

需求：
{{1}}

请提供以下内容：
{VBA_RULES_SIMPLE}";

        /// <summary>
        /// Same as above: {0} to {3} (the background, the reference code, the open workbooks and the
        /// action) stay literal for string.Format, and VBA_RULES_SIMPLE must be initialized first.
        /// </summary>
        public static readonly string AUTO_EXECUTE_PROMPT_TEMPLATE = @$"作为Excel开发者，你的任务是将此任务拆分为程序能够执行的自动化操作步骤。

{{0}}

自动化Excel VBA提示：
{{1}}

{{2}}

{{3}}

请提供以下自动化Excel VBA操作步骤，以便程序自动执行：
{VBA_RULES_SIMPLE}";

        /// <summary>
        /// Background text for the first step. The next constant is for later steps that build on
        /// earlier code: {0} is what the earlier steps did, {1} the current step's name.
        /// </summary>
        public static readonly string AUTO_EXECUTE_WORKFLOW_BACKGROUND_FIRST = @"我们正在开发一个Excel VBA工作流程（自动化操作步骤），
以完成用户指定的Excel数据处理任务。以下是当前目标工作流程的代码。";

        public static readonly string AUTO_EXECUTE_WORKFLOW_BACKGROUND = @"我们正在开发一个Excel VBA工作流程（自动化操作步骤），
以完成用户指定的Excel数据处理任务。这个工作流程是基于之前步骤的代码和数据修改的，
之前的步骤：
{0}
以下是当前步骤（{1}）的目标程序的代码。";

        /// <summary>
        /// {0} is the taask's name, {1} its sheets, {2} its data mappings, {3} its saved code.
        /// </summary>
        public static readonly string AUTO_EXECUTE_REFERENCE_CODE = @"你可以参考以前的代码，主要参考当前的工作流程代码，但不要直接复制所有。
任务名称：{0}
相关工作表：
{1}
{2}
以下是代码：
{3}";

        public static readonly string AUTO_EXECUTE_ACTION_DATA_MAPPINGS = @"这个任务需要读取工作簿中的数据：请先按上面的数据映射以data_request请求所需的列，收到数据后再生成代码。";

        public static readonly string AUTO_EXECUTE_ACTION_NO_DATA_MAPPINGS = @"这个任务不需要额外的数据：请直接生成code类型的响应。";

        public static readonly string AUTO_EXECUTE_CURRENT_WORKBOOKS = @"当前打开的所有工作簿名称是：
{0}";

        //VBA代码通用检查要求
        public static readonly string VBA_SUB_MAIN_REQUIREMENT = @"生成的VBA代码无论表达任何意思代码里面必须要有一个名字为Main子过程（Sub Main），
它是程序的入口。其他所有子过程、函数和方法都可以有任意名称，以展示模块化的、分层的结构。";

        public static readonly string VBA_NO_SAVE_CLOSE_REQUIREMENT = @"生成的VBA代码无论表达任何意思都不要保存或关闭任何工作簿文件（如ThisWorkbook.Save或ActiveWorkbook.Close）。";

        public static readonly string VBA_NO_COPY_IN_LOOP_REQUIREMENT = @"生成的VBA代码无论表达任何意思都请用高效的方式处理单元格，尽量避免在单元格范围处理时频繁复制到粘贴操作，保证完整的数据被处理，
尤其不要在表格的循环(交叉)处理中进行Excel行/列范围的复制操作（如Rows/Columns/Copy）";

        public static readonly string VBA_NO_INDEPENDENT_CHART_REQUIREMENT = @"生成的VBA代码无论表达任何意思一定不要在当前工作表外，
额外为其他工作表/工作簿创建新的独立表格（如Charts.Add），除非用户特别指出";

        public static readonly string VBA_NO_ERRORHANDLER_REQUIREMENT = @"生成的VBA代码无论表达任何意思都不要实现错误处理机制（即企业级监控/日志系统），以保证简洁强烈建议保证简洁直接执行必要操作";

        public static readonly string VBA_NO_MSGBOX_REQUIREMENT = @"生成的VBA代码无论表达任何意思都不要实现弹出窗口，除非用户特别指出";

        public static readonly string VBA_CHECK_COMPILATION_REQUIREMENT = @"生成的VBA代码无论表达任何意思永远不包含任何编译语法错误";

        public static readonly string VBA_CHECK_RUNTIME_ERROR_REQUIREMENT = @"生成的VBA代码无论表达任何意思永远不包含任何程序运行错误，类型错误，列类型不匹配错误。本次运行错误：{0}";

        public static readonly string VBA_FEEDBACK_GOOD = @"程序执行通过，最终成功完成，无任何编译语法错误、一般性语法克拉错误、运行时错误，和一致性格式错误";

        public static readonly string VBA_FEEDBACK_BAD = @"程序执行失败，存在严重编译语法错误，立即重新生成验证，修正错误";



        #region 提取VBA代码，以便显示

        // 提取VBA代码
        public static List<string> ExtractVBA(string content)
        {
            // Returns null, not an empty list, both for empty input and when nothing matches, so
            // callers must check for null.
            if (string.IsNullOrEmpty(content))
            {
                return null;
            }

            // 查找VBA代码块
            var pattern = @"```vba[\s\S]*?```";
            // The lazy *? makes each ```vba block a separate match instead of one match spanning
            // from the first fence to the last.
            var matches = Regex.Matches(content, pattern, RegexOptions.Singleline);
            List<string> vbaCodeList = new List<string>();

            foreach (Match match in matches)
            {
                // Replace removes every occurrence of a fence string, including any inside the
                // code itself.
                string result = match.Value
                    .Replace("```vba", "")
                    .Replace("```vb", "")
                    .Replace("```", "")
                    .Trim();
                vbaCodeList.Add(result);
            }


            if (vbaCodeList.Count > 0)
                return vbaCodeList;

            return null;
        }

        //提取VBA标题
        public static List<string> ExtractVBATitle(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return null;
            }

            // 查找标题块
            var pattern = @"<output>[\s\S]*?</output>";
            // Same lazy matching: each <output> block is returned separately.
            var matches = Regex.Matches(content, pattern, RegexOptions.Singleline);
            List<string> titleList = new List<string>();

            foreach (Match match in matches)
            {
                string result = match.Value
                    .Replace("<output>", "")
                    .Replace("</output>", "")
                    .Trim();
                titleList.Add(result);
            }
            if (titleList.Count > 0)
                return titleList;

            return null;
        }
        //提取和表格相关的信息
        public static List<string> ExtractVBARelevantSheets(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return null;
            }

            // 查找相关表格块
            var pattern = @"<relevant_sheets>[\s\S]*?</relevant_sheets>";
            // Same lazy matching for <relevant_sheets> blocks. Null again means none were found.
            var matches = Regex.Matches(content, pattern, RegexOptions.Singleline);
            List<string> relevantSheetsList = new List<string>();

            foreach (Match match in matches)
            {
                string result = match.Value
                    .Replace("<relevant_sheets>", "")
                    .Replace("</relevant_sheets>", "")
                    .Trim();
                relevantSheetsList.Add(result);
            }
            if (relevantSheetsList.Count > 0)
                return relevantSheetsList;

            return null;
        }
        #endregion
    }
}
