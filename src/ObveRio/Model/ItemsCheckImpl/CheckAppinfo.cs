/*
 * Runs one diagnostic step that updates the files of a selected application through the
 * DownloadMode singleton and reports a CheckItemResult code. SetupAppInfo must be called before
 * StartCheck: with no application selected, the check fails, stores a localized failure text in
 * ContentMsg, and StartCheckMsg is empty.
 */
using System;

using log4net;

using Braribex.Tellemex.Globalization;
using ObveRio.Model.Download;
using ObveRio.Model.ItemsCheckImpl;
using ObveRio.Utility;

namespace ObveRio.Model.ItemsCheckImpl
{
    class CheckAppInfo : CheckItemBase
    {
        private ApplicationInfo _mSelectedAppInfo;

        public CheckAppInfo() {
            _mSelectedAppInfo = null;
        }

        public override void SetupAppInfo(Utility.ApplicationInfo appInfo) {
            // A null argument is ignored, so an earlier selection stays in effect instead of being
            // cleared.
            if(appInfo != null)
              _mSelectedAppInfo = appInfo;
        }

        public override int StartCheck()
        {
            return UpdateApplicationStatus();
        }

        public override string ContentMsg {
          get { return _contentMsg; }
          set { _contentMsg = value; }
        }

        public override string StartCheckMsg {
            get { 
              // Puts the selected application's name in place of the %s marker in the localized
              // start text.
              if(_mSelectedAppInfo != null)
                return Braribex.Tellemex.Globalization.Properties.Resources.vivediag_checkitem_appinfo_start.Replace("%s", _mSelectedAppInfo.Name);
              else
                return "";            
            }
        }

        public int UpdateApplicationStatus()
        {
            int result = (int)CheckItemResult.Fail;
            
            if(_mSelectedAppInfo != null)
            {
                DownloadMode.Instance.UpdateApplicationFiles(_mSelectedAppInfo);
                // Pass is set once the update call returns without throwing; an exception from it
                // propagates out of StartCheck.
                result = (int)CheckItemResult.Pass;
            }
            else
            {
                result = (int)CheckItemResult.Fail;
            }


            if (result == (int)CheckItemResult.Fail)
            {
                ContentMsg = Braribex.Tellemex.Globalization.Properties.Resources.vivediag_checkitem_appinfo_fail;
            }

            return result;
        }     
    }

}
