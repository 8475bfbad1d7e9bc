/*
 * Installs or removes a SharePoint solution package by running stsadm.exe, logging each step to a
 * fixed file on drive C. Exec opens the log first, because every method writes through the shared
 * writer. It then reads the action from the command line, finds the Web Server Extensions 12.0
 * root in the registry, and runs either the add and deploy sequence or the retract and delete
 * sequence, closing the log in a finally block.
 */
using System;
using System.Reflection;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;

namespace CopyInstaller
{
    class clsInstaller
    {
        private StreamWriter sw;

        
        /// <summary>
        /// Set by SetArguments; it stays null when no recognized argument is given, and any value
        /// other than INSTALL takes the removal branch in Exec.
        /// </summary>
        private string sAction;
        static void Main(string[] args)
        {
            clsInstaller installer = new clsInstaller();
            installer.Exec();
        }

        /// <summary>
        /// When waitForExit is true this blocks until the process ends, which keeps the stsadm
        /// steps in order. The exit code is not read.
        /// </summary>
        private void ExecuteCommand(string sCommand, string sArgs, bool waitForExit)
        {
            WriteToLog("ExecuteCommand: " + sCommand + "; " + sArgs);
            using (System.Diagnostics.Process proc = new System.Diagnostics.Process())
            {
                proc.StartInfo.FileName = sCommand;
                proc.StartInfo.Arguments = sArgs;
                proc.Start();
                if (waitForExit)
                    proc.WaitForExit();
            }
        }

        private void Exec()
        {
            try
            {
                // The false argument overwrites any log from an earlier run.
                sw = new StreamWriter(@"c:\LorlevoCopyInstaller.log", false);
            }
            catch
            {
                throw new ArgumentException("Log file 'c:\\LorlevoCopyInstaller.log'can't be created");
            
            }
            try
            {
                SetArguments();
                String sWSSRoot;
                try
                {
                    // A missing key makes OpenSubKey return null, so the chained call throws and
                    // lands in the catch below, as does a missing Location value.
                    sWSSRoot = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\12.0").GetValue("Location").ToString();
                    if (!sWSSRoot.EndsWith(@"\"))
                        sWSSRoot = sWSSRoot + @"\";
                }
                catch
                {
                    WriteToLog("Can't read wss location from registry");
                    throw new ApplicationException("Probably you are trying to run this setup on machine without SPS/WSS installed");
                }
                

                WriteToLog("WSSRoot " + sWSSRoot);
                // The path is not quoted: ProcessStartInfo.FileName takes a path with spaces
                // (the server's usual install location) whole.
                string sStsAdm = sWSSRoot + @"bin\stsadm.exe";
                WriteToLog("StsAdd " + sStsAdm);
                string sCurrentLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // Keeps the directory with its trailing backslash, e.g. C:\setup\CopyInstaller.exe
                // becomes C:\setup\, so the package name can be appended directly.
                sCurrentLocation = sCurrentLocation.Substring(0, sCurrentLocation.LastIndexOf(@"\") + 1);

                WriteToLog("CurrentLocation " + sCurrentLocation);
                string sLocation = sWSSRoot + @"template\layouts\";
                WriteToLog("Layouts " + sLocation);

                if (sAction == "INSTALL")
                {
                    //Adding solution
                    string sArgs = "-o addsolution -filename \"" + sCurrentLocation + @"CopyPackage.wsp" + "\"";
                    ExecuteCommand(sStsAdm, sArgs, true);
                    //deploying solution
                    sArgs = "-o deploysolution -immediate -allowgacdeployment -allcontenturls -name \"CopyPackage.wsp\"";
                    ExecuteCommand(sStsAdm, sArgs, true);
                    // Runs pending administrative jobs so the queued deployment completes before
                    // the installer continues.
                    sArgs = "-o execadmsvcjobs";
                    ExecuteCommand(sStsAdm, sArgs, true);
                    //activating trial license
                    string sFile = System.Environment.SystemDirectory + @"\" + "syscpio.tsp";
                    // Written only when absent, so reinstalling keeps an existing file.
                    if (!System.IO.File.Exists(sFile))
                    {
                       // This local writer is separate from the log field it shadows.
                       StreamWriter sw = new StreamWriter(sFile, false);
                       sw.WriteLine("AQH12I65Y");
                       sw.Flush();
                       sw.Close(); 

                    }
                    

                }
                else
                {
                    //retract solution
                    string sArgs = "-o retractsolution -name CopyPackage.wsp -immediate -allcontenturls";
                    ExecuteCommand(sStsAdm, sArgs, true);
                    // Retraction is finished here before deletesolution runs.
                    sArgs = "-o execadmsvcjobs";
                    ExecuteCommand(sStsAdm, sArgs, true);
                    //delete solution
                    sArgs = "-o deletesolution -name CopyPackage.wsp -override";
                    ExecuteCommand(sStsAdm, sArgs, true);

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
            string[] args = Environment.GetCommandLineArgs();
           
            WriteToLog("args.length: " + args.Length);
            // Index 0 is the program path, so scanning starts at 1; matching is case-sensitive and
            // a later argument overrides an earlier one.
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "install")
                    sAction = "INSTALL";
                if (args[i] == "uninstall")
                    sAction = "UNINSTALL";
                

            }

        }

        private void WriteToLog(string sInfo)
        {
            sw.WriteLine( DateTime.Now.ToString() + "   " + sInfo);
            // Flushing after each line keeps the log complete if the process ends abruptly.
            sw.Flush();
        
        }

    }
}
