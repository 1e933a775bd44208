/*
 * Gathers diagnostic text about the local machine for log collection or a system check. Each
 * public static method probes one source, such as the registry, WMI, processes, services, files,
 * command-line network tools or web endpoints, and returns a string; most of these strings begin
 * with a dashed heading line. Most methods catch their own exceptions and append the message to
 * the returned text, so a caller can join the results without stopping partway. The SystemCheck
 * mode of GetWindowsHotfix, GetNetWorkInfo and GetCurrentTimeAndZone have no catch. The methods
 * share no state and can be called in any order, and GetPublicIP and GetNetWorkInfo block until
 * all the tasks they start have finished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using ObveRio.Helper;
using System.Text.RegularExpressions;

namespace ObveRio.Utility
{
    public class UserInfo
    {
        /// <summary>
        /// Selects which output shape GetWindowsHotfix produces: a full property dump for log
        /// collection or a bare list of hotfix IDs for a system check.
        /// </summary>
        public enum CallID
        {
            LogCollecter = 0,
            SystemCheck = 1,
        }
        /// <summary>
        /// Reports the client's file version and its recorded install version from two values under
        /// one registry key, writing a fallback line for each value that is missing.
        /// </summary>
        public static string GetViveVersion()
        {
            string ret = "------- User Installed Pc client Version ------- " + "\r\n";

            try
            {
                string registryPath = @"SOFTWARE\BRARIBEX\Vive\Desktop";
                string keyName1 = @"InstallDir";
                string keyName2 = @"InstallVersion";


                // A null result means the value is absent, and a note is written in place of the
                // file version.
                string installdir = Utilities.getRegistryValue(registryPath, keyName1);
                if (installdir != null)
                {
                    // If the executable is not in the recorded folder, this throws. The outer
                    // catch then records the message, and the InstallVersion lookup below is
                    // skipped for this call.
                    FileVersionInfo filever = FileVersionInfo.GetVersionInfo(Path.Combine(installdir, "Vive.exe"));
                    ret += "Fileversion:" + filever.FileVersion + " " + "\r\n";
                }
                else
                {
                    ret += "Can't find vive install path in regedit." + "\r\n";
                }


                string installversion = Utilities.getRegistryValue(registryPath, keyName2);
                if (installversion != null)
                {
                    ret += "InstallVersion:" + installversion + " " + "\r\n";
                }
                else
                {
                    ret += "Can't find vive install version in regedit." + "\r\n";
                }


            }
            catch (Exception ex)
            {
                ret += "GetViveVersion failed ex:" + ex.Message + " " + "\r\n";
            }
            return ret;
        }
        /// <summary>
        /// Dumps every value under each of several candidate registry keys, writing one block or
        /// one "can't find" line per key in array order.
        /// </summary>
        public static string GetInfoInReg()
        {
            string ret = "------- Pc client info in Regedit ------- " + "\r\n";

            try
            {
                string[] registryPaths ={@"SOFTWARE\BRARIBEX\Vive", @"SOFTWARE\BRARIBEX\BRARIBEX Vive" , @"SOFTWARE\BRARIBEX\Tellemex", @"SOFTWARE\BraribexVive" };

                foreach (string registryPath in registryPaths)
                {
                    // Utilities.getRegistryAllValue returns null for a key it cannot read. The
                    // loop still continues through the remaining paths.
                    string viveInfo = Utilities.getRegistryAllValue(registryPath);
                    if (viveInfo != null)
                    {
                        ret += viveInfo + " " + "\r\n";
                    }
                    else
                    {
                        ret += "Can't find any info in " + registryPath + " in regedit." + "\r\n";
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure goes to the trace output and into the returned text.
                Trace.WriteLine("GetInfoInReg failed " + ex.Message);
                ret += "GetInfoInReg failed ex:" + ex.Message + " " + "\r\n";
            }
            return ret;
        }
        /// <summary>
        /// Queries Win32_QuickFixEngineering through WMI. Two output shapes depend on callID, and
        /// any value other than LogCollecter takes the SystemCheck path.
        /// </summary>
        public static string GetWindowsHotfix(CallID callID)
        {
            switch (callID)
            {
                case CallID.LogCollecter:
                    {
                        string ret = "------ User Installed Hotfix ------ " + "\r\n";
                        try
                        {
                            // The amended-qualifiers option and the locale together ask WMI for
                            // localized, amended data.
                            ManagementObjectSearcher searcher = new ManagementObjectSearcher(new ObjectQuery("select * from Win32_QuickFixEngineering"));
                            searcher.Options.UseAmendedQualifiers = true;
                            ConnectionOptions options = searcher.Scope.Options;
                            // The locale string is "MS_" plus the current culture's LCID in hex.
                            // For example, LCID 1033 becomes "409", which gives "MS_409".
                            options.Locale = "MS_" + System.Globalization.CultureInfo.CurrentCulture.LCID.ToString("X");
                            ManagementObjectCollection queryCollection = searcher.Get();
                            // The object count is written right after the marker, with no line
                            // break before the first property block.
                            ret += "==WMI==" + queryCollection.Count;
                            foreach (ManagementObject mo in queryCollection)
                            {
                                ret += "\r\n\t--Properties--";
                                foreach (PropertyData pd in mo.Properties)
                                {
                                    // Every property of every hotfix object goes on one
                                    // tab-indented line per object, as space-separated "Name:
                                    // value" pairs.
                                    ret += " " + pd.Name + ": " + mo[pd.Name];
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ret += @"CheckWindowsHotfix failed " + "\r\n" + "Exception:" + ex.Message + " " + "\r\n";
                        }
                        return ret;
                    }
                case CallID.SystemCheck:
                // Unlike the LogCollecter branch, this branch has no try/catch, so WMI errors
                // reach the caller.
                default:
                    {
                        string hotfix = "";
                        ManagementObjectSearcher searcher = new ManagementObjectSearcher(new ObjectQuery("select * from Win32_QuickFixEngineering"));
                        searcher.Options.UseAmendedQualifiers = true;
                        ConnectionOptions options = searcher.Scope.Options;
                        options.Locale = "MS_" + System.Globalization.CultureInfo.CurrentCulture.LCID.ToString("X");

                        ManagementObjectCollection queryCollection = searcher.Get();
                        foreach (ManagementObject mo in queryCollection)
                        {
                            foreach (PropertyData pd in mo.Properties)
                            {
                                // Only the HotFixID property is kept. The result is one ID per
                                // line, separated by "\n" rather than "\r\n", and it has no
                                // heading.
                                if (pd.Name.Equals("HotFixID"))
                                {
                                    hotfix += mo[pd.Name] + "\n";
                                }
                            }
                        }

                        return hotfix;
                    }
            }
        }
        /// <summary>
        /// Lists installed programs from the Uninstall key in both the current-user and
        /// local-machine hives, each seen through its 32-bit and 64-bit registry views. That gives
        /// up to four sections, each framed by asterisk lines.
        /// </summary>
        public static string GetInstalledApp()
        {
            string ret = "------ User Installed Application: ------ " + "\r\n";
            try
            {
                RegistryHive[] oHives = { RegistryHive.CurrentUser, RegistryHive.LocalMachine };
                RegistryView[] oViews = { RegistryView.Registry32, RegistryView.Registry64 };
                string strKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

                foreach (RegistryHive oHive in oHives)
                {
                    foreach (RegistryView oView in oViews)
                    {
                        RegistryKey uninstallBase = null;
                        RegistryKey oRegKey = null;
                        // A view or key that cannot be opened is skipped silently, so that hive
                        // and view combination gets no section at all.
                        try
                        {
                            oRegKey = RegistryKey.OpenBaseKey(oHive, oView);
                            uninstallBase = oRegKey.OpenSubKey(strKeyPath);
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                        if (oRegKey == null || uninstallBase == null)
                        {
                            continue;
                        }
                        ret += "******************************************************\r\n";
                        ret += "HK:" + oHive.ToString() + "|system:" + oView.ToString() + " " + "\r\n";
                        ret += "****************************************************** " + "\r\n";
                        // This inner catch confines a failure to the current section. Its message
                        // is appended, and the closing asterisk line and the remaining hive and
                        // view pairs still run.
                        try
                        {
                            List<string> oList = new List<string>();
                            string[] oSubKeyNames = uninstallBase.GetSubKeyNames();
                            foreach (string strName in oSubKeyNames)
                            {
                                using (var oKey = uninstallBase.OpenSubKey(strName))
                                {
                                    // Registry value names are case-insensitive, so "displayName"
                                    // also matches a value stored as "DisplayName".
                                    string name = (string)oKey.GetValue("displayName");
                                    string version = (string)oKey.GetValue("displayVersion");
                                    // Entries without a display name are left out, for example
                                    // update or component keys.
                                    if (name == null)
                                    {
                                        continue;
                                    }
                                    if (!string.IsNullOrEmpty(version))
                                    {
                                        // A version, when present, is appended in brackets. For
                                        // example, "Foo" with version 1.2 becomes "Foo;[1.2]".
                                        name = name + ";[" + version + "]";
                                    }
                                    oList.Add(name);
                                }
                            }
                            // Sorting uses the default string comparer, so entries appear
                            // alphabetically within each section rather than in registry order.
                            oList.Sort();
                            ret += string.Join("\r\n", oList.ToArray());
                            ret += " " + "\r\n";
                        }
                        catch (System.Exception e)
                        {
                            ret += e.Message + "\r\n";
                        }

                        ret += "****************************************************** " + "\r\n";

                    }

                }
            }
            catch (Exception ex)
            {
                ret += "ListUserInstalledApp failed " + "\r\n" + "Exception:" + ex.Message + "\r\n";
            }
            return ret;
        }
        /// <summary>
        /// Checks a fixed set of installer registry keys under HKLM and prints the name stored in
        /// each key that exists. Keys that are absent produce no line.
        /// </summary>
        public static string GetVcRuntimeLibrary()
        {
            string ret = "------ User Installed Vc runtime library ------ " + "\r\n";
            try
            {
                string strKeyPath = @"SOFTWARE\Classes\Installer\";
                string[] keyPaths = {"Products\\1af2a8da7e60d0b429d7e6453b3d0182", "Products\\c1c4f01781cc94c4c8fb1542c0981a2a", "Products\\67D6ECF5CD5FBA732B8B22BAC8DE1B4D", "Products\\6E815EB96CCE9A53884E7857C57002F0", "Products\\1926E8D15D0BCE53481466615F760A7F", "Products\\1D5E3C0FEDA1E123187686FED06E995A",
                        "Dependencies\\{ca67548a-5ebe-413a-b50c-4b9ceb6d66c6}","Dependencies\\{33d1fd90-4274-48a1-9bc1-97e33d9c2d6f}",
                        "Dependencies\\{050d4fc8-5d48-4b8f-8972-47c82c46020f}", "Dependencies\\{f65db027-aff3-4070-886a-0d87064aabb1}",
                        "Dependencies\\{3ee5e5bb-b7cc-4556-8861-a00a82977d6c}","Dependencies\\{23daf363-3020-4059-b3ae-dc4ad39fed19}"};

                // The bound 12 matches the number of entries in keyPaths. Indices 0 to 5 are the
                // Products keys, and indices 6 to 11 are the Dependencies keys.
                for (int index = 0; index < 12; index++)
                {
                    string appPath = strKeyPath;
                    appPath += keyPaths[index];
                    RegistryKey uninstallBase = Registry.LocalMachine.OpenSubKey(appPath);
                    if (uninstallBase != null)
                    {
                        string name = "";
                        // The two kinds of key store their name under different values:
                        // displayName for Dependencies entries and ProductName for Products
                        // entries.
                        if (index > 5)
                        {
                            name = (string)uninstallBase.GetValue("displayName");
                        }
                        else
                        {
                            name = (string)uninstallBase.GetValue("ProductName");
                        }

                        if (name != null)
                        {
                            ret += name;
                        }
                        // A line ending is written even when the name value is missing, so an
                        // existing key with no name shows as a blank line.
                        ret += " " + "\r\n";
                    }

                }


            }
            catch (Exception ex)
            {
                ret += "ListUserInstalledApp failed " + "\r\n" + "Exception:" + ex.Message + "\r\n";
            }
            return ret;
        }
        /// <summary>
        /// Asks several external endpoints in parallel what address this machine appears to have,
        /// and returns one block per endpoint. The blocks are appended in the order of urls, not in
        /// the order they finish.
        /// </summary>
        public static string GetPublicIP()
        {
            StringBuilder sbuilder = new StringBuilder();
            sbuilder.Append("------- User Public IP: ------- " + "\r\n");
            string[] urls = { "http://test.ip138.com/query/",
                              "http://ip-check.info",
                              "http://dir.twseo.org/ip-check.php",
                               "https://shop.vrstorefront.example/api/whoami/v1/ip",
                               "https://shop.vrstorefront.example/api/whoami/v1/sg"
                            };

            List<Task<string>> retList = new List<Task<string>>();
            foreach (var url in urls)
            {
                // The copy gives each task's lambda its own variable, which it uses both to pick
                // the parsing case and in its output.
                var sIP = url;
                // Each task catches its own exceptions and returns text, so WaitAll below does not
                // throw for endpoint failures and Result is always a string.
                retList.Add(Task<string>.Factory.StartNew(() =>
                {
                    string ret = string.Empty;
                    try
                    {

                        string iip = "";
                        switch (sIP)
                        {
                            case "http://test.ip138.com/query/":
                                {
                                    byte[] re = new WebClient().DownloadData(sIP);
                                    // This endpoint's whole response body is kept as text, without
                                    // extracting an address.
                                    iip = Encoding.UTF8.GetString(re);

                                    break;
                                }
                            case "http://ip-check.info":
                                {
                                    iip = new WebClient().DownloadString(sIP);
                                    // The first dotted-quad match is taken from the page. If there
                                    // is no match, indexing [0] throws, and the catch below
                                    // records that message for this endpoint.
                                    iip = (new Regex(@"\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}")).Matches(iip)[0].ToString();
                                    break;
                                }
                            case "http://dir.twseo.org/ip-check.php":
                                {
                                    iip = new WebClient().DownloadString(sIP);
                                    iip = (new Regex(@"\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}")).Matches(iip)[0].ToString();
                                    break;
                                }
                            case "https://shop.vrstorefront.example/api/whoami/v1/ip":
                                {
                                    iip = new WebClient().DownloadString(sIP);
                                    break;
                                }
                            case "https://shop.vrstorefront.example/api/whoami/v1/sg":
                                {
                                    // This endpoint needs the signed-in account's token in an
                                    // AuthKey header. Without a token, no request is made and a
                                    // note is written instead.
                                    var account = AccountHelper.GetInstance().GetAccountInfo();
                                    if (account?.AuthToken != null)
                                    {
                                        var httpclient = new WebClient();
                                        httpclient.Headers.Add("AuthKey", account?.AuthToken);
                                        iip = httpclient.DownloadString(sIP);
                                    }
                                    else
                                    {
                                        iip = "The user authkey is null.";
                                    }

                                    break;
                                }
                            default:
                                break;
                        }

                        // Each block is "From <url>:" on its own line, followed by the response or
                        // the note.
                        ret += "From " + sIP + ":";
                        ret += " " + "\r\n";
                        ret += iip;
                        ret += " " + "\r\n";

                    }
                    catch (Exception ex)
                    {
                        ret += "From " + sIP + ":";
                        ret += " " + "\r\n";
                        ret += ex.Message;
                        ret += " " + "\r\n";
                        ret += @"ListUserInstalledApp failed " + "\r\n" + "Exception:" + ex.Message + "\r\n";
                    }
                    return ret;
                }));
            }
            // Blocks until every lookup has finished, so the slowest endpoint sets how long this
            // method takes.
            Task.WaitAll(retList.ToArray());
            foreach (var ipInfo in retList)
            {
                sbuilder.Append(ipInfo.Result);
                sbuilder.Append("\r\n");
            }
            return sbuilder.ToString();
        }
        /// <summary>
        /// Runs ping and nslookup commands through hidden cmd.exe processes in parallel, and
        /// captures each command's standard output after the command text.
        /// </summary>
        public static string GetNetWorkInfo()
        {
            string[] cmds = { "ping cdn-east.vrcontent.example","ping cdn-east.vrstorefront.example","ping whoami.akamai.com", "nslookup cdn-east.vrcontent.example", "nslookup cdn-east.vrstorefront.example", "nslookup www.vrstorefront.example",
                              "nslookup shop.vrstorefront.example", "nslookup cdn-world.vrcontent.example", "nslookup cdn-world.vrstorefront.example"};
            // The empty first entry makes nslookup use the system's default resolver. The other
            // entries name explicit DNS servers to query.
            string[] nsIPs = { "", "8.8.8.8", /* GoogleDNS */
                                   "208.67.222.222", /* OpenDNS */
                                   "114.114.114.114" /* Dns114 */ };
            string ret = "------ User NetWork Info ------" + "\r\n";

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = "cmd.exe";
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.Arguments = string.Empty;

            List<Task<string>> taskList = new List<Task<string>>();
            // The outer loop runs the whole command list once per server. Commands without
            // "nslookup" are not changed, so each ping runs four times, giving 9 × 4 = 36 tasks.
            foreach (string nsIP in nsIPs)
            {
                foreach (string rc in cmds)
                {
                    string cmd = rc;
                    // The command text is the start of that task's output, so the captured output
                    // follows the command that produced it.
                    string returnstring = cmd;
                    if (rc.Contains("nslookup"))
                    {
                        cmd += " " + nsIP;
                        returnstring = cmd;
                    }
                    taskList.Add(Task<string>.Factory.StartNew(() =>
                    {
                        Process started;
                        // All tasks share one ProcessStartInfo. The lock keeps setting Arguments
                        // and starting the process together, so no other task can overwrite the
                        // arguments in between.
                        lock (startInfo)
                        {
                            startInfo.Arguments = "/C " + cmd;
                            started = Process.Start(startInfo);
                        }
                        using (Process processTemp = started)
                        {
                            // Standard output is read to the end before waiting, so the child
                            // cannot block on a full output pipe while this thread waits for it to
                            // exit.
                            returnstring += processTemp.StandardOutput.ReadToEnd();
                            processTemp.WaitForExit();
                            processTemp.Close();
                        }
                        return returnstring;
                    }));
                }
            }

            // There is no catch here, so if any process fails to start, WaitAll throws an
            // AggregateException to the caller.
            Task.WaitAll(taskList.ToArray());
            foreach (Task<string> task in taskList)
            {
                ret += task.Result;
                ret += "\r\n";
            }
            return ret;
        }
        /// <summary>
        /// Runs dxdiag to write a text report into a temp file, waits for the file to become
        /// readable, then returns its contents and deletes the file.
        /// </summary>
        public static string GetDxDiagInfo()
        {
            string strTempFile;
            string ret = "------ Dx Diag: ------ " + "\r\n";
            try
            {
                string strDxDiagExe = Path.Combine(Environment.SystemDirectory, @"dxdiag.exe");
                // GetTempFileName creates the file empty. This is why the wait below checks for a
                // non-zero length rather than for the file's existence.
                strTempFile = Path.GetTempFileName();
                string strArg;

                if (IntPtr.Size == 4 && Environment.Is64BitOperatingSystem)
                {
                    strArg = "/t " + strTempFile;
                }
                else
                {
                    strArg = "/t " + strTempFile;
                }
                using (Process proc = Process.Start(strDxDiagExe, strArg))
                {
                    proc.WaitForExit();
                    // A non-zero exit code is turned into an exception, and the catch below
                    // reports it.
                    if (proc.ExitCode != 0)
                    {
                        throw new Exception("DXDIAG failed with exit code " + proc.ExitCode);
                    }
                }

                FileInfo fi = new FileInfo(strTempFile);

                // The report may still be written after the process exits. The check passes once
                // the file is non-empty and can be opened for reading, and it gives up after 30
                // seconds.
                SpinWait.SpinUntil(() =>
                {
                    bool check = false;
                    fi.Refresh();
                    if (fi.Length > 0)
                    {
                        try
                        {
                            using (fi.OpenRead())
                            {
                                check = true;
                            }
                        }
                        catch
                        {
                            check = false;
                        }
                    }

                    return check;
                }, TimeSpan.FromSeconds(30));

                // Encoding.Default is the system's default code page.
                ret += File.ReadAllText(strTempFile, Encoding.Default);
                File.Delete(strTempFile);

            }
            catch (Exception ex)
            {
                ret += "RunDxDiag failed " + "\r\n" + "Exception:" + ex.Message + "\r\n";
            }
            return ret;
        }
        /// <summary>
        /// Reports the local UTC offset, the current UTC time and the current local time, each
        /// formatted with the current culture's defaults.
        /// </summary>
        public static string GetCurrentTimeAndZone()
        {
            string ret = "------ Current Time: ------ " + "\r\n";

            DateTime localTime = DateTime.Now;
            DateTime utcTime = DateTime.UtcNow;

            TimeZone time = TimeZone.CurrentTimeZone;
            DateTime utcTime2 = time.ToUniversalTime(localTime);
            // The offset is evaluated at the current local time, so it includes daylight saving
            // when that is in effect. For example, a zone 8 hours ahead prints "08:00:00".
            TimeSpan span = time.GetUtcOffset(localTime);

            ret += "UTC offset:" + span + "\r\n";
            ret += "UTC time: " + utcTime.ToString() + "\r\n";
            ret += "Local time: " + localTime.ToString() + "\r\n";

            return ret;
        }
        /// <summary>
        /// Lists all running processes sorted by name, one per line. It stops at the first
        /// exception and writes an error, and the closing line is always added.
        /// </summary>
        public static string GetRunningProcess()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("------ Running Processes: ------ " + "\r\n");
            try
            {
                Process[] processes = Process.GetProcesses();
                var p = from item in processes
                        orderby item.ProcessName
                        select item;
                foreach (Process proc in p)
                {
                    // The ID is left-aligned in six columns before the name. For example, process
                    // 4 named System becomes "4     \t System".
                    stringBuilder.AppendFormat("{1,-6}\t {0}\r\n", proc.ProcessName, proc.Id);
                }
            }
            catch (Exception ex)
            {
                stringBuilder.AppendFormat("ERROR:\r\n{0}\r\n", ex.Message);
            }
            stringBuilder.Append("------ End of Running Processes ------ " + "\r\n");
            return stringBuilder.ToString();
        }
        /// <summary>
        /// Writes a size listing of a directory. Top-level files come first, then each immediate
        /// subdirectory with a recursive list of its files and a count of those files.
        /// </summary>
        public static string GetFilesOfDir(string targetDirPath)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("------ File list of {0}: ------ \r\n", targetDirPath);
            try
            {
                if (!Directory.Exists(targetDirPath))
                {
                    stringBuilder.Append("Not exist\r\n");
                }
                else
                {
                    var files = Directory.GetFiles(targetDirPath);
                    stringBuilder.AppendFormat("file number: {0}\r\n", files.Length);
                    foreach (var file in files)
                    {
                        var info = new FileInfo(file);
                        // The file size is right-aligned in 14 columns, and the name follows a
                        // tab.
                        stringBuilder.AppendFormat("{1,14}\t {0}\r\n", info.Name, info.Length);
                    }
                    stringBuilder.AppendLine();

                    var dirs = Directory.GetDirectories(targetDirPath);
                    stringBuilder.AppendFormat("sub dir number: {0}\r\n", dirs.Length);

                    foreach (var dir in dirs)
                    {
                        // The parent path and one separator are cut off to show a relative name.
                        // For example, "C:\logs" and "C:\logs\sub" gives "sub".
                        stringBuilder.AppendFormat("{0}\r\n", dir.Substring(targetDirPath.Length + 1));
                        var fileNum = 0;
                        // This records the position just after the subdirectory's name line. The
                        // count is only known after enumeration, and it is inserted at this
                        // position.
                        var temStrLength = stringBuilder.Length;
                        var dirFiles = Directory.EnumerateFiles(dir, "*.*", SearchOption.AllDirectories);
                        foreach (var file in dirFiles)
                        {
                            var info = new FileInfo(file);
                            // Paths are relative to the subdirectory, so nested files show as
                            // "a\b.txt".
                            stringBuilder.AppendFormat("{1,14}\t {0}\r\n", file.Substring(dir.Length + 1), info.Length);
                            fileNum++;
                        }
                        stringBuilder.AppendLine();
                        // Inserting at the saved position puts the "total number" line between the
                        // subdirectory name and its file lines.
                        stringBuilder.Insert(temStrLength, string.Format("total number: {0}\r\n", fileNum));
                    }
                }
            }
            catch (Exception ex)
            {
                stringBuilder.AppendFormat("ERROR:\r\n{0}\r\n", ex.Message);
            }
            stringBuilder.Append("------ End of File list ------ " + "\r\n");
            return stringBuilder.ToString();
        }
        /// <summary>
        /// Lists every installed Windows service sorted by display name, with its status, after a
        /// line giving the total count.
        /// </summary>
        public static string GetServiceStatus()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("------ Service list ------ " + "\r\n");

            try
            {
                var services = from item in ServiceController.GetServices()
                               orderby item.DisplayName
                               select item;

                // Count() runs the sorted query once, and the foreach below runs it again.
                stringBuilder.AppendFormat("service number: {0}\r\n", services.Count());
                foreach (ServiceController service in services)
                {
                    // The status is right-aligned in 7 columns, which fits "Running" and "Stopped"
                    // exactly.
                    stringBuilder.AppendFormat("{1,7}\t {0}\r\n", service.DisplayName, service.Status);
                }

            }
            catch (Exception ex)
            {
                stringBuilder.AppendFormat("ERROR:\r\n{0}\r\n", ex.Message);
            }
            stringBuilder.AppendFormat("------ End of Service list ------ " + "\r\n");
            return stringBuilder.ToString();
        }
        /// <summary>
        /// Fetches the current time from a server endpoint as decimal Unix seconds and prints it as
        /// a UTC date and time.
        /// </summary>
        public static string GetNetUTC()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("------ Time from server: ------ " + "\r\n");
            WebClient client = null;
            try
            {
                client = new WebClient();
                var rawData = client.DownloadData("https://shop.vrstorefront.example/api/whattime/v1/unixdecimal");
                // The invariant culture makes "." the decimal separator whatever the local
                // settings are. Text that is not a number throws, and the catch records the
                // message.
                var timespan = Double.Parse(Encoding.UTF8.GetString(rawData), System.Globalization.CultureInfo.InvariantCulture);
                // The value is added as seconds to the Unix epoch. For example, 86400.5 gives
                // 1970-01-02 00:00:00.5.
                DateTime dt = new DateTime(1970, 1, 1).AddSeconds(timespan);
                stringBuilder.AppendFormat("UTC from server: {0}\r\n", dt.ToString());
            }
            catch (Exception ex)
            {
                stringBuilder.AppendFormat("ERROR:\r\n{0}\r\n", ex.Message);
            }
            finally
            {
                // The client is disposed in finally, so it is released whether the download or the
                // parse succeeds or fails.
                if (client != null)
                {
                    client.Dispose();
                }
            }
            stringBuilder.Append("------ End Time from server ------ " + "\r\n");
            return stringBuilder.ToString();
        }
        /// <summary>
        /// Queries the SecurityCenter2 WMI namespace on this machine for antivirus, antispyware and
        /// firewall products, and lists each product's displayName under its class heading.
        /// </summary>
        public static string GetSecurityInfo()
        {
            StringBuilder stringBuilder = new StringBuilder();
            var path = @"\\" + Environment.MachineName + @"\root\SecurityCenter2";
            string[] classes = { "AntivirusProduct", "AntiSpywareProduct", "FirewallProduct" };
            stringBuilder.Append("------ Security Infomation: ------ " + "\r\n");
            foreach (var cls in classes)
            {
                stringBuilder.Append(cls + ":\r\n");
                // Each class is queried in its own try, so a failure on one class is written under
                // that heading and the others are still queried.
                try
                {
                    using (var searcher = new ManagementObjectSearcher(path, "SELECT * FROM " + cls))
                    {
                        using (var productCollection = searcher.Get())
                        {
                            foreach (var managementObject in productCollection)
                            {
                                // Each returned object is disposed right after its name is read.
                                using (managementObject)
                                {
                                    stringBuilder.AppendFormat("[{0}]\r\n", managementObject["displayName"]);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    stringBuilder.AppendFormat("ERROR:\r\n{0}\r\n", ex.Message);
                }
                stringBuilder.Append("\r\n");
            }
            stringBuilder.Append("------ End Security Infomation ------ " + "\r\n");
            return stringBuilder.ToString();
        }
    }
}
