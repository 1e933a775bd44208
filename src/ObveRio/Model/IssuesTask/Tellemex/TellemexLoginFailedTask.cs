/*
 * Describes the login-failed case: a localized description, two numbered confirmation hints, fixed
 * display flags with the content list hidden, and no automated checks. The hint list is rebuilt on
 * every read of ConfirmLists.
 */
using System.Collections.Generic;
using Braribex.Tellemex.Globalization.Properties;
using ObveRio.Model.ItemsCheckImpl;

namespace ObveRio.Model.IssuesTask.Tellemex
{
    class TellemexLoginFailedTask : SubCategoryBase
    {
        #region Constructor

        public TellemexLoginFailedTask() { }

        #endregion

        #region Private
        /// <summary>
        /// Static flags shared by every instance; of the four, only the report-issue button is on.
        /// </summary>
        private static bool _showContentList = false;
        private static bool _showReportIssueButton = true;
        private static bool _showSupportUrl = false;
        private static bool _showAppInfoStatus = false;
        #endregion

        #region Public mthods and properties

        public override string Description
        {
            get { return Resources.vivediag_category_tellemex_login_failed; }
        }

        public override IssueTaskTypes SubIssueType
        {
            get { return IssueTaskTypes.tellemex_login_failed_task; }
        }

        public override System.Collections.ObjectModel.ReadOnlyCollection<string> ConfirmLists
        {
            get { return createConfirmLists(); }
        }

        /// <summary>
        /// Returns null instead of an empty list, so callers must guard against null before
        /// iterating.
        /// </summary>
        public override List<CheckItemBase> CheckItems
        {
            get
            {
                return null;
            }
        }

        public override bool ShowContentList
        {
            get { return _showContentList; }
        }

        public override bool ShowReportIssueButton
        {
            get { return _showReportIssueButton; }
        }

        public override bool ShowSupportUrl
        {
            get { return _showSupportUrl;  }
        }

        public override bool ShowAppInfoStatus
        {
            get { return _showAppInfoStatus; }
        }

        #endregion

        #region Private
        
        System.Collections.ObjectModel.ReadOnlyCollection<string> createConfirmLists()
        {
            List<string> confirmlists = new List<string>();

            string function1 = Resources.vivediag_issuepage_initial_msg_internet;
            string function2 = Resources.vivediag_issuepage_initial_msg_login_url;

            // Order fixes the numbering: the internet hint becomes 1. and the login URL hint
            // becomes 2.
            confirmlists.Add(function1);
            confirmlists.Add(function2);

            // ReFormatConfirmLists wraps the numbered copies in a new read-only collection, so
            // callers cannot change the list.
            return ReFormatConfirmLists(confirmlists);
        }

        #endregion
    }
}
