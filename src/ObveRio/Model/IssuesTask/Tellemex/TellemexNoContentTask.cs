/*
 * Describes the case where content cannot be found: a localized description, two numbered
 * confirmation hints about account login and installation, fixed display flags with the content
 * list hidden, and no automated checks.
 */
using System.Collections.Generic;
using Braribex.Tellemex.Globalization.Properties;
using ObveRio.Model.ItemsCheckImpl;

namespace ObveRio.Model.IssuesTask.Tellemex
{
    class TellemexNoContentTask : SubCategoryBase
    {
        #region Constructor

        public TellemexNoContentTask() { }

        #endregion

        #region Private methods and properties

        /// <summary>
        /// Static and shared by every instance; only the report-issue button is enabled.
        /// </summary>
        private static bool _showContentList = false;
        private static bool _showReportIssueButton = true;
        private static bool _showSupportUrl = false;
        private static bool _showAppInfoStatus = false;
        #endregion

        #region Public methods and properties

        public override string Description
        {
            get { return Resources.vivediag_category_tellemex_cant_find_content; }
        }

        public override IssueTaskTypes SubIssueType
        {
            get { return IssueTaskTypes.tellemex_cant_find_content_task; }
        }

        public override System.Collections.ObjectModel.ReadOnlyCollection<string> ConfirmLists
        {
            get { return createConfirmLists(); }
        }

        /// <summary>
        /// Returns null, so no automated checks run for this task and callers must handle null.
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
            get { return _showSupportUrl; }
        }

        public override bool ShowAppInfoStatus
        {
            get { return _showAppInfoStatus; }
        }

        #endregion

        #region Private methods and properties
        
        /// <summary>
        /// A new collection is built on each call, so repeated reads of ConfirmLists give equal but
        /// separate lists.
        /// </summary>
        System.Collections.ObjectModel.ReadOnlyCollection<string> createConfirmLists()
        {
            List<string> confirmlists = new List<string>();
            
            string function1 = Resources.vivediag_issuepage_initial_msg_login_htcaccount;
            string function2 = Resources.vivediag_issuepage_initial_msg_install_vive;

            // The account-login hint comes first and is numbered 1., and the install hint follows
            // as 2.
            confirmlists.Add(function1);
            confirmlists.Add(function2);

            return ReFormatConfirmLists(confirmlists);
        }

        #endregion
    }
}
