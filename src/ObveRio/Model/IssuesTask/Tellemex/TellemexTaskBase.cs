/*
 * Defines the Tellemex diagnostic category, giving its localized description and type, and builds
 * its three sub-issues when CreateSubIssueList is called.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ObveRio.Model.IssuesTask.Tellemex
{
    internal class TellemexTaskBase : MainCategoryBase
    {
        private int _status;

        public override string Description =>
            Braribex.Tellemex.Globalization.Properties.Resources.vivediag_category_tellemex;

        public override MainCategoryTypes IssueType => MainCategoryTypes.tellemex;
        public override int Status => _status;

        public override void CreateSubIssueList()
        {
            var items = new List<SubCategoryBase>();

            var noContentTask = new TellemexNoContentTask();
            var installTask = new TellemexInstallTask();
            var loginFailedTask = new TellemexLoginFailedTask();

            // These Add calls set the sub-issue order: login failure first, then install, then
            // missing content.
            items.Add(loginFailedTask);
            items.Add(installTask);
            items.Add(noContentTask);

            // The read-only wrapper stops callers from adding or removing sub-issues.
            _subIssuelists = new ReadOnlyCollection<SubCategoryBase>(items);
        }
    }
}
