/*
 * A command-line helper whose first argument picks a command, matched regardless of case. "ACAD"
 * writes Yes or No to standard output depending on whether any process named ACAD is running.
 * "REMOVEACADMENUS" takes a file name prefix as its second argument and deletes matching .cuix and
 * .mnr files from per-user AutoCAD 2016–2019 support folders. Missing or unknown commands exit
 * without output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace InstallHelper
{
    internal class Program
    {
        static void Main(string[] args)
        {
            // With no arguments the program returns at once and prints nothing.
            if (args == null || args.Count() < 1)
            {
                return;
            }

            switch (args[0].ToUpper())
            {
                case "ACAD":

                    if (Process.GetProcessesByName("ACAD").Length > 0)
                    {
                        Console.Write("Yes");
                    }
                    else
                    {
                        Console.Write("No");
                    }

                    break;

                case "REMOVEACADMENUS":
                    if (args.Count() < 2)
                    {
                        return;
                    }

                    // A prefix shorter than four characters returns without deleting anything.
                    if (string.IsNullOrEmpty(args[1]) || args[1].Length < 4)
                    {
                        return;
                    }

                    DeleteCustomMenusFromSupportPaths(args[1]);

                    break;
            }
        }

        public static void DeleteCustomMenusFromSupportPaths(string client)
        {
            string userDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            List<string> revPaths = new List<string>()
            {
                Path.Combine(userDir, "AppData\\Roaming\\Autodesk\\AutoCAD 2016\\"),
                Path.Combine(userDir, "AppData\\Roaming\\Autodesk\\AutoCAD 2017\\"),
                Path.Combine(userDir, "AppData\\Roaming\\Autodesk\\AutoCAD 2018\\"),
                Path.Combine(userDir, "AppData\\Roaming\\Autodesk\\AutoCAD 2019\\"),
            };

            foreach (string revPath in revPaths)
            {
                if (!Directory.Exists(revPath))
                {
                    continue;
                }

                // Only the first subfolder found under each version folder is searched; any others
                // are skipped.
                string productPath = Directory.GetDirectories(revPath).FirstOrDefault();

                if (string.IsNullOrEmpty(productPath))
                {
                    continue;
                }

                // TrimEnd drops a trailing backslash before joining, giving for example
                // <product>\enu\Support\.
                string supportpath = Path.Combine(productPath.TrimEnd('\\'), "enu\\Support\\");

                if (!Directory.Exists(supportpath))
                {
                    continue;
                }

                DirectoryInfo di = new DirectoryInfo(supportpath);
                
                foreach (FileInfo file in di.GetFiles())
                {
                    // Upper-casing the extension lets .cuix, .CUIX and .Mnr all qualify.
                    if (file.Extension.ToUpper() != ".CUIX" && file.Extension.ToUpper() != ".MNR")
                    {
                        continue;
                    }

                    // The prefix match ignores case, so "ABCD" matches "abcd_menu.cuix" but not
                    // "menu_abcd.cuix".
                    if (!file.Name.ToUpper().StartsWith(client.ToUpper()))
                    {
                        continue;
                    }

                    file.Delete();
                }
            }
        }
    }
}
