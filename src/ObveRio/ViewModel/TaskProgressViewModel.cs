/*
 * Drives the task progress page. It copies the sub task chosen on the previous page, hands it to a
 * TaskProgressMode state machine, and exposes that machine's triggers as commands whose
 * availability follows the machine's state. Each transition comes back here to navigate to the
 * report page, show the application info block, offer a download and re-query command
 * availability. Property changes raised by the mode are raised again here, so bindings can read
 * them through this class. Other members derive display flags from the sub task, build a localized
 * support link from a per-user registry language value, and open links in the default browser.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using ObveRio.Command;
using ObveRio.Model.IssuesTask;
using ObveRio.Model.TaskProgressPage;
using ObveRio.Utility;

namespace ObveRio.ViewModel
{
    public class TaskProgressViewModel : ViewModelBase
    {
        /// <summary>
        /// Set in the constructor from ViewModelControl.CurrentSubTask; its setter raises no change
        /// notification, so bindings see only the value present at construction.
        /// </summary>
        private SubCategoryBase _currentTask;
        private bool _showDownloadButton;
        private bool _enableDownloadButton;
        private bool _showAppInfoStatus;
        private ICommand _launchBrowserCommand;
        private ICommand _checkIfLaunchBrowserCommand;
        private ICommand _downloadCommand;

        /// <summary>
        /// Taken from the sub task in the constructor; stays null when no sub task was chosen.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<string> ConfirmLists { get; set; }
        public TaskProgressMode TaskProgressMode { get; set; }
        public RelayCommand<double?> SkipTaskCommand { get; set; }
        public RelayCommand<ApplicationInfo> GoCheckStateCommand { get; set; }
        public RelayCommand ReportIssueCommand { get; set; }
        public RelayCommand ReCheckCommand { get; set; }

        public TaskProgressViewModel()
        {           
            // The download button starts enabled; in this class only DownloadApplication turns it
            // off.
            _enableDownloadButton = true;
            // When no sub task was chosen, the mode and the four trigger commands stay null, and
            // members that dereference them, such as SelectedApplication, rely on this branch
            // having run.
            if (ViewModelControl.CurrentSubTask != null)
            {
                CurrentTask = ViewModelControl.CurrentSubTask;
                ConfirmLists = CurrentTask.ConfirmLists;

                TaskProgressMode = new TaskProgressMode();
                
                TaskProgressMode.OnTransitioned((transition) => OnMachineTransitionAction(transition));
                TaskProgressMode.SetCurrentTask(CurrentTask);

                // Each command is tied to one machine trigger, and its lambda receives the command
                // parameter; a null skip value becomes 0 before it reaches SkipCurrentCheck.
                SkipTaskCommand = TaskProgressMode.CreateCommand<TaskMachineState, TaskMachineTrigger, double?>(TaskMachineTrigger.SkipCheckItem, (param) => TaskProgressMode.SkipCurrentCheck(param ?? 0));
                GoCheckStateCommand = TaskProgressMode.CreateCommand<TaskMachineState, TaskMachineTrigger, ApplicationInfo>(TaskMachineTrigger.GoAutoCheck, (param) => TaskProgressMode.SetApplicationInfo(param));
                ReportIssueCommand = TaskProgressMode.CreateCommand(TaskMachineTrigger.GoReportIssue);
                ReCheckCommand = TaskProgressMode.CreateCommand(TaskMachineTrigger.ReCheckItem);

                // Passes property changes raised inside the mode on to this view model's bindings
                // under the same names.
                TaskProgressMode.PropertyChanged += TaskMachineModeOnPropertyChanged;
            }          
        }

        private void OnMachineTransitionAction(Stateless.StateMachine<TaskMachineState, TaskMachineTrigger>.Transition transition)
        {
            // Reaching ReportIssue leaves for the report page, and the checks below still run for
            // the same transition.
            if (transition.Destination == TaskMachineState.ReportIssue)
            {
                MoveToIssueReportPage();
            }

            // The info block's visibility is copied from the mode only when a check item passes,
            // not on any other trigger.
            if (transition.Trigger == TaskMachineTrigger.CheckItemPass)
            {
                ShowAppInfoStatus = TaskProgressMode.ShowAppInfoStatus;
            }

            // A download is offered only when checking has finished, the info block is shown, an
            // application is selected and it lists more files than are installed; for example, 12
            // listed and 9 installed shows the button, while 12 and 12 does not. Nothing here
            // hides the button again.
            if (transition.Destination == TaskMachineState.CheckCompleted && ShowAppInfoStatus &&
                SelectedApplication != null && SelectedApplication.FileList.Count > SelectedApplication.FilesInstalledCount)
            {
                ShowDownloadButton = true;
            }

            // Runs on every transition, so each command's can-execute is re-queried for the new
            // state.
            RefreshCommands();
        }

        private void RefreshCommands()
        {
            ReportIssueCommand.RaiseCanExecuteChanged();
            GoCheckStateCommand.RaiseCanExecuteChanged();
            ReCheckCommand.RaiseCanExecuteChanged();
            SkipTaskCommand.RaiseCanExecuteChanged();
        }
        
        private void TaskMachineModeOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A newly selected application also refreshes the size and status bindings that derive
            // from it.
            if (e.PropertyName == "SelectedApplication")
            {
                UpdateAppInfoStatusBlock();
            }

            // Every mode property name is raised again here, so SelectedApplication is raised
            // twice.
            OnPropertyChanged(e.PropertyName);
        }

        public SubCategoryBase CurrentTask
        {
            get { return _currentTask; }
            set
            {
                if (_currentTask != value)
                {
                    _currentTask = value;                    
                }
            }
        }

        public List<Model.ItemsCheckImpl.CheckItemBase> CheckDetailItems
        {
            get
            {
                return CurrentTask?.CheckItems;
            }
        }

        public int CheckItemsCount
        {
            get
            {
                if (CurrentTask == null)
                    return 0;

                // Zero both when there is no task and when its check item list is null.
                return CurrentTask.CheckItems?.Count ?? 0;
            }
        }

        public bool ShowContentList
        {
            get { return CurrentTask != null && CurrentTask.ShowContentList; }
        }

        public bool ShowLaunchFail
        {
            get
            {
                // An exact type comparison, so a subclass of ContentLaunchFailedTask does not
                // count.
                if (CurrentTask != null && CurrentTask.GetType() == typeof(Model.IssuesTask.Content.ContentLaunchFailedTask))
                {
                    return true;
                }

                return false;
            }
        }

        public bool ShowReportIssuButton
        {
            get { return CurrentTask != null && CurrentTask.ShowReportIssueButton; }
        }

        public bool ShowSupportUrl
        {
            get { return CurrentTask != null && CurrentTask.ShowSupportUrl; }
        }

        public string SupportURL
        {
            get
            {
                string url = "https://support.example/#COUNTRY_CODE#/support/contactus/";
                // The placeholder is replaced with a two-letter lowercase code; when no code can
                // be derived, the fixed default link is returned instead.
                return GetLocalizationURL(url) ?? "https://support.example/us/support/contactus/";
            }
        }

        public bool ShowDownloadButton
        {
            get { return _showDownloadButton; }
            set
            {
                // Notifies only on an actual change, as the other flag setters below do.
                if (_showDownloadButton != value)
                {
                    _showDownloadButton = value;
                    OnPropertyChanged("ShowDownloadButton");
                }
            }
        }

        public bool EnableDownloadButton
        {
            get { return _enableDownloadButton; }
            set
            {
                if (_enableDownloadButton != value)
                {
                    _enableDownloadButton = value;
                    OnPropertyChanged("EnableDownloadButton");
                }
            }
        }

        public bool ShowAppInfoStatus
        {
            get { return _showAppInfoStatus; }
            set
            {
                // Changing the flag raises change for the whole info block, not just this
                // property.
                if (_showAppInfoStatus != value)
                {
                    _showAppInfoStatus = value;
                    UpdateAppInfoStatusBlock();
                }
            }
        }

        /// <summary>
        /// Raised together because FileSize and FilesInstalledSize derive from SelectedApplication
        /// and are shown alongside the flag.
        /// </summary>
        private void UpdateAppInfoStatusBlock()
        {
            OnPropertyChanged("ShowAppInfoStatus");
            OnPropertyChanged("SelectedApplication");
            OnPropertyChanged("FileSize");
            OnPropertyChanged("FilesInstalledSize");
        }

        /// <summary>
        /// Read from the mode on every access; the view learns of changes through the forwarded
        /// PropertyChanged.
        /// </summary>
        public ApplicationInfo SelectedApplication => TaskProgressMode.SelectedApp;

        /// <summary>
        /// The signed-in account's applications for the content list; read off the UI thread by
        /// the view (the web service call blocks).
        /// </summary>
        public List<ApplicationInfo> ApplicationList => Model.Download.DownloadMode.Instance.GetApplicationList();

        public int FileSize
        {
            get
            {
                // Zero covers both the case of no selected application and that of an empty one.
                if (SelectedApplication == null)
                    return 0;

                return (int)(SelectedApplication.FileSize);
            }
        }

        public int FilesInstalledSize
        {
            get
            {
                if (SelectedApplication == null)
                    return 0;

                return (int)(SelectedApplication.FilesInstalledSize);
            }
        }

        /// <summary>
        /// Returns null when the per-user registry key is missing, or when its Language value is
        /// absent or yields fewer than two characters. Otherwise the last two characters of the
        /// hyphenated language tag, lowercased, replace the placeholder: "de_DE" becomes "de-DE",
        /// then "DE", then "de". Each listed tag, such as "fi_FI", is first mapped to "es-US",
        /// which gives "us".
        /// </summary>
        public string GetLocalizationURL(string baseUrl)
        {
            string countryCode = "";

            var registryKeyCurrentUser = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\\BRARIBEX\\BRARIBEX Vive", true);
            if (registryKeyCurrentUser != null)
            {
                var langSetting = (string)registryKeyCurrentUser.GetValue("Language");
                if (langSetting != null)
                {
                    if (langSetting.Equals("cs_CZ") || langSetting.Equals("da_DK") ||
                        langSetting.Equals("nl_NL") || langSetting.Equals("fi_FI") ||
                        langSetting.Equals("it_IT") || langSetting.Equals("nb_NO") ||
                        langSetting.Equals("pl_PL") || langSetting.Equals("es_ES") ||
                        langSetting.Equals("sv_SE") || langSetting.Equals("es_LA"))
                    {
                        countryCode = "es-US";
                    }
                    else
                    {
                        countryCode = langSetting.Replace("_", "-");
                    }
                }
                // Guards the Substring below against an empty or one-character code.
                if (countryCode.Length < 2)
                {
                    return null;
                }
                countryCode = countryCode.Substring(countryCode.Length - 2);
                return baseUrl.Replace("#COUNTRY_CODE#", countryCode.ToLower());
            }

            return null;
        }

        #region Move to view
        /// <summary>
        /// Despite the name, this goes to the task report page, not to the issue report page used
        /// by the other view models.
        /// </summary>
        private void MoveToIssueReportPage()
        {
            ViewModelControl.ChangeCurrentPageByIndex((int)ViewModelControl.ViewModelPages.TaskReportPage);
        }

        public ICommand LaunchBrowserCommand
        {
            get
            {
                if (_launchBrowserCommand == null)
                {
                    _launchBrowserCommand = new RelayCommand<string>(LaunchBrowser);
                }

                return _launchBrowserCommand;
            }
        }

        private void LaunchBrowser(string url)
        {
            // UseShellExecute passes the URL to the shell, so the default browser opens it.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        public ICommand CheckIfLaunchBrowserCommand
        {
            get
            {
                if (_checkIfLaunchBrowserCommand == null)
                {
                    _checkIfLaunchBrowserCommand = new RelayCommand<string>(CheckIfLaunchBrowser);
                }

                return _checkIfLaunchBrowserCommand;
            }
        }

        private void CheckIfLaunchBrowser(string url)
        {
            if (string.IsNullOrEmpty(url) || url.IndexOf("http", StringComparison.OrdinalIgnoreCase) < 0)
            {
                // no url in the string
                return;
            }

            // find the index of "http"
            string str = "";
            int idxHttp = url.IndexOf("http", StringComparison.OrdinalIgnoreCase);

            str = url.Substring(idxHttp);
            int idxWS = str.IndexOf(" ", StringComparison.OrdinalIgnoreCase);
            if (idxWS > 0)
            {
                str = str.Substring(0, idxWS);
            }

            Process.Start(new ProcessStartInfo(str) { UseShellExecute = true });
        }

        public ICommand DownloadCommand
        {
            get
            {
                if (_downloadCommand == null)
                {
                    _downloadCommand = new RelayCommand(() => DownloadApplication());
                }

                return _downloadCommand;
            }
        }

        private void DownloadApplication()
        {
            // Disabled before starting so the button cannot start a second download; it is not
            // re-enabled here.
            EnableDownloadButton = false;
            TaskProgressMode.StartDownload();
        }
        #endregion
    }
}
