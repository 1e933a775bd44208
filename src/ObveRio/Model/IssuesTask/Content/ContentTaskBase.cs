/*
 * Builds the content main category from a localized description, the content category type and a
 * Status value. CreateSubIssueList instantiates five content sub-issue tasks and stores them,
 * wrapped read-only, in the inherited _subIssuelists in a fixed order.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ObveRio.Model.IssuesTask.Content
{
    internal class ContentTaskBase : MainCategoryBase
    {
        private int _status;

        public override string Description =>
            Braribex.Tellemex.Globalization.Properties.Resources.vivediag_category_content;

        public override MainCategoryTypes IssueType => MainCategoryTypes.content;
        /// <summary>
        /// This class never assigns _status, so Status stays at the int default of 0.
        /// </summary>
        public override int Status => _status;

        public override void CreateSubIssueList()
        {
            var items = new List<SubCategoryBase>();

            var contentCrashTask = new ContentCrashTask();
            var contentBlackscreenTask = new ContentBlackscreenTask();
            var contentLaunchFailedTask = new ContentLaunchFailedTask();
            var contentHelmetTask = new ContentHelmetTask();
            var contentOtherTask = new ContentOtherTask();

            // The list order is launch-failed, crash, black-screen, helmet, other, which differs
            // from the construction order above; only the Add order decides the order in
            // _subIssuelists.
            items.Add(contentLaunchFailedTask);
            items.Add(contentCrashTask);
            items.Add(contentBlackscreenTask);
            items.Add(contentHelmetTask);
            items.Add(contentOtherTask);

            // Each call replaces _subIssuelists with a new wrapper around fresh task instances.
            _subIssuelists = new ReadOnlyCollection<SubCategoryBase>(items);
        }
    }
}
