/*
 * Describes the slow-download issue: a localized description, one numbered confirmation hint,
 * fixed display flags and no automated checks. The confirmation list is rebuilt through the base
 * ReFormatConfirmLists on each read.
 */
using System.Collections.Generic;
using Braribex.Tellemex.Globalization.Properties;
using ObveRio.Model.ItemsCheckImpl;

namespace ObveRio.Model.IssuesTask.Download
{
    class DownloadSlowTask : SubCategoryBase
    {
        #region Constructor

        public DownloadSlowTask()
        {
        }

        #endregion

        #region Private members

        private static bool _showContentList = true;
        private static bool _showReportIssueButton = true;
        private static bool _showSupportUrl = false;
        /// <summary>
        /// Unlike the download-failed task, application info status is hidden here; all four flags
        /// are static and shared by every instance.
        /// </summary>
        private static bool _showAppInfoStatus = false;
        #endregion

        #region Public method and properties

        public override string Description
        {
            get { return Resources.vivediag_category_download_slow; }
        }

        public override IssueTaskTypes SubIssueType
        {
            get { return IssueTaskTypes.download_slow_task; }
        }

        public override System.Collections.ObjectModel.ReadOnlyCollection<string> ConfirmLists
        {
            get { return createConfirmLists(); }
        }

        /// <summary>
        /// Returns null rather than an empty list, so callers must test for null before iterating.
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

        #region database

        System.Collections.ObjectModel.ReadOnlyCollection<string> createConfirmLists()
        {
            List<string> confirmlists = new List<string>();

            string function1 = Resources.vivediag_issuepage_initial_msg_close_bt_ftp;

            confirmlists.Add(function1);

            // With one entry the result is a single string of the form 1. followed by the
            // localized text.
            return ReFormatConfirmLists(confirmlists);
        }

        #endregion
    } 
}
