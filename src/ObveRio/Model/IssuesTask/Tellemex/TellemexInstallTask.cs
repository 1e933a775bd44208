/*
 * Describes the case where the application cannot be installed: a localized description, one
 * numbered confirmation hint, fixed display flags and no automated checks. The content list is
 * hidden and the report-issue button is shown.
 */
using System.Collections.Generic;
using Braribex.Tellemex.Globalization.Properties;
using ObveRio.Model.ItemsCheckImpl;

namespace ObveRio.Model.IssuesTask.Tellemex
{
    class TellemexInstallTask : SubCategoryBase
    {
        #region Constructor

        public TellemexInstallTask()
        {
        }

        #endregion

        #region Private
        /// <summary>
        /// Static fields shared by every instance; only the report-issue button is enabled for this
        /// task.
        /// </summary>
        private static bool _showContentList = false;
        private static bool _showReportIssueButton = true;
        private static bool _showSupportUrl = false;
        private static bool _showAppInfoStatus = false;

        #endregion

        #region Public mthods and properties

        public override string Description
        {
            get { return Resources.vivediag_category_tellemex_cant_install; }
        }

        public override IssueTaskTypes SubIssueType
        {
            get { return IssueTaskTypes.tellemex_cant_install_task; }
        }

        public override System.Collections.ObjectModel.ReadOnlyCollection<string> ConfirmLists
        {
            get { return createConfirmLists(); }
        }

        /// <summary>
        /// Returns null, not an empty list, so callers must check for null before iterating.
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

        #region Private

        System.Collections.ObjectModel.ReadOnlyCollection<string> createConfirmLists()
        {
            List<string> confirmlists = new List<string>();

            // Reuses the antivirus hint that the download-failed task lists first, here as the
            // sole entry, giving 1. followed by that text.
            string function1 = Resources.vivediag_issuepage_initial_msg_antivirus;
            confirmlists.Add(function1);
            return ReFormatConfirmLists(confirmlists);
        }

        #endregion
    }
}
