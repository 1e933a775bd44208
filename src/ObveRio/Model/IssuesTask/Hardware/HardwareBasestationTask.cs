/*
 * Defines the base-station-abnormal sub-issue under hardware problems. Unlike the content tasks,
 * its static flags hide the content list and report button and show the support link. Its confirm
 * list holds the localized hardware-connection message followed by the check-support-URL message,
 * reformatted by the base class on each read. Check items are null.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ObveRio.Model.ItemsCheckImpl;

namespace ObveRio.Model.IssuesTask.Hardware
{
    internal class HardwareBasestationTask : SubCategoryBase
    {
        public override string Description =>
            Braribex.Tellemex.Globalization.Properties.Resources.vivediag_category_hardware_basestation_abnormal;

        public override IssueTaskTypes SubIssueType => IssueTaskTypes.hardware_basestation_abnormal_task;

        public override ReadOnlyCollection<string> ConfirmLists => createConfirmLists();
        public override List<CheckItemBase> CheckItems => null;
        public override bool ShowContentList => _showContentList;
        public override bool ShowReportIssueButton => _showReportIssueButton;
        public override bool ShowSupportUrl => _showSupportUrl;
        public override bool ShowAppInfoStatus => _showAppInfoStatus;

        private ReadOnlyCollection<string> createConfirmLists()
        {
            var items = new List<string>();

            var connection =
                Braribex.Tellemex.Globalization.Properties.Resources
                    .vivediag_issuepage_initial_msg_hardware_connection;
            // ShowSupportUrl is true for this task, and this message comes second, after the
            // connection check.
            var url = Braribex.Tellemex.Globalization.Properties.Resources
                .vivediag_issuepage_initial_msg_check_support_url;

            items.Add(connection);
            items.Add(url);

            return ReFormatConfirmLists(items);
        }

        /// <summary>
        /// These flags are static and not readonly, so all instances share one set of values, and a
        /// change through any instance affects every other.
        /// </summary>
        private static bool _showContentList = false;
        private static bool _showReportIssueButton = false;
        private static bool _showSupportUrl = true;
        private static bool _showAppInfoStatus = false;
    }
}
