// Stand-in for SharePoint's stsadm.exe in its "12" hive (stubs/12/bin, built there): SharePoint is the host
// and is not rebuilt here. Each call's arguments are appended as one line to stsadm.log in the hive;
// addsolution fails when its -filename doesn't exist.
using System;
using System.IO;

class stsadm
{
    static int Main(string[] args)
    {
        string hive = Path.GetDirectoryName(Path.GetDirectoryName(typeof(stsadm).Assembly.Location.Replace('\\', '/')));
        File.AppendAllText(Path.Combine(hive, "stsadm.log"), string.Join(" ", args) + Environment.NewLine);
        int file = Array.IndexOf(args, "-filename") + 1;
        if (file > 0 && !File.Exists(args[file]))
        {
            Console.Error.WriteLine("The solution file " + args[file] + " does not exist.");
            return 1;
        }
        return 0;
    }
}
