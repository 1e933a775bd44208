/*
 * Backs the main page with a fixed, read-only list of four issue categories and two navigation
 * commands. The category list and each command are created on first access and then reused. The
 * report-bug command switches the shared ViewModelControl to the issue report page. The
 * create-task command takes a category item, stores a new task of the same category in
 * ViewModelControl.CurrentTask, then switches to the sub-issue detail page.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using ObveRio.Command;
using ObveRio.Model.IssuesTask;
using ObveRio.Model.IssuesTask.Content;
using ObveRio.Model.IssuesTask.Download;
using ObveRio.Model.IssuesTask.Hardware;
using ObveRio.Model.IssuesTask.Tellemex;

namespace ObveRio.ViewModel
{
    public class MainPageViewModel : ViewModelBase
    {
        /// <summary>
        /// Stays null until Issuelists is first read; CreateIssueList then fills it once.
        /// </summary>
        private ReadOnlyCollection<MainCategoryBase> _issueList;
        private ICommand _moveToReportBugCommand;
        private ICommand _createTaskCommand;

        public ReadOnlyCollection<MainCategoryBase> Issuelists
        {
            get
            {
                // Lazy build: the category objects exist only after the first read, and later
                // reads return the same collection.
                if (_issueList == null)
                {
                    CreateIssueList();
                }

                return _issueList;
            }
        }

        public MainPageViewModel()
        {
        }

        private void CreateIssueList()
        {
            // Insertion order is the display order: download, content, hardware, tellemex.
            List<MainCategoryBase> issueList = new List<MainCategoryBase>();
            DownloadTaskBase downloadTask = new DownloadTaskBase();
            ContentTaskBase contentTask = new ContentTaskBase();
            HardwareTaskBase hardwareTask = new HardwareTaskBase();
            TellemexTaskBase tellemexTask = new TellemexTaskBase();

            issueList.Add(downloadTask);
            issueList.Add(contentTask);
            issueList.Add(hardwareTask);
            issueList.Add(tellemexTask);

            // The read-only wrapper keeps callers from adding or removing categories.
            _issueList = new ReadOnlyCollection<MainCategoryBase>(issueList);
        }

        #region Move to view
        public ICommand MoveToReportBugCommand
        {
            get
            {
                if (_moveToReportBugCommand == null)
                {
                    // Cached so every binding gets the same command instance.
                    _moveToReportBugCommand = new RelayCommand(() => MoveToIssueReportPage());
                }

                return _moveToReportBugCommand;
            }
        }

        private void MoveToIssueReportPage()
        {
            ViewModelControl.ChangeCurrentPageByIndex((int)ViewModelControl.ViewModelPages.IssueReportPage);
        }


        public ICommand CreateTaskCommand
        {
            get
            {
                if (_createTaskCommand == null)
                {
                    _createTaskCommand = new RelayCommand<object>(CreateNewTask);
                }

                return _createTaskCommand;
            }
        }

        private void CreateNewTask(object param)
        {
            // Any parameter that is not a category, including null, is ignored and no navigation
            // happens.
            if (!(param is MainCategoryBase))
            {
                return;
            }

            // A new task object is stored rather than the clicked list item. If IssueType matches
            // none of the four cases, CurrentTask keeps its old value but the page still changes.
            switch (((MainCategoryBase)param).IssueType)
            {
                case MainCategoryTypes.tellemex:
                    ViewModelControl.CurrentTask = new TellemexTaskBase();
                    break;
                case MainCategoryTypes.content:
                    ViewModelControl.CurrentTask = new ContentTaskBase();
                    break;
                case MainCategoryTypes.download:
                    ViewModelControl.CurrentTask = new DownloadTaskBase();
                    break;
                case MainCategoryTypes.hardware:
                    ViewModelControl.CurrentTask = new HardwareTaskBase();
                    break;
            }

            // CurrentTask is assigned before this page change.
            ViewModelControl.ChangeCurrentPageByIndex((int)ViewModelControl.ViewModelPages.SubIssueDetailPage);
        }
        #endregion
    }
}
