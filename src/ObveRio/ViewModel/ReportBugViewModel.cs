/*
 * The constructor starts a background country lookup that fills Location unless the user has
 * already chosen one. SendCommand runs Send on the UI thread, which checks the form, disables the
 * command through _isSending and builds a UserDetail. CollectAndUpload then runs on a
 * BackgroundWorker and reports its progress as Status text. Completion either moves to the
 * community page or shows the failure text and enables the command again. Every run writes into
 * the same folder under local application data.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Braribex.Tellemex.Globalization.Properties;
using Newtonsoft.Json;
using ObveRio.Command;
using ObveRio.Helper;
using ObveRio.Model.IssuesTask;
using ObveRio.Model.LogCollector;
using ObveRio.Utility;

namespace ObveRio.ViewModel
{
    /// <summary>
    /// The report form: after the fields are checked, it collects the logs and the system report,
    /// zips them, uploads the zip and then shows the community page.
    /// </summary>
    public class ReportBugViewModel : ViewModelBase
    {
        private static readonly log4net.ILog s_log = log4net.LogManager.GetLogger(typeof(ReportBugViewModel));

        /// <summary>
        /// Holds the report text, the collected logs and the zip; the folder is reused across runs
        /// and only its tmp subfolder is deleted before each collection.
        /// </summary>
        private static readonly string s_zipPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRARIBEX", "ObveRio", "LogCollect");

        /// <summary>
        /// May be null for a report not tied to a task, and every use checks for that.
        /// </summary>
        private readonly SubCategoryBase _task;
        private string _location;
        private string _status;
        /// <summary>
        /// The only input to SendCommand's CanExecute; SetSending changes it and raises the event
        /// together.
        /// </summary>
        private bool _isSending;
        private RelayCommand _sendCommand;

        /// <summary>
        /// task is the sub issue being reported, or null for a report not tied to one.
        /// </summary>
        public ReportBugViewModel(SubCategoryBase task)
        {
            _task = task;
            // The continuation runs on a pool thread. If the lookup throws, reading t.Result
            // throws inside the continuation, so Location is left unchanged.
            Task.Run(() => Utilities.GetGeolocationCountryCode()).ContinueWith(t =>
            {
                // A location the user picked before the lookup finished is kept.
                if (string.IsNullOrEmpty(Location))
                {
                    Location = t.Result;
                }
            });
        }

        public string TaskDescription
        {
            get
            {
                if (_task == null)
                {
                    return "";
                }
                // Builds "label A - B" from the current main task's Description and this sub
                // task's Description; a null CurrentTask leaves the middle part empty.
                return Resources.vivediag_reportbugpage_task + " " + ViewModelControl.CurrentTask?.Description + " - " + _task.Description;
            }
        }

        public string Name { get; set; }
        public string Email { get; set; }
        public string DeviceModel { get; set; }
        public string ExistingTicket { get; set; }
        public string Description { get; set; }

        public string Location
        {
            get { return _location; }
            set
            {
                _location = value;
                OnPropertyChanged("Location");
            }
        }

        public string[] DeviceModels
        {
            get
            {
                return new[]
                {
                    Resources.device_setup_title_vive_vr_system,
                    Resources.device_setup_title_vive_pro_hmd,
                    Resources.device_setup_title_vive_pro_starter_kit,
                    Resources.device_setup_title_vive_pro_full_kit,
                    Resources.device_setup_title_vive_pro_eye,
                    Resources.device_setup_title_vive_cosmos,
                    Resources.device_setup_title_vive_wireless_adapter
                };
            }
        }

        public string PrivacyPolicyUrl
        {
            get { return Utilities.LoadPrivacyPolicy(); }
        }

        public string Status
        {
            get { return _status; }
            private set
            {
                _status = value;
                OnPropertyChanged("Status");
            }
        }

        public ICommand SendCommand
        {
            get
            {
                if (_sendCommand == null)
                {
                    // Created once and cached. Send can only be reached through this command, so
                    // _sendCommand is already set when SetSending uses it.
                    _sendCommand = new RelayCommand(Send, () => !_isSending);
                }

                return _sendCommand;
            }
        }

        private void Send()
        {
            // Fields are checked in this order and only the first empty one is reported, while
            // ExistingTicket is optional. For example, if Name is filled and both Email and
            // DeviceModel are blank, only the enter-email message is shown.
            string missing = string.IsNullOrWhiteSpace(Name) ? Resources.vivediag_msg_enter_name
                : string.IsNullOrWhiteSpace(Email) ? Resources.vivediag_msg_enter_email
                : string.IsNullOrWhiteSpace(DeviceModel) ? Resources.vivediag_msg_select_DeivceModel
                : string.IsNullOrWhiteSpace(Location) ? Resources.vivediag_msg_select_Location
                : string.IsNullOrWhiteSpace(Description) ? Resources.vivediag_msg_enter_question
                : null;
            if (missing != null)
            {
                MessageBox.Show(missing, Resources.vivediag_msg_caption);
                return;
            }

            // Disables the command before any work starts, so a second click cannot begin a
            // parallel run over the same folder.
            SetSending(true);
            Status = Resources.vivediag_reportbugpage_upload_msg1;

            // With no account the CustomerID is empty, and that empty value is also passed to the
            // upload.
            var accountInfo = AccountHelper.GetInstance().GetAccountInfo();
            // TraceNumber, the current Unix time in milliseconds, also names the zip
            // (ViveDiag_<TraceNumber>.zip) and is passed to the upload as a string. IssueCategory
            // and IssueType are empty when there is no task.
            var userDetail = new UserDetail
            {
                TraceNumber = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                CustomerID = accountInfo?.Id ?? "",
                Description = Description,
                Email = Email,
                IssueCategory = _task != null ? ViewModelControl.CurrentTask?.IssueType.ToString() : "",
                IssueType = _task != null ? _task.SubIssueType.ToString() : "",
                Source = App.SourceType.ToString(),
                Name = Name,
                DeviceModel = DeviceModel,
                Country = Location,
                ExistingTicket = ExistingTicket
            };

            // With WPF's synchronization context, BackgroundWorker raises ProgressChanged and
            // RunWorkerCompleted on the thread that called RunWorkerAsync, here the UI thread, so
            // Status and the page change are set there.
            var worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            // DoWork runs on a pool thread; an exception thrown there arrives as e.Error at
            // completion instead of ending the process.
            worker.DoWork += (sender, e) => e.Result = CollectAndUpload(worker, userDetail);
            // Every report puts its message text in UserState, while the percentage appears only
            // in the upload messages.
            worker.ProgressChanged += (sender, e) => Status = (string)e.UserState;
            worker.RunWorkerCompleted += (sender, e) =>
            {
                // Reading e.Result when e.Error is set would throw, and the && order avoids that.
                // On success the page changes and _isSending stays true, so this instance's
                // command remains disabled.
                if (e.Error == null && (bool)e.Result)
                {
                    ViewModelControl.ChangeCurrentPageByIndex((int)ViewModelControl.ViewModelPages.NotifyUserCommunityPage);
                    return;
                }

                // Reached on an exception or on a false upload result; in the second case e.Error
                // is null and the logged text ends empty.
                s_log.Error("[Send] report not sent: " + e.Error);
                Status = Resources.vivediag_reportbugpage_upload_fail;
                SetSending(false);
            };
            worker.RunWorkerAsync();
        }

        private void SetSending(bool sending)
        {
            _isSending = sending;
            // Makes bound controls re-read CanExecute so they follow _isSending.
            _sendCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// The report text beside the staged logs gets the collector's trace, the system
        /// report and the form; both go into one zip.
        /// </summary>
        private static bool CollectAndUpload(BackgroundWorker worker, UserDetail userDetail)
        {
            // Removes the tmp subfolder left by an earlier run; CreateDirectory then makes sure
            // the root exists and does nothing if it already does.
            string tmpPath = Path.Combine(s_zipPath, "tmp");
            if (Directory.Exists(tmpPath))
            {
                Directory.Delete(tmpPath, true);
            }
            Directory.CreateDirectory(s_zipPath);

            // false overwrites the previous report text. The listener is global, so Trace output
            // from other threads during collection also goes into this file.
            using (var listener = new TextWriterTraceListener(new StreamWriter(Path.Combine(s_zipPath, "log_collect_report.txt"), false)))
            {
                Trace.Listeners.Add(listener);
                try
                {
                    // The collector gets the same folder, so its files sit beside the report text
                    // when the folder is zipped.
                    LogCollector.InitLogCollector(s_zipPath);
                    LogCollector.StartCollectLogs(worker);

                    Trace.WriteLine(UserInfo.GetViveVersion());
                    Trace.WriteLine(UserInfo.GetInfoInReg());
                    Trace.WriteLine(UserInfo.GetWindowsHotfix(UserInfo.CallID.LogCollecter));
                    Trace.WriteLine(UserInfo.GetInstalledApp());
                    Trace.WriteLine(UserInfo.GetVcRuntimeLibrary());
                    Trace.WriteLine(UserInfo.GetPublicIP());
                    Trace.WriteLine(UserInfo.GetNetWorkInfo());
                    Trace.WriteLine(UserInfo.GetDxDiagInfo());
                    Trace.WriteLine(UserInfo.GetCurrentTimeAndZone());
                    Trace.WriteLine(UserInfo.GetRunningProcess());
                    Trace.WriteLine(UserInfo.GetFilesOfDir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRARIBEX", "Vive")));
                    Trace.WriteLine(UserInfo.GetServiceStatus());
                    Trace.WriteLine(UserInfo.GetNetUTC());
                    Trace.WriteLine(UserInfo.GetSecurityInfo());
                    Trace.WriteLine(JsonConvert.SerializeObject(userDetail, Formatting.Indented));
                    // Flushes buffered text before the listener is removed; disposing it at the
                    // end of the using closes the file before zipping starts.
                    Trace.Flush();
                }
                finally
                {
                    // Done in finally so a failing step does not leave a closed writer attached to
                    // Trace; the exception still reaches e.Error.
                    Trace.Listeners.Remove(listener);
                }
            }

            worker.ReportProgress(0, Resources.vivediag_reportbugpage_upload_msg2);
            string zipFile = Path.Combine(s_zipPath, "ViveDiag_" + userDetail.TraceNumber + ".zip");
            // The zip is written inside the folder it is built from.
            LogCollector.ZipFolder(s_zipPath, zipFile);

            worker.ReportProgress(0, Resources.vivediag_reportbugpage_upload_msg3);
            // PercentDone feeds both the progress value and the text, for example 42 gives the
            // upload message followed by " 42%". The upload's bool becomes e.Result.
            return AWSHelper.Upload(userDetail.CustomerID, zipFile, userDetail.Email, userDetail.TraceNumber.ToString(),
                (sender, e) => worker.ReportProgress(e.PercentDone, Resources.vivediag_reportbugpage_upload_msg3 + " " + e.PercentDone + "%"));
        }
    }
}
