/*
 * Checks the state of four components: two Windows services, one driver and a helper process. Each
 * is wrapped in a CheckSubItems whose delegate returns a ServiceStatus as an int.
 * StartCheckDetailItems runs them in list order, fills in each item's result and display text, and
 * folds them into one Pass or Fail. StartCheck and ContentMsg return fixed values and do not use
 * these sub-items.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Braribex.Tellemex.Globalization.Properties;

namespace ObveRio.Model.ItemsCheckImpl
{
    class CheckServiceStatus : CheckItemBase
    {
        /// <summary>
        /// These names are compared with == against ServiceController.ServiceName, so case and
        /// spelling must match the installed service's short name exactly.
        /// </summary>
        static string TelleMexServiceName = "Tellemex";
        static string BraribexAccountServiceName = "BRARIBEX Account Service";
        static string DokanDriverName = "dokan1";
        /// <summary>
        /// Only the name without its extension is used, because process lookup works on process
        /// names, which omit ".exe".
        /// </summary>
        static string ContextHelperExeName = "TellemexDesktopHelper.exe";
        List<CheckSubItems> _checkDetailItems;

        public override string StartCheckMsg { get { return "Start check any active Anti-Virus"; } }

        public List<CheckSubItems> CheckDetailItems
        {
            get
            {
                // Built lazily on first read; the list order is the order in which
                // StartCheckDetailItems runs the checks.
                if (_checkDetailItems == null)
                    createCheckDetailItems();
                return _checkDetailItems;
            }
        }

        private void createCheckDetailItems()
        {
            CheckSubItems checkSubItem1 = new CheckSubItems();
            checkSubItem1.ItemDescription = "Tellemex service status";
            checkSubItem1.CheckItemDelegate = checkTellemexServiceStatus;

            CheckSubItems checkSubItem2 = new CheckSubItems();
            checkSubItem2.ItemDescription = "Braribex account service status";
            checkSubItem2.CheckItemDelegate = checkAccountServiceStatus;

            CheckSubItems checkSubItem3 = new CheckSubItems();
            checkSubItem3.ItemDescription = "Dokeny service status";
            checkSubItem3.CheckItemDelegate = checkDokanServiceStatus;


            CheckSubItems checkSubItem4 = new CheckSubItems();
            checkSubItem4.ItemDescription = "ContextHelper status";
            checkSubItem4.CheckItemDelegate = checkContextHelperStatus;

            _checkDetailItems = new List<CheckSubItems>();
            _checkDetailItems.Add(checkSubItem1);
            _checkDetailItems.Add(checkSubItem2);
            _checkDetailItems.Add(checkSubItem3);
            _checkDetailItems.Add(checkSubItem4);
        }

        int checkTellemexServiceStatus()
        {
            ServiceType type = ServiceType.Service;
            return (int)getServiceStatus(type, TelleMexServiceName);
        }

        int checkAccountServiceStatus()
        {
            ServiceType type = ServiceType.Service;
            return (int)getServiceStatus(type, BraribexAccountServiceName);
        }

        int checkDokanServiceStatus()
        {
            // The component is a driver, so it is looked up among device services rather than
            // ordinary services.
            ServiceType type = ServiceType.Driver;
            return (int)getServiceStatus(type, DokanDriverName);
        }

        int checkContextHelperStatus()
        {
            ServiceStatus returnvalue = ServiceStatus.Stopped;            
            string contextHelperName = Path.GetFileNameWithoutExtension(ContextHelperExeName);            
            // Any process with that name counts as running, so this check never yields
            // NotInstalled, Paused or a pending state.
            Process[] processlist = Process.GetProcessesByName(contextHelperName.ToLower());

            if (processlist.Length > 0) {
                returnvalue = ServiceStatus.Running;
            }
            return (int)returnvalue;
        }

        ServiceStatus getServiceStatus(ServiceType type, string serviceName)
        {
            // Default survives only when the service exists but is in a state the switch below
            // does not map, such as ContinuePending or PausePending.
            ServiceStatus status = ServiceStatus.Default;
            bool find = false;

            // For Service or Driver, one of these branches runs; a missing name sets NotInstalled
            // and skips the status lookup.
            if (type == ServiceType.Service)
            {
                find = ServiceController.GetServices().Any(s => s.ServiceName == serviceName);
                if (!find)
                    status = ServiceStatus.NotInstalled;
            }
            if (type == ServiceType.Driver)
            {
                find = ServiceController.GetDevices().Any(s => s.ServiceName == serviceName);
                if (!find)
                    status = ServiceStatus.NotInstalled;
            }

            if (find) // find service
            {
                // Opens the service by name on the local machine to read its current state.
                ServiceController vivportService = new ServiceController(serviceName);

                switch (vivportService.Status)
                {
                    case ServiceControllerStatus.Running:
                        status = ServiceStatus.Running;
                        break;
                    case ServiceControllerStatus.Stopped:
                        status = ServiceStatus.Stopped;
                        break;
                    case ServiceControllerStatus.Paused:
                        status = ServiceStatus.Paused;
                        break;
                    case ServiceControllerStatus.StopPending:
                        status = ServiceStatus.StopPending;
                        break;
                    case ServiceControllerStatus.StartPending:
                        status = ServiceStatus.StartPending;
                        break;
                }
            }

            return status;
        }
        /// <summary>
        /// Always empty and ignores writes, so this check carries no message text.
        /// </summary>
        public override string ContentMsg
        {
            get { return ""; }
            set { }
        }

        int StartCheckDetailItems()
        {
            // Starts as Pass and only ever moves to Fail: the result is Pass only if every
            // sub-item with a delegate reports Running.
            int returnvalue = (int) CheckItemResult.Pass;
            
            foreach (CheckSubItems item in CheckDetailItems)
            {
                // Items without a delegate are skipped and keep their previous result and display
                // text.
                if (item.CheckItemDelegate != null)
                {
                    // The int from the delegate is stored as is, then matched against
                    // ServiceStatus values to pick the display text; for example, a missing driver
                    // gives NotInstalled, which is shown as "Not Installed" and fails the check.
                    item.ItemResult = item.CheckItemDelegate();
                    switch (item.ItemResult)
                    {
                        case (int)ServiceStatus.Running:
                        item.ResultDisplay = "Running";
                        break;
                        case (int)ServiceStatus.Stopped:
                        item.ResultDisplay = "Stopped";
                        returnvalue = (int) CheckItemResult.Fail;
                        break;
                        case (int)ServiceStatus.Paused:
                        item.ResultDisplay = "Paused";
                        returnvalue = (int) CheckItemResult.Fail;
                        break;
                        case (int)ServiceStatus.StopPending:
                        item.ResultDisplay = "Stop Pending";
                        returnvalue = (int) CheckItemResult.Fail;
                        break;
                        case (int)ServiceStatus.StartPending:
                        item.ResultDisplay = "Start Pending";
                        returnvalue = (int) CheckItemResult.Fail;
                        break;
                        case (int)ServiceStatus.NotInstalled:
                        item.ResultDisplay = "Not Installed";
                        returnvalue = (int) CheckItemResult.Fail;
                        break;
                        case (int)ServiceStatus.Default:
                        item.ResultDisplay = "UnKnown Error";
                        returnvalue = (int) CheckItemResult.Fail;
                        break;
                        // An unrecognized value leaves ResultDisplay unchanged and does not affect
                        // the overall result.
                        default:
                        break;
                    }
                }
            }
            return returnvalue;
        }
        public override int StartCheck()
        {
            // Returns 0 without running the sub-item checks.
            return 0;
        }
    }
}
