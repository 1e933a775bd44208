/*
 * Backs the page shown when no user is signed in, offering one cached command that sends the user
 * to the issue report page through the shared ViewModelControl.
 */
using System.Windows.Input;
using ObveRio.Command;

namespace ObveRio.ViewModel
{
    public class NoLoginViewModel : ViewModelBase
    {
        private ICommand _reportIssueCommand;

        public NoLoginViewModel()
        {
        }

        public ICommand ReportIssueCommand
        {
            get
            {
                if (_reportIssueCommand == null)
                {
                    _reportIssueCommand = new RelayCommand(() => MoveToIssueReportPage());
                }

                return _reportIssueCommand;
            }
        }

        private void MoveToIssueReportPage()
        {
            ViewModelControl.ChangeCurrentPageByIndex((int)ViewModelControl.ViewModelPages.IssueReportPage);
        }
    }
}
