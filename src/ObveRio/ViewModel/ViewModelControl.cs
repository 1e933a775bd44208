/*
 * Drives MainWindow's page navigation and sign-in. The constructor loads any stored account and
 * queues ShowHome to pick the start page. Every navigation goes through ChangeCurrentPageByIndex,
 * which builds a fresh page and view model for the window's frame. Page view models share the
 * chosen task through the static CurrentTask and CurrentSubTask. Sign-in finishes on the UI thread
 * by refreshing AccountName.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Braribex.Tellemex.Globalization.Properties;
using ObveRio.Command;
using ObveRio.Helper;
using ObveRio.Model.IssuesTask;
using ObveRio.View;

namespace ObveRio.ViewModel
{
    /// <summary>
    /// MainWindow's DataContext: holds the chosen task and shows one page at a time in the
    /// window's frame, each page with a new view model.
    /// </summary>
    public class ViewModelControl : ViewModelBase
    {
        /// <summary>
        /// Member order sets the index ChangeCurrentPageByIndex takes: MainPage is 0 and
        /// TaskReportPage is 5. Any other number, including NotifyUserCommunityPage's 6, lands in
        /// the default case.
        /// </summary>
        public enum ViewModelPages
        {
            MainPage,
            NotLogInPage,
            SubIssueDetailPage,
            TaskProgressPage,
            IssueReportPage,
            TaskReportPage,
            NotifyUserCommunityPage
        }

        /// <summary>
        /// The last constructed instance, which the static navigation uses as
        /// NotifyUserCommunityPage's DataContext.
        /// </summary>
        private static ViewModelControl s_instance;

        private ICommand _signInCommand;
        private ICommand _closeCommand;
        private ICommand _homeCommand;

        /// <summary>
        /// Static so that view models made in ChangeCurrentPageByIndex can reach the chosen task
        /// and subtask.
        /// </summary>
        public static MainCategoryBase CurrentTask { get; set; }
        public static SubCategoryBase CurrentSubTask { get; set; }

        /// <summary>
        /// Starts on the main page when an account is stored locally, else on the page for
        /// people not signed in.
        /// </summary>
        public ViewModelControl()
        {
            s_instance = this;
            // Loads the stored account before ShowHome runs, so that IsSignedIn sees it.
            AccountHelper.GetInstance().GetAccountInfoFromLocalStorage();
            // MainWindow's frame exists once the window's XAML has loaded.
            Application.Current.Dispatcher.BeginInvoke(new Action(ShowHome));
        }

        public string AccountName
        {
            get
            {
                var accountInfo = AccountHelper.GetInstance().GetAccountInfo();
                // Computed on each read; the sign-in continuation raises PropertyChanged so that
                // bindings read it again.
                return accountInfo != null ? accountInfo.DisplayName : Resources.vivediag_btn_signin;
            }
        }

        public static void ChangeCurrentPageByIndex(int index)
        {
            UserControl page;
            // Each call builds a new page and view model, so the previous page's state is gone;
            // index 3, for example, gives TaskProcessPage with a new TaskProgressViewModel. It
            // must run on the UI thread.
            switch ((ViewModelPages)index)
            {
                case ViewModelPages.MainPage:
                    page = new MainPage { DataContext = new MainPageViewModel() };
                    break;
                case ViewModelPages.NotLogInPage:
                    page = new NotLogInPage { DataContext = new NoLoginViewModel() };
                    break;
                case ViewModelPages.SubIssueDetailPage:
                    page = new SubIssuePage { DataContext = new SubIssueViewModel() };
                    break;
                case ViewModelPages.TaskProgressPage:
                    page = new TaskProcessPage { DataContext = new TaskProgressViewModel() };
                    break;
                // Null gives a report not tied to a subtask, unlike TaskReportPage below.
                case ViewModelPages.IssueReportPage:
                    page = new ReportBugPage { DataContext = new ReportBugViewModel(null) };
                    break;
                case ViewModelPages.TaskReportPage:
                    page = new ReportBugPage { DataContext = new ReportBugViewModel(CurrentSubTask) };
                    break;
                default:
                    page = new NotifyUserCommunityPage { DataContext = s_instance };
                    break;
            }
            ((MainWindow)Application.Current.MainWindow).PageContent.Navigate(page);
        }

        private static void ShowHome()
        {
            ChangeCurrentPageByIndex((int)(AccountHelper.GetInstance().IsSignedIn() ? ViewModelPages.MainPage : ViewModelPages.NotLogInPage));
        }

        public ICommand HomeCommand
        {
            get
            {
                // Made once on first read and reused, so bindings get the same command each time.
                if (_homeCommand == null)
                {
                    _homeCommand = new RelayCommand(ShowHome);
                }

                return _homeCommand;
            }
        }

        /// <summary>
        /// SignIn blocks until the account service answers, so it runs off the UI thread; a
        /// successful sign-in shows the main page.
        /// </summary>
        public ICommand SignInCommand
        {
            get
            {
                if (_signInCommand == null)
                {
                    // The scheduler is taken when the command runs on the UI thread, so the
                    // continuation updates there. It runs even if SignIn threw, and IsSignedIn
                    // decides what follows.
                    _signInCommand = new RelayCommand(() => Task.Run(() => AccountHelper.GetInstance().SignIn())
                        .ContinueWith(t =>
                        {
                            OnPropertyChanged("AccountName");
                            if (AccountHelper.GetInstance().IsSignedIn())
                            {
                                ShowHome();
                            }
                        }, TaskScheduler.FromCurrentSynchronizationContext()));
                }

                return _signInCommand;
            }
        }

        public ICommand CloseCommand
        {
            get
            {
                if (_closeCommand == null)
                {
                    // The window comes as the command parameter, so the binding must pass it.
                    _closeCommand = new RelayCommand<Window>(window => window.Close());
                }

                return _closeCommand;
            }
        }
    }
}
