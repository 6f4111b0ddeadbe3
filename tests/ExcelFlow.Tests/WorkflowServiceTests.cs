/*
 * Tests that WorkflowService keeps workflows and their Taask entries in a JSON file: a second
 * instance on the same path reads back what the first saved, a rename changes only the entity
 * passed in, and deleting a workflow removes its own Taask entries but no others.
 */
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
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own random
        /// folder under the temp path and starts with no saved data.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "workflows.json");

        [Fact]
        public async Task WhatOneInstanceSavedTheNextReadsInOrder()
        {
            var saving = new WorkflowService(_file);
            int id = await saving.AddWorkflowAsync(new Workflow { Name = "月报", FileName = "sales.csv" });
            await saving.AddTaaskAsync(new Taask { WorkflowId = id, Name = "求和", VbaCode = "Sub Main()\nEnd Sub" });
            await saving.AddTaaskAsync(new Taask { WorkflowId = id, Name = "排序" });

            // Reads go through a separate instance on the same path, so these checks rely on what
            // saving stored under _file.
            var reading = new WorkflowService(_file);
            Workflow workflow = await reading.GetWorkflowByIdAsync(id);
            var taasks = await reading.GetTaasksByWorkflowIdAsync(id);

            Assert.Equal(("月报", "sales.csv"), (workflow.Name, workflow.FileName));
            // Comparing the sequence also checks that Taask entries come back in the order they
            // were added.
            Assert.Equal(new[] { "求和", "排序" }, taasks.Select(t => t.Name));
            Assert.Equal("Sub Main()\nEnd Sub", taasks[0].VbaCode);
            // An id that was never added returns null rather than throwing.
            Assert.Null(await reading.GetWorkflowByIdAsync(id + 100));
        }

        [Fact]
        public async Task RenameKeepsTheNewNameOfThatEntityOnly()
        {
            var service = new WorkflowService(_file);
            int id = await service.AddWorkflowAsync(new Workflow { Name = "旧" });
            var taask = new Taask { WorkflowId = id, Name = "旧" };
            await service.AddTaaskAsync(taask);

            taask.Name = "新";
            // The workflow also has the name "旧" and must keep it after this rename.
            await service.UpdateEntityName(taask);

            Assert.Equal("新", (await service.GetTaasksByWorkflowIdAsync(id)).Single().Name);
            Assert.Equal("旧", (await service.GetWorkflowByIdAsync(id)).Name);
        }

        [Fact]
        public async Task DeletingAWorkflowDeletesItsTaasksAndNoOthers()
        {
            var service = new WorkflowService(_file);
            int deleted = await service.AddWorkflowAsync(new Workflow { Name = "a" });
            int kept = await service.AddWorkflowAsync(new Workflow { Name = "b" });
            await service.AddTaaskAsync(new Taask { WorkflowId = deleted, Name = "a1" });
            var keptTaask = new Taask { WorkflowId = kept, Name = "b1" };
            await service.AddTaaskAsync(keptTaask);
            await service.AddTaaskAsync(new Taask { WorkflowId = kept, Name = "b2" });

            // The workflow is read back first so DeleteEntity gets the stored entity; a1 must go
            // with it.
            await service.DeleteEntity(await service.GetWorkflowByIdAsync(deleted));
            await service.DeleteEntity(keptTaask);

            Assert.Equal(new[] { "b" }, (await service.GetAllWorkflowsAsync()).Select(w => w.Name));
            Assert.Empty(await service.GetTaasksByWorkflowIdAsync(deleted));
            // Only b1 was deleted directly, so b2 alone must remain under the kept workflow.
            Assert.Equal(new[] { "b2" }, (await service.GetTaasksByWorkflowIdAsync(kept)).Select(t => t.Name));
        }
    }
}
