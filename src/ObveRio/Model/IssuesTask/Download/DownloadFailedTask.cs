/*
 * Describes the download-failure issue category. It supplies a localized description and type, a
 * freshly numbered list of six confirmation messages, fixed display flags and a lazily built list
 * of check items. The check items come from the checkItems array, with each entry passed to
 * ItemCheckFactory, so the array order is the order the checks appear in CheckItems.
 */
using System;
using System.Collections.Generic;
using Braribex.Tellemex.Globalization.Properties;
using ObveRio.Model.ItemsCheckImpl;
using ObveRio.Utility;

namespace ObveRio.Model.IssuesTask.Download
{
    class DownloadFailedTask : SubCategoryBase
    {
        /// <summary>
        /// Declared as System.Enum, but every entry is a CheckItemType, which the foreach in
        /// createCheckDetailItems relies on when it casts each element; an entry of another enum
        /// type would throw there.
        /// </summary>
        private System.Enum[] checkItems = {
                                               CheckItemType.CheckAppInfo,
                                               CheckItemType.AntiVirus,
                                               CheckItemType.Firewall,
                                               CheckItemType.InternetConnection,
                                               CheckItemType.DNS,
                                               CheckItemType.TraceRoute
                                           };
        #region Constructor

        public DownloadFailedTask()
        {
        }

        #endregion

        #region Private methods and properties

        /// <summary>
        /// These flags are static, so every instance reports the same values; only the support URL
        /// is turned off.
        /// </summary>
        private static bool _showContentList = true;
        private static bool _showReportIssueButton = true;
        private static bool _showSupportUrl = false;
        private static bool _showAppInfoStatus = true;
        #endregion

        #region Public methods and properties
        
        public override string Description
        {
            get { return Resources.vivediag_category_download_fail; }
        }

        public override IssueTaskTypes SubIssueType
        {
            get { return IssueTaskTypes.download_fail_task; }
        }

        public override System.Collections.ObjectModel.ReadOnlyCollection<string> ConfirmLists
        {
            // Builds a new numbered collection on each read.
            get { return createConfirmLists(); }
        }

        public override List<CheckItemBase> CheckItems
        {
            get
            {
                // Built on first read and reused afterwards, since the base class leaves
                // _checkItems null until then.
                if (_checkItems == null)
                    createCheckDetailItems();
                return _checkItems;
            }
        }

        #region Private 

        void createCheckDetailItems()
        {
            _checkItems = new List<CheckItemBase>();
            foreach (CheckItemType check in checkItems)
            {
                CheckItemBase temp = ItemCheckFactory.CreateCheckItem(check);
                // The factory may return null for a type; such entries are dropped, so the list
                // can hold fewer items than checkItems.
                if (temp != null)
                    _checkItems.Add(temp);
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

        System.Collections.ObjectModel.ReadOnlyCollection<string> createConfirmLists()
        {
            List<string> confirmlists = new List<string>();

            string antivirus = Resources.vivediag_issuepage_initial_msg_antivirus;
            string internet = Resources.vivediag_issuepage_initial_msg_internet;
            string vpn = Resources.vivediag_issuepage_initial_msg_vpn;
            string diskSpace = Resources.vivediag_issuepage_initial_msg_diskspace;
            string network = Resources.vivediag_issuepage_initial_msg_network;
            string switchWifi = Resources.vivediag_issuepage_initial_msg_switch_wifi;

            confirmlists.Add(antivirus);
            confirmlists.Add(internet);
            confirmlists.Add(vpn);
            confirmlists.Add(diskSpace);
            confirmlists.Add(network);
            confirmlists.Add(switchWifi);

            // The order of the Add calls sets the numbering: antivirus becomes "1. ..." and
            // switchWifi becomes "6. ...".
            return ReFormatConfirmLists(confirmlists);
        }

        #endregion
        #endregion
    }
}
