/*
 * Abstract base for an issue category. Subclasses supply its text, type, confirmation list, check
 * items and display flags, while the base keeps a check position, a current-category flag and a
 * helper that numbers confirmation lines.
 */
using System;
using System.Collections.Generic;
using ObveRio.Model.ItemsCheckImpl;

namespace ObveRio.Model.IssuesTask
{
    public abstract class SubCategoryBase
    {
        #region private members

        System.Collections.ObjectModel.ReadOnlyCollection<SubCategoryBase> _subIssuelists;
        System.Collections.ObjectModel.ReadOnlyCollection<string> _confirmLists;
        private bool _isCurrentCategory;
        /// <summary>
        /// Left null by the base; subclasses fill it, as DownloadFailedTask does on the first read
        /// of CheckItems.
        /// </summary>
        protected List<CheckItemBase> _checkItems;

        public SubCategoryBase()
        {
            // Every category starts at check index 0.
            CheckItemIndex = 0;
        }

        public abstract String Description { get; }
        public abstract IssueTaskTypes SubIssueType { get; }
        public abstract System.Collections.ObjectModel.ReadOnlyCollection<string> ConfirmLists { get; }
        public abstract List<CheckItemBase> CheckItems { get; }
        public abstract bool ShowContentList { get; }
        public abstract bool ShowReportIssueButton { get; }
        public abstract bool ShowSupportUrl { get; }
        public abstract bool ShowAppInfoStatus { get; }

        #endregion

        #region Public method and properties

        public int CheckItemIndex { get; set; }

        public bool IsCurrentCategory
        {
            get { return _isCurrentCategory; }
            set
            {
                if (value == _isCurrentCategory)
                    return;
                _isCurrentCategory = value;                
            }
        }

        public System.Collections.ObjectModel.ReadOnlyCollection<string> ReFormatConfirmLists(List<string> confirmlist)
        {
            List<string> numbered = new List<string>();
            // Counts from 1 so the prefix uses human numbering: for ["a", "b"] the result is ["1.
            // a", "2. b"], and an empty list gives an empty collection.
            for (int i=1 ; i<=confirmlist.Count ; i++)
            {
                numbered.Add(i +". "+ confirmlist[i-1]);
            }
            return new System.Collections.ObjectModel.ReadOnlyCollection<string>(numbered);
        }
        #endregion
    }
}
