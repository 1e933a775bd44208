/*
 * Backs the sub-issue selection page that follows a category choice. Its list comes from the task
 * that the main page left in ViewModelControl.CurrentTask. Choosing an entry maps its
 * IssueTaskTypes value to a new concrete task object, stores it in ViewModelControl.CurrentSubTask
 * and moves to the task progress page, where that sub task is read back. CurrentTask therefore has
 * to be set before SubIssuelists is first read.
 */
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
    public class SubIssueViewModel : ViewModelBase
    {
        /// <summary>
        /// Refers to the current task's own SubIssueList rather than a copy; stays null while no
        /// task has been chosen.
        /// </summary>
        private ReadOnlyCollection<SubCategoryBase> _subIssueList;
        private ICommand _setSubTaskCommand;

        public ReadOnlyCollection<Model.IssuesTask.SubCategoryBase> SubIssuelists
        {
            get
            {
                // If CurrentTask was null at an earlier read the field is still null, so every
                // later read tries again and returns null until a task is set.
                if (_subIssueList == null)
                {
                    SetSubIssueList();
                }

                return _subIssueList;
            }
        }

        public SubIssueViewModel()
        {
        }

        private void SetSubIssueList()
        {
            if (ViewModelControl.CurrentTask != null)
            {
                // Once the field holds a list it is not read again, so a later change of
                // CurrentTask is not seen by this view model instance.
                _subIssueList = ViewModelControl.CurrentTask.SubIssueList;
            }
        }

        #region Move to view
        public ICommand SetSubTaskCommand
        {
            get
            {
                if (_setSubTaskCommand == null)
                {
                    _setSubTaskCommand = new RelayCommand<object>(SetSubTask);
                }

                return _setSubTaskCommand;
            }
        }

        private void SetSubTask(object param)
        {
            // A null argument, or anything that is not a sub category, is ignored and the page
            // does not change.
            if (!(param is SubCategoryBase))
            {
                return;
            }

            // Each IssueTaskTypes value maps to exactly one task class; for example,
            // content_no_pic_in_helmet_task yields a ContentHelmetTask and
            // hardware_steamvr_error_code_task yields a HardwareSteamErrorTask. A value with no
            // case leaves CurrentSubTask as it was, so the progress page gets the previous sub
            // task or none.
            switch (((SubCategoryBase)param).SubIssueType)
            {
                case IssueTaskTypes.content_blackscreen_task:
                    ViewModelControl.CurrentSubTask = new ContentBlackscreenTask();
                    break;
                case IssueTaskTypes.content_crash_task:
                    ViewModelControl.CurrentSubTask = new ContentCrashTask();
                    break;
                case IssueTaskTypes.content_launch_failed_task:
                    ViewModelControl.CurrentSubTask = new ContentLaunchFailedTask();
                    break;
                case IssueTaskTypes.content_no_pic_in_helmet_task:
                    ViewModelControl.CurrentSubTask = new ContentHelmetTask();
                    break;
                case IssueTaskTypes.content_other_task:
                    ViewModelControl.CurrentSubTask = new ContentOtherTask();
                    break;
                case IssueTaskTypes.content_quality_task:
                    ViewModelControl.CurrentSubTask = new ContentBadQualityTask();
                    break;
                case IssueTaskTypes.download_fail_task:
                    ViewModelControl.CurrentSubTask = new DownloadFailedTask();
                    break;
                case IssueTaskTypes.download_slow_task:
                    ViewModelControl.CurrentSubTask = new DownloadSlowTask();
                    break;
                case IssueTaskTypes.hardware_basestation_abnormal_task:
                    ViewModelControl.CurrentSubTask = new HardwareBasestationTask();
                    break;
                case IssueTaskTypes.hardware_controller_abnormal_task:
                    ViewModelControl.CurrentSubTask = new HardwareControllerTask();
                    break;
                case IssueTaskTypes.hardware_helmet_abnormal_task:
                    ViewModelControl.CurrentSubTask = new HardwareHelmetTask();
                    break;
                case IssueTaskTypes.hardware_steamvr_error_code_task:
                    ViewModelControl.CurrentSubTask = new HardwareSteamErrorTask();
                    break;
                case IssueTaskTypes.tellemex_cant_find_content_task:
                    ViewModelControl.CurrentSubTask = new TellemexNoContentTask();
                    break;
                case IssueTaskTypes.tellemex_cant_install_task:
                    ViewModelControl.CurrentSubTask = new TellemexInstallTask();
                    break;
                case IssueTaskTypes.tellemex_login_failed_task:
                    ViewModelControl.CurrentSubTask = new TellemexLoginFailedTask();
                    break;
            }

            // Navigation comes after the assignment, so the progress page's view model, which
            // copies CurrentSubTask in its constructor, can pick up the chosen task.
            ViewModelControl.ChangeCurrentPageByIndex((int)ViewModelControl.ViewModelPages.TaskProgressPage);
        }
        #endregion
    }
}
