using ExcelFlow.LLM;
using ExcelFlow.Local;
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

            int structureAt = prompt.IndexOf(structure), delimiterAt = prompt.IndexOf(ChatHelper.USER_PROMPT_DELIMITTER);
            Assert.True(structureAt >= 0 && structureAt < delimiterAt && delimiterAt < prompt.IndexOf("计算数量总和"), prompt);
        }
    }
}
