/*
 * Checks that required Windows update KB numbers appear in the installed-hotfix text for the
 * current OS. Sub-items are built lazily, one per required KB for Windows 7, 8 or 8.1, and each
 * wraps a CheckHotFix that searches the text captured when the sub-item was made. StartCheck runs
 * them all, marks each Found or Not Found, and sets the overall result and message.
 */
using System;
using System.Collections.Generic;
using ObveRio.Utility;
using Braribex.Tellemex.Globalization.Properties;


namespace ObveRio.Model.ItemsCheckImpl
{
    class CheckHotfix : CheckItemBase
    {
        #region Constructor & field

        /// <summary>
        /// Holds one KB key and the hotfix text to search; the delegate of a sub-item points to
        /// RunCheckHotFix on one of these.
        /// </summary>
        public class CheckHotFix
        {
            private string _key = "";
            private string _hotFixString = "";

            public CheckHotFix(string key, string hotString)
            {
                _key = key;
                _hotFixString = hotString;
            }

            public int RunCheckHotFix()
            {
                // A case-insensitive match anywhere in the text counts, so kb2999226 in the text
                // satisfies the key KB2999226.
                if (_hotFixString.IndexOf(_key, StringComparison.OrdinalIgnoreCase) >= 0)
                    return (int) CheckItemResult.Pass;

                return (int) CheckItemResult.Fail;
            }
        }

        #endregion

        #region private members

        List<CheckSubItems> _checkDetailItems;
        /// <summary>
        /// An empty string means not yet fetched; see HotFix.
        /// </summary>
        private string _hotfix = "";

        private void createCheckDetailItems()
        {
            _checkDetailItems = new List<CheckSubItems>();

            string name = OSInfo.Name;
            string edition = OSInfo.Edition;
            string spVersion = OSInfo.ServicePack;
            string version = OSInfo.VersionString;
            string bits = OSInfo.Bits;
            // OS names other than the three listed add no sub-items and leave an empty list, so
            // the overall check passes with no detail items.
            switch (name)
            {
                case "Windows 7":
                {
                    CheckSubItems checkSubItem1 = new CheckSubItems();
                    checkSubItem1.ItemDescription = "Window 7 Key: KB976932";
                    // HotFix is read here, so each CheckHotFix keeps the text as it was when the
                    // list was built; setting HotFix later does not change existing sub-items.
                    CheckHotFix check1 = new CheckHotFix("KB976932", HotFix);
                    checkSubItem1.CheckItemDelegate = check1.RunCheckHotFix;

                    CheckSubItems checkSubItem2 = new CheckSubItems();
                    checkSubItem2.ItemDescription = "Window 7 Key: KB3033929";
                    CheckHotFix check2 = new CheckHotFix("KB3033929", HotFix);
                    checkSubItem2.CheckItemDelegate = check2.RunCheckHotFix;

                    CheckSubItems checkSubItem3 = new CheckSubItems();
                    checkSubItem3.ItemDescription = "Window 7 Key: KB2999226";
                    CheckHotFix check3 = new CheckHotFix("KB2999226", HotFix);
                    checkSubItem3.CheckItemDelegate = check3.RunCheckHotFix;
                    _checkDetailItems.Add(checkSubItem1);
                    _checkDetailItems.Add(checkSubItem2);
                    _checkDetailItems.Add(checkSubItem3);
                    break;
                }
                case "Windows 8":
                {
                    CheckSubItems checkSubItem = new CheckSubItems();
                    checkSubItem.ItemDescription = "Window 8 Key: KB2999226";
                    CheckHotFix check = new CheckHotFix("KB2999226", HotFix);
                    checkSubItem.CheckItemDelegate = check.RunCheckHotFix;

                    _checkDetailItems.Add(checkSubItem);
                    break;
                }
                case "Windows 8.1":
                {
                    CheckSubItems checkSubItem1 = new CheckSubItems();
                    checkSubItem1.ItemDescription = "Window 8.1 Key: KB2919442";
                    CheckHotFix check1 = new CheckHotFix("KB2919442", HotFix);
                    checkSubItem1.CheckItemDelegate = check1.RunCheckHotFix;

                    CheckSubItems checkSubItem2 = new CheckSubItems();
                    checkSubItem2.ItemDescription = "Window 8.1 Key: KB2919355";
                    CheckHotFix check2 = new CheckHotFix("KB2919355", HotFix);
                    checkSubItem2.CheckItemDelegate = check2.RunCheckHotFix;

                    CheckSubItems checkSubItem3 = new CheckSubItems();
                    checkSubItem3.ItemDescription = "Window 8.1 Key: KB2999226";
                    CheckHotFix check3 = new CheckHotFix("KB2999226", HotFix);
                    checkSubItem3.CheckItemDelegate = check3.RunCheckHotFix;
                    _checkDetailItems.Add(checkSubItem1);
                    _checkDetailItems.Add(checkSubItem2);
                    _checkDetailItems.Add(checkSubItem3);
                    break;
                }
            }
        }

        #endregion

        #region Public method and properties

        public List<CheckSubItems> CheckDetailItems
        {
            get
            {
                // Built once on first read and then reused.
                if (_checkDetailItems == null)
                    createCheckDetailItems();
                return _checkDetailItems;
            }
        }

        public override string ContentMsg { get { return _contentMsg; } set { _contentMsg = value; } }
        public override string StartCheckMsg { get { return "Start check hotfix"; } }

        public string HotFix
        {
            get
            {
                // The lookup result is cached only when non-empty; an empty result makes every
                // later read query again.
                if (string.IsNullOrEmpty(_hotfix))
                    _hotfix = UserInfo.GetWindowsHotfix(UserInfo.CallID.SystemCheck);
                return _hotfix;
            }
            set { _hotfix = value; }
        }

        int StartCheckDetailItems()
        {
            // Starts at Pass and switches to Fail on the first missing key; later misses are still
            // recorded.
            int result = (int) CheckItemResult.Pass;
            // The message starts with a failure header and gets one line per missing key; for
            // Windows 8 without KB2999226 it reads the header, then Window 8 Key: KB2999226 Not
            // Found.
            ContentMsg = "HotFix Check Fail:" + Environment.NewLine;
            foreach (CheckSubItems item in CheckDetailItems)
            {
                // Sub-items without a delegate are skipped and keep their default result and
                // display.
                if (item.CheckItemDelegate != null)
                {
                    item.ItemResult = item.CheckItemDelegate();
                    if (item.ItemResult == (int) CheckItemResult.Pass)
                        item.ResultDisplay = "Found";
                    else
                    {
                        ContentMsg += item.ItemDescription + " Not Found" + Environment.NewLine;
                        item.ResultDisplay = "Not Found";
                        result = (int) CheckItemResult.Fail;
                    }
                }
            }

            return result;
        }

        public override int StartCheck()
        {
            int returnvalue = StartCheckDetailItems();
            // When the returned value is positive, the failure listing is replaced by the pass
            // message; otherwise the accumulated listing stays.
            if(returnvalue > 0)
             ContentMsg = "Pass HotFix Check";
            return returnvalue;
        }

        #endregion
    }
}
