 
/*
 * Base for a top-level issue category. Subclasses supply type, description and status and fill
 * _subIssuelists, which SubIssueList creates lazily on first read; the class also tracks which
 * sub-issue is currently selected.
 */
using Braribex.Tellemex.Globalization.Properties;

namespace ObveRio.Model.IssuesTask
{
    public abstract class MainCategoryBase
    {
        #region private members
        protected System.Collections.ObjectModel.ReadOnlyCollection<SubCategoryBase> _subIssuelists;
        SubCategoryBase _currentSubTask = null;
        #endregion

        #region Public methods and properties

        public abstract MainCategoryTypes IssueType { get; }
        public abstract string Description { get; }
        public abstract int Status { get; }        
        public abstract void CreateSubIssueList();

        public SubCategoryBase CurrentSubTask
        {
            get { return _currentSubTask; }
            set
            {
                if (_currentSubTask != value)
                {
                    _currentSubTask = value;
                }
            }
        }
        public System.Collections.ObjectModel.ReadOnlyCollection<SubCategoryBase> SubIssueList
        {
            get
            {
                // CreateSubIssueList must assign _subIssuelists; if it does not, this returns null
                // and repeats the creation on every read.
                if (_subIssuelists == null)
                    CreateSubIssueList();
                return _subIssuelists;
            }
        } 
       #endregion
    }
}
