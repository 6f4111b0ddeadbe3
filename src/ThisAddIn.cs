using ExcelFlow.Controls;
using ExcelFlow.Local;
using ExcelFlow.Models;
using Newtonsoft.Json;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelFlow
{
    /// <summary>
    /// The add-in: Excel's VSTO runtime creates it on the Excel application and starts it.
    /// </summary>
    public class ThisAddIn : Microsoft.Office.Tools.AddInBase
    {
        private readonly HashSet<string> _windowsWithPanes = new HashSet<string>();
        private IEventAggregator _eventAggregator;

        public ThisAddIn(Excel.Application application)
        {
            Application = application;
            Globals.ThisAddIn = this;
        }

        public Excel.Application Application { get; }

        /// <summary>
        /// The chat-completions service from api.json; null when there is no such file.
        /// </summary>
        public ApiData ApiData { get; set; }

        public WorkflowService WorkflowService { get; set; }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ExcelFlow");
            string apiFile = Path.Combine(dataFolder, "api.json");
            if (File.Exists(apiFile))
            {
                ApiData = JsonConvert.DeserializeObject<ApiData>(File.ReadAllText(apiFile));
            }
            WorkflowService = new WorkflowService(Path.Combine(dataFolder, "workflows.json"));
            _eventAggregator = new EventAggregator();

            AddPanesToActiveWindow();
            Application.WorkbookActivate += _ => AddPanesToActiveWindow();
        }

        /// <summary>
        /// Both view models bind to the window and the workbook that are active when they are made, so
        /// each window gets a pair of its own.
        /// </summary>
        private void AddPanesToActiveWindow()
        {
            if (!_windowsWithPanes.Add(Application.Hwnd.ToString()))
            {
                return;
            }
            AddPane(new ElementHost { Child = new ChatPanel(_eventAggregator) }, "ExcelFlow");
            AddPane(new ElementHost { Child = new WorkflowPanel(_eventAggregator) }, "工作流");
        }

        private void AddPane(Control host, string title)
        {
            var paneControl = new UserControl();
            host.Dock = DockStyle.Fill;
            paneControl.Controls.Add(host);
            CustomTaskPanes.Add(paneControl, title).Visible = true;
        }

        protected override void InternalStartup()
        {
            Startup += ThisAddIn_Startup;
        }
    }
}
