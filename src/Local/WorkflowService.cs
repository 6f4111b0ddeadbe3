using ExcelFlow.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ExcelFlow.Local
{
    /// <summary>
    /// Keeps the workflows and their taasks in one JSON file. Every call reads the file, and every change
    /// writes it back, so what one instance saved is what the next one reads.
    /// </summary>
    public class WorkflowService
    {
        private class Store
        {
            public int LastId { get; set; }
            public List<Workflow> Workflows { get; set; } = new List<Workflow>();
            public List<Taask> Taasks { get; set; } = new List<Taask>();
        }

        private static readonly object FileLock = new object();
        private readonly string _filePath;

        public WorkflowService(string filePath)
        {
            _filePath = filePath;
        }

        public Task<ObservableCollection<Workflow>> GetAllWorkflowsAsync()
        {
            return Use(store => new ObservableCollection<Workflow>(store.Workflows), false);
        }

        /// <summary>
        /// null when there is no workflow with that id.
        /// </summary>
        public Task<Workflow> GetWorkflowByIdAsync(int id)
        {
            return Use(store => store.Workflows.FirstOrDefault(workflow => workflow.Id == id), false);
        }

        public Task<int> AddWorkflowAsync(Workflow workflow)
        {
            return Add(workflow, store => store.Workflows);
        }

        public Task<int> AddTaaskAsync(Taask taask)
        {
            return Add(taask, store => store.Taasks);
        }

        /// <summary>
        /// The workflow's taasks in the order they were saved.
        /// </summary>
        public Task<ObservableCollection<Taask>> GetTaasksByWorkflowIdAsync(int workflowId)
        {
            return Use(store => new ObservableCollection<Taask>(store.Taasks.Where(taask => taask.WorkflowId == workflowId)), false);
        }

        public Task UpdateEntityName(WorkflowEntityBase entity)
        {
            return Use(store =>
            {
                foreach (var saved in Entities(store, entity).Where(saved => saved.Id == entity.Id))
                {
                    saved.Name = entity.Name;
                }
                return true;
            }, true);
        }

        /// <summary>
        /// Deleting a workflow deletes its taasks too.
        /// </summary>
        public Task DeleteEntity(WorkflowEntityBase entity)
        {
            return Use(store =>
            {
                store.Workflows.RemoveAll(workflow => entity is Workflow && workflow.Id == entity.Id);
                store.Taasks.RemoveAll(taask => entity is Workflow ? taask.WorkflowId == entity.Id : taask.Id == entity.Id);
                return true;
            }, true);
        }

        /// <summary>
        /// Gives the entity the next id, one sequence for workflows and taasks, and saves it.
        /// </summary>
        private Task<int> Add<T>(T entity, Func<Store, List<T>> entities) where T : WorkflowEntityBase
        {
            return Use(store =>
            {
                entity.Id = ++store.LastId;
                entities(store).Add(entity);
                return entity.Id;
            }, true);
        }

        private static IEnumerable<WorkflowEntityBase> Entities(Store store, WorkflowEntityBase entity)
        {
            return entity is Workflow ? store.Workflows.Cast<WorkflowEntityBase>() : store.Taasks;
        }

        private Task<T> Use<T>(Func<Store, T> action, bool save)
        {
            lock (FileLock)
            {
                Store store = File.Exists(_filePath)
                    ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(_filePath)) ?? new Store()
                    : new Store();
                T result = action(store);
                if (save)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath)));
                    File.WriteAllText(_filePath, JsonConvert.SerializeObject(store, Formatting.Indented));
                }
                return Task.FromResult(result);
            }
        }
    }
}
