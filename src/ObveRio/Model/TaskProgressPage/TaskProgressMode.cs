/*
 * Drives a troubleshooting page through a Stateless state machine that starts in Initial and goes
 * either to automatic checking or straight to issue reporting. Entering AutoCheck runs the check
 * item at the current task's index on a background task. A pass advances the index and re-enters
 * AutoCheck until the index runs past the list and CheckComplete fires. A failure stops in
 * CheckFailed, from which recheck or skip return to AutoCheck. SetCurrentTask must be called
 * before AutoCheck is reached, and changes reach the view through PropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

using ObveRio.Model.IssuesTask;
using ObveRio.Model.ItemsCheckImpl;
using ObveRio.Utility;
using Stateless;

namespace ObveRio.Model.TaskProgressPage
{
	public class TaskProgressMode : StateMachine<TaskMachineState, TaskMachineTrigger>, INotifyPropertyChanged
	{
		private static readonly log4net.ILog s_log = log4net.LogManager.GetLogger(typeof(TaskProgressMode));

		/// <summary>
		/// Holds the item list and the index that CheckNextItem and SkipCurrentCheck both read and
		/// advance.
		/// </summary>
		private SubCategoryBase CurrentTask { get; set; }

		private ApplicationInfo _selectedApp;
		public ApplicationInfo SelectedApp
		{
			get { return _selectedApp; }
			set
			{
				if (_selectedApp != value)
				{
					_selectedApp = value;
					// Raised under the name "SelectedApplication", the same name the download
					// callbacks use, not under this property's own name.
					OnPropertyChanged("SelectedApplication");
				}
			}
		}

		private string _contentMsg;
		public string ContentMsg
		{
			get { return _contentMsg; }
			set
			{
				_contentMsg = value;
				OnPropertyChanged("ContentMsg");
			}
		}
		private bool _showAppInfoStatus;
		public bool ShowAppInfoStatus
		{
			get { return _showAppInfoStatus; }
			set
			{
				if (_showAppInfoStatus != value)
				{
					// No PropertyChanged is raised for this property.
					_showAppInfoStatus = value;
				}
			}
		}

		public TaskProgressMode()
			: base(TaskMachineState.Initial)
		{
			ConfigureMachine();
		}

		private void ConfigureMachine()
		{
			Configure(TaskMachineState.Initial)
				.Permit(TaskMachineTrigger.GoAutoCheck, TaskMachineState.AutoCheck)
				.Permit(TaskMachineTrigger.GoReportIssue, TaskMachineState.ReportIssue);

			Configure(TaskMachineState.AutoCheck)
				.OnEntry(CheckNextItem)
				.PermitReentry(TaskMachineTrigger.CheckItemPass)
				.PermitReentry(TaskMachineTrigger.SkipCheckItem)
				.Permit(TaskMachineTrigger.CheckComplete, TaskMachineState.CheckCompleted)
				.Permit(TaskMachineTrigger.CheckItemFail, TaskMachineState.CheckFailed);

			Configure(TaskMachineState.CheckCompleted)
				.OnEntry(CheckCompleted)
				.Permit(TaskMachineTrigger.GoReportIssue, TaskMachineState.ReportIssue);

			Configure(TaskMachineState.CheckFailed)
				.Permit(TaskMachineTrigger.GoReportIssue, TaskMachineState.ReportIssue)
				.Permit(TaskMachineTrigger.ReCheckItem, TaskMachineState.AutoCheck)
				.Permit(TaskMachineTrigger.SkipCheckItem, TaskMachineState.AutoCheck);

			// Every transition, re-entries included, raises a "State" change.
			OnTransitioned(NotifyStateChanged);
		}

		private void CheckCompleted()
		{
			ContentMsg = Braribex.Tellemex.Globalization.Properties.Resources.vivediag_issuepage_autocheck_finish;
		}

		private void CheckNextItem()
		{
			var itemIndex = CurrentTask.CheckItemIndex;
			s_log.Debug("CheckNextItem() itemIndex:" + itemIndex + ", CheckItems.Count:" + CurrentTask.CheckItems.Count);
			// This equals itemIndex < Count: with 3 items, index 2 is checked and index 3 fires
			// CheckComplete.
			if (itemIndex + 1 <= CurrentTask.CheckItems.Count)
			{
				if (CurrentTask.CheckItems[itemIndex] is CheckAppInfo)
				{
					CurrentTask.CheckItems[itemIndex].SetupAppInfo(SelectedApp);
				}
				ContentMsg = CurrentTask.CheckItems[itemIndex].StartCheckMsg;
				Task t;
				// The check runs off the calling thread, so the triggers below are fired from a
				// worker task.
				t = new Task(() =>
				{
					if (itemIndex + 1 <= CurrentTask.CheckItems.Count)
					{
						bool animation = true;
						// gen a task to control text animation
						new Task(() =>
						{
							string oMsg = "";
							// The start message is captured once and redrawn each second with one
							// to five dots or a trailing space, six steps per cycle, and only
							// while ContentMsg still contains it, so a result text is not
							// overwritten.
							string msg = ContentMsg;
							string[] ChkStrs = new string[] { " .", " ..", " ...", " ....", " .....", " " };
							int aniIdx = 0;
							while (animation)
							{
								System.Threading.Thread.Sleep(1000);
								oMsg = msg;
								oMsg += ChkStrs[aniIdx];
								if (ContentMsg.IndexOf(msg) >= 0)
								{
									ContentMsg = oMsg;
								}

								aniIdx++;
								if (aniIdx >= 6)
									aniIdx = 0;
							}
						}).Start();

						// Slow down a little bit to view item checking information
						System.Threading.Thread.Sleep(2000);
						// A result above zero is a pass; zero or below is a failure.
						int checkResult = CurrentTask.CheckItems[itemIndex].StartCheck();
						animation = false;

						if (checkResult > 0)
						{
							if (CurrentTask.CheckItems[itemIndex] is CheckAppInfo)
							{
								ShowAppInfoStatus = true;
							}

							ContentMsg = CurrentTask.CheckItems[itemIndex].ContentMsg;
							// The index is advanced before firing, so the re-entry picks up the
							// next item.
							CurrentTask.CheckItemIndex++;
							Fire(TaskMachineTrigger.CheckItemPass);
						}
						else
						{
							// Show failed information
							ContentMsg = CurrentTask.CheckItems[itemIndex].ContentMsg;
							Fire(TaskMachineTrigger.CheckItemFail);
						}
					}
					else
					{
						Fire(TaskMachineTrigger.CheckComplete);
					}
				});

				t.Start();
			}
			else
			{
				Fire(TaskMachineTrigger.CheckComplete);
			}
		}
		#region Export functions

		/// <summary>
		/// Moves past the current item, capped at the item count so the next CheckNextItem fires
		/// CheckComplete.
		/// </summary>
		internal void SkipCurrentCheck(double skip)
		{
			if (CurrentTask != null)
			{
				var checkitemCnt = CurrentTask.CheckItems.Count;
				if (CurrentTask.CheckItemIndex < CurrentTask.CheckItems.Count)
					CurrentTask.CheckItemIndex++;
			}
		}

		internal void SetApplicationInfo(ApplicationInfo app)
		{
			if (app != null)
			{
				SelectedApp = app;
				// CurrentTask is dereferenced here, so it must already be set; only a
				// DownloadFailedTask refreshes the application's files.
				if (CurrentTask.GetType() == typeof(IssuesTask.Download.DownloadFailedTask))
				{
					UpdateSelectedAppInfo(app);
				}
				else
				{
				}
			}
			else
			{
				SelectedApp = null;
			}
		}

		private void UpdateSelectedAppInfo(ApplicationInfo selectedApp)
		{
			// The refresh runs on a pool thread, then notifies the view.
			Task.Factory.StartNew(() =>
				{
					Download.DownloadMode.Instance.UpdateApplicationFiles(selectedApp);
					UpdateApplicationInfo();
				});
		}

		private void UpdateApplicationInfo()
		{
			OnPropertyChanged("SelectedApplication");
		}

		private void NotifyStateChanged(StateMachine<TaskMachineState, TaskMachineTrigger>.Transition obj)
		{
			OnPropertyChanged("State");
		}

		public void SetCurrentTask(SubCategoryBase currentTask)
		{
			CurrentTask = currentTask;
		}

		public void StartDownload()
		{
			if (SelectedApp != null)
			{
				// The download runs on a pool thread; each callback re-raises
				// "SelectedApplication".
				Task.Factory.StartNew(() => { Download.DownloadMode.Instance.DownloadApplication(SelectedApp, DownloadProgressCallback); });
			}
		}

		private void DownloadProgressCallback()
		{
			OnPropertyChanged("SelectedApplication");
		}
		#endregion Export functions


		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(string propertyName = null)
		{
			// Copying the handler first avoids a race where the last subscriber leaves between the
			// null check and the call.
			var p_event = PropertyChanged;
			if (p_event != null)
			{
				// Raised on whichever thread calls, including the worker tasks above.
				p_event(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		#endregion
	}

}
