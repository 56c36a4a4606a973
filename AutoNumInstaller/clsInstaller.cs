/*
 * Deploys or removes a SharePoint solution package by running stsadm.exe, picking the action from
 * the command line. Exec first makes sure the log folder and a fresh log file exist, reads the
 * SharePoint install path from the registry, and then runs a fixed sequence of stsadm operations
 * for install or uninstall. Every step writes a timestamped line through the shared StreamWriter,
 * which Exec must open before any other method logs.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Security.Principal;
using System.Security.AccessControl;

namespace AutoNumInstaller
{
    class clsInstaller
    {
        /// <summary>
        /// Log writer shared by all methods; it is null until Exec opens it, so WriteToLog cannot
        /// run earlier.
        /// </summary>
        StreamWriter sw;
        /// <summary>
        /// Set by SetArguments to "INSTALL" or "UNINSTALL"; stays null when no argument matches,
        /// and then Exec runs no stsadm step but still writes its log.
        /// </summary>
        string sAction;

        static void Main(string[] args)
        {
            clsInstaller oInstall = new clsInstaller();
            oInstall.Exec();
        }

        /// <summary>
        /// With waitForExit the caller blocks until the child ends, which keeps the stsadm
        /// operations strictly in order; Close only releases the Process object and does not stop
        /// the child.
        /// </summary>
        void ExecuteCommand(string sCommand, string sArgs, bool waitForExit)
        {
            WriteToLog("ExecuteCommand: " + sCommand + "; " + sArgs);
            Process p = new Process();

            p.StartInfo.FileName = sCommand;
            p.StartInfo.Arguments = sArgs;
            p.Start();

            if (waitForExit) p.WaitForExit();
            p.Close();
        }



        /// <summary>
        /// Adds Modify permissions to a folder for a group of users.
        /// In this case the group is set to "WSS_WPG", which holds the accounts of SharePoint's
        /// application pools, as on SharePoint's own LOGS folder
        /// </summary>
        /// <param name="p_strPath">The complete path to the folder</param>
        /// <returns>Either "OK" if the permissions where updated successfully, 
        ///          or a string "Message" that details what went wrong.</returns>
        private string AddModifyPermissionsOnFolder(String p_strPath)
        {
            // get the account of the WSS_WPG group
            NTAccount oSecIdentifier = new NTAccount("WSS_WPG");
            // Any failure, such as an unresolvable group name, comes back as the message string
            // instead of an exception.
            try
            {
                DirectoryInfo di = new DirectoryInfo(p_strPath);
                DirectorySecurity fileSecurity = di.GetAccessControl();
                // Two separate rules are added so that the Modify right is inherited by subfolders
                // (ContainerInherit) and by files (ObjectInherit).
                fileSecurity.AddAccessRule(new FileSystemAccessRule(oSecIdentifier, FileSystemRights.Modify, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                fileSecurity.AddAccessRule(new FileSystemAccessRule(oSecIdentifier, FileSystemRights.Modify, InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                // Nothing changes on disk until the edited security object is written back here.
                di.SetAccessControl(fileSecurity);

                return "OK";
            }
            catch (Exception ex)
            {
                return String.Format("An unhandled exception was thrown while attempting to set full permissions on '{0}', The message returned was: {1}",
                                        p_strPath, ex.Message);
            }
        }

        private void Exec()
        {
            //Zapne log
            try
            {
                // Permissions are granted only when the folder is newly created; an existing
                // folder keeps its current ACL.
                bool bFolderExist = System.IO.Directory.Exists(@"c:\LorlevoLogs");
                if (!bFolderExist)
                {
                    System.IO.Directory.CreateDirectory(@"c:\LorlevoLogs");
                    AddModifyPermissionsOnFolder(@"c:\LorlevoLogs");
                }
            }
            catch (Exception e)
            {
                throw new ApplicationException("Folder c:\\LorlevoLogs cannot be created. " + e.Message);
            }

            try
            {
                // Append is false, so each run overwrites the previous log.
                sw = new StreamWriter(@"c:\LorlevoLogs\LorlevoInstaller.log", false);
            }
            catch
            {
                throw new ArgumentException("Log file 'c:\\LorlevoLogs\\LorlevoInstaller.log'can't be created");
            }


            // The finally block logs "End" and closes the log even when a step throws; the
            // exception still propagates.
            try
            {


                //Uvodni nastaveni
                SetArguments();

                
                //WSSRoot
                string sWSSRoot = "";
                try
                {
                    // If the key is absent, OpenSubKey returns null and the next line throws,
                    // which the catch turns into the missing-SharePoint message.
                    RegistryKey oReg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\12.0");
                    sWSSRoot = oReg.GetValue("Location").ToString();
                    oReg.Close();
                    // Guarantees a trailing separator for the concatenations below, e.g. "...\12"
                    // becomes "...\12\" and then "...\12\bin\stsadm.exe".
                    if (!sWSSRoot.EndsWith("\\")) sWSSRoot += "\\";

                    
                }
                catch
                {
                    WriteToLog("Can't read wss location from registry");
                    throw new ApplicationException("Probably you are trying to run this setup on machine without SPS/WSS installed");
                }
                WriteToLog("WSSRoot " + sWSSRoot);

                string sStsAdm = sWSSRoot + "bin\\stsadm.exe";
                WriteToLog("StsAdd " + sStsAdm);

                string sLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // Keeps the folder of the running executable with its trailing backslash, e.g.
                // "D:\Setup\Inst.exe" gives "D:\Setup\", where the .wsp package is expected.
                sLocation = sLocation.Substring(0, sLocation.LastIndexOf("\\") + 1);
                WriteToLog("CurrentLocation " + sLocation);

                string sLayouts = sWSSRoot + "template\\layouts\\";
                WriteToLog("Layouts " + sLayouts);

                
                // Install order: add the package to the solution store, schedule its deployment,
                // then run pending admin jobs so the deployment is carried out now.
                if (sAction == "INSTALL")
                {
                    //Vola se STSADM
                    string sStspParms = "-o addsolution -filename \"" + sLocation + "AutoRefPackage.wsp\"";
                    ExecuteCommand(sStsAdm, sStspParms, true);

                    sStspParms = "-o deploysolution -name AutoRefPackage.wsp -immediate -allowgacdeployment -force -allcontenturls";
                    ExecuteCommand(sStsAdm, sStspParms, true);

                    sStspParms = "-o execadmsvcjobs";
                    ExecuteCommand(sStsAdm, sStspParms, true);

                    string sMarkerFile = System.Environment.SystemDirectory + "\\syswan.tsp";
                    // The marker file is written only when absent; an existing one is left
                    // untouched.
                    if (!File.Exists(sMarkerFile))
                    {
                        StreamWriter swMarker = new StreamWriter(sMarkerFile, false);
                        swMarker.WriteLine("AQH12I65Y");
                        swMarker.Flush();
                        swMarker.Close();
                    }

                }
                else if (sAction == "UNINSTALL")
                {
                    // Retraction is run through execadmsvcjobs before deletesolution so the
                    // solution is no longer deployed when it is deleted.
                    string sStspParms = "-o retractsolution -name AutoRefPackage.wsp -immediate -allcontenturls";
                    ExecuteCommand(sStsAdm, sStspParms, true);

                    sStspParms = "-o execadmsvcjobs";
                    ExecuteCommand(sStsAdm, sStspParms, true);

                    sStspParms = "-o deletesolution -name AutoRefPackage.wsp";
                    ExecuteCommand(sStsAdm, sStspParms, true);

                }
            }
            finally
            {
                WriteToLog("End");
                sw.Flush();
                sw.Close();
            }
        }


        private void SetArguments()
        {
            // Index 0 is the program path, so the loop starts at 1.
            string[] args = System.Environment.GetCommandLineArgs();

            WriteToLog("args.length: " + args.Length);
            //Nastaveni promennych z argumentu
            for (int i = 1; i < args.Length; i++)
            {
                // Matches are exact and case-sensitive, and a later argument wins: "install
                // uninstall" gives UNINSTALL.
                if (args[i] == "install") sAction = "INSTALL";
                if (args[i] == "uninstall") sAction = "UNINSTALL";
            }

        }


        void WriteToLog(String sInfo)
        {
            // Flushing after every line keeps the log complete even if the process ends abruptly.
            sw.WriteLine(DateTime.Now.ToString() + "   " + sInfo);
            sw.Flush();
        }



    }
}
