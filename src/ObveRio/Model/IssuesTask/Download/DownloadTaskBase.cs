/*
 * Top-level download category that groups the download-failed and slow-download sub-issues under
 * one localized description.
 */
using System.Collections.Generic;
using Braribex.Tellemex.Globalization.Properties;

namespace ObveRio.Model.IssuesTask.Download
{
    internal class DownloadTaskBase : MainCategoryBase
    {
        private int _status;

        #region Constructor

        public DownloadTaskBase()
        {
        }

        #endregion

        #region Public method and properties

        public override string Description
        {
            get { return Resources.vivediag_category_download; }
        }

        public override MainCategoryTypes IssueType
        {
            get { return MainCategoryTypes.download; }
        }

        /// <summary>
        /// Backed by _status, which nothing in this class assigns, so it reports the int default of
        /// 0.
        /// </summary>
        public override int Status
        {
            get { return _status; }
        }

        public override void CreateSubIssueList()
        {
            List<SubCategoryBase> temp = new List<SubCategoryBase>();
            temp.Add(new DownloadFailedTask());
            temp.Add(new DownloadSlowTask());
            // Each call makes new sub-issue instances in fixed order, failed first and then slow,
            // and replaces the stored list; the base SubIssueList calls this only while the list
            // is null.
            _subIssuelists = new System.Collections.ObjectModel.ReadOnlyCollection<SubCategoryBase>(temp);
        }

        #endregion
    }
}
