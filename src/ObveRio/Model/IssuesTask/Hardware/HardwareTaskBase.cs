/*
 * Defines the hardware diagnostic category, giving its localized description and type, and builds
 * a fixed set of four hardware sub-issues each time CreateSubIssueList is called.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ObveRio.Model.IssuesTask.Hardware
{
    internal class HardwareTaskBase : MainCategoryBase
    {
        private int _status;

        public override string Description =>
            Braribex.Tellemex.Globalization.Properties.Resources.vivediag_category_hardware;

        public override MainCategoryTypes IssueType => MainCategoryTypes.hardware;
        public override int Status => _status;

        public override void CreateSubIssueList()
        {
            var items = new List<SubCategoryBase>();

            var baseStationIssue = new HardwareBasestationTask();
            var headsetIssue = new HardwareHelmetTask();
            var controllerIssue = new HardwareControllerTask();
            var steamIssue = new HardwareSteamErrorTask();

            // The order of these Add calls, not the order of construction above, sets the
            // sub-issue order: controller, headset, base station, then Steam error.
            items.Add(controllerIssue);
            items.Add(headsetIssue);
            items.Add(baseStationIssue);
            items.Add(steamIssue);

            // Each call replaces the inherited list with new task instances in a read-only
            // wrapper.
            _subIssuelists = new ReadOnlyCollection<SubCategoryBase>(items);
        }
    }
}
