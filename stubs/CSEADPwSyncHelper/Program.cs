// Stand-in for CSEADPwSyncHelper.exe, the helper PriveVik.ADPwSyncService starts (from the plug-in's
// folder, in the service's current directory) when .cpws files wait in the folder it monitors.
// It only reports that it ran and which .cpws files it saw: one line on stdout and the same line
// appended to CSEADPwSyncHelper.log in the current directory; then it exits with 0.
using System;
using System.IO;
using System.Linq;

namespace CSEADPwSyncHelper
{
    /// <summary>
    /// The helper's entry point
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The folder ADPwSyncService monitors; on Linux one relative folder whose name holds the backslashes
        /// </summary>
        private static readonly string s_cpwsFolder = "C:\\Windows\\System32\\config\\systemprofile\\AppData\\Local\\ZENMEZO_Education_Systems\\";

        /// <summary>
        /// Report the run and the .cpws files seen, then exit with 0
        /// </summary>
        public static int Main(string[] args)
        {
            var files = Directory.Exists(s_cpwsFolder)
                ? Directory.GetFiles(s_cpwsFolder, "*.cpws").Select(Path.GetFileName).OrderBy(name => name).ToArray()
                : new string[0];
            var line = string.Format("{0:o} CSEADPwSyncHelper ran; .cpws files: {1}",
                DateTime.Now, files.Length == 0 ? "(none)" : string.Join(", ", files));
            Console.WriteLine(line);
            File.AppendAllText("CSEADPwSyncHelper.log", line + Environment.NewLine);
            return 0;
        }
    }
}
