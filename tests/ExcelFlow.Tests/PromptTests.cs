/*
 * Formats the prompt templates of ChatHelper with real workbook info from ExcelService and checks
 * where each part ends up, not the exact wording.
 */
using ExcelFlow.LLM;
using ExcelFlow.Local;
using ExcelFlow.Models;
using Xunit;

namespace ExcelFlow.Tests
{
    public class PromptTests
    {
        [Fact]
        public void AFirstMessageCarriesTheWorkbookStructureThenTheRequest()
        {
            var workbook = Host.Start();
            string structure = ExcelService.GetOpenedWorkbooksInfo(workbook);

            string prompt = string.Format(ChatHelper.USER_PROMPT_TEMPLATE, structure, "计算数量总和");

            // The order has to be workbook structure, then the delimiter, then the user's request;
            // the prompt is passed as the failure message so a mismatch shows it.
            int structureAt = prompt.IndexOf(structure), delimiterAt = prompt.IndexOf(ChatHelper.USER_PROMPT_DELIMITER);
            Assert.True(structureAt >= 0 && structureAt < delimiterAt && delimiterAt < prompt.IndexOf("计算数量总和"), prompt);
        }

        [Fact]
        public void ARunPromptCarriesTheSavedTaaskAndTheOpenWorkbooks()
        {
            var workbook = Host.Start();
            var taask = new Taask { Name = "求和", VbaCode = "Sub Main()\nEnd Sub", RelevantSheets = "sales.csv: sales" };

            // A run prompt is put together from four parts: the workflow background, the saved
            // Taask's reference code, the current workbooks and the action text.
            string prompt = string.Format(ChatHelper.AUTO_EXECUTE_PROMPT_TEMPLATE,
                string.Format(ChatHelper.AUTO_EXECUTE_WORKFLOW_BACKGROUND, "Plan: 排序", taask.Name),
                string.Format(ChatHelper.AUTO_EXECUTE_REFERENCE_CODE, taask.Name, taask.FormatRelevantSheets(), "N/A", taask.VbaCode),
                string.Format(ChatHelper.AUTO_EXECUTE_CURRENT_WORKBOOKS, ExcelService.GetOpenedWorkbooksInfo(workbook)),
                ChatHelper.AUTO_EXECUTE_ACTION_NO_DATA_MAPPINGS);

            // Each value put into the templates must come out whole in the final prompt.
            foreach (string part in new[] { "Plan: 排序", "求和", "sales.csv: sales", "Sub Main()\nEnd Sub", "Headers: Product, Quantity", ChatHelper.AUTO_EXECUTE_ACTION_NO_DATA_MAPPINGS })
            {
                Assert.Contains(part, prompt);
            }
        }
    }
}
