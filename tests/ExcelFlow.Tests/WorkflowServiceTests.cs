using ExcelFlow.Local;
using ExcelFlow.Models;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ExcelFlow.Tests
{
    public class WorkflowServiceTests
    {
        private readonly string _file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "workflows.json");

        [Fact]
        public async Task WhatOneInstanceSavedTheNextReadsInOrder()
        {
            var saving = new WorkflowService(_file);
            int id = await saving.AddWorkflowAsync(new Workflow { Name = "月报", FileName = "sales.csv" });
            await saving.AddTaaskAsync(new Taask { WorkflowId = id, Name = "求和", VbaCode = "Sub Main()\nEnd Sub", RelevantSheets = "sales.csv: sales;b.csv: x" });
            await saving.AddTaaskAsync(new Taask { WorkflowId = id, Name = "排序" });

            var reading = new WorkflowService(_file);
            Workflow workflow = await reading.GetWorkflowByIdAsync(id);
            var taasks = await reading.GetTaasksByWorkflowIdAsync(id);

            Assert.Equal(("月报", "sales.csv"), (workflow.Name, workflow.FileName));
            Assert.Equal(new[] { "求和", "排序" }, taasks.Select(t => t.Name));
            Assert.Equal("Sub Main()\nEnd Sub", taasks[0].VbaCode);
            Assert.Null(await reading.GetWorkflowByIdAsync(id + 100));
        }
    }
}
