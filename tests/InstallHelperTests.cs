/*
 * Starts InstallHelper.exe from the test output folder under mono, with HOME set to the Cad
 * fixture's folder, and checks its standard output and the files it leaves behind. The ACAD
 * argument prints Yes or No for whether a process of that name is running. REMOVEACADMENUS with a
 * four-character client deletes that client's .cuix and .mnr menu files, in any case, from the
 * Support folder under each AutoCAD year and product folder. YearFolder and SupportWithMenus build
 * that tree, and Left lists what remains, sorted.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Quavavan.Tests
{
    /// <summary>Part 003: the install helper, run as its own program, as the installer runs it.</summary>
    public class InstallHelperTests
    {
        static readonly string[] MenuFiles = { "Quavavan.cuix", "QUAVAVAN_Lighting.MNR", "Acme.cuix", "Acme.mnr", "Quavavan.mnl", "Quavavan_Menu.txt" };

        static string Run(string home, params string[] args)
        {
            var exe = Path.Combine(Path.GetDirectoryName(typeof(InstallHelperTests).Assembly.Location), "InstallHelper.exe");
            // Only the exe path is quoted, so one InlineData string such as "REMOVEACADMENUS Qua"
            // splits into two arguments, and an empty string passes none.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true };
            // The tests place the AutoCAD folders under HOME, so every file the helper touches
            // lies inside the test folder.
            start.EnvironmentVariables["HOME"] = home;
            using (var process = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps the child process from blocking on a
                // full pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>An AutoCAD year folder of the user's, as the helper joins it, with the given folders under it.</summary>
        static string YearFolder(string home, int year, params string[] below)
        {
            // On Unix, Path.Combine treats backslashes as ordinary characters, so each
            // backslash-joined piece becomes a single folder name that contains them.
            var folder = Path.Combine(new[] { home, "AppData\\Roaming\\Autodesk\\AutoCAD " + year + "\\" }.Concat(below).ToArray());
            Directory.CreateDirectory(folder);
            return folder;
        }

        static string SupportWithMenus(string home, int year, string product)
        {
            var support = YearFolder(home, year, product, "enu\\Support\\");
            foreach (var name in MenuFiles) File.WriteAllText(Path.Combine(support, name), "");
            return support;
        }

        static string[] Left(string support) => Directory.GetFiles(support).Select(Path.GetFileName).OrderBy(n => n).ToArray();

        [Fact]
        public void ACAD_says_whether_AutoCAD_is_running()
        {
            using (var cad = new Cad())
            {
                Assert.Equal("No", Run(cad.Dir, "ACAD"));
                // A copy of sleep named ACAD provides a running process of that name for up to 60
                // seconds. The lowercase acad query shows the name is matched regardless of case.
                // The process is then killed so it does not outlive the test.
                File.Copy("/bin/sleep", Path.Combine(cad.Dir, "ACAD"));
                using (var acad = Process.Start(Path.Combine(cad.Dir, "ACAD"), "60"))
                {
                    Assert.Equal("Yes", Run(cad.Dir, "acad"));
                    acad.Kill();
                    acad.WaitForExit();
                }
            }
        }

        [Fact]
        public void REMOVEACADMENUS_deletes_the_clients_menu_files_from_each_years_support_folder()
        {
            using (var cad = new Cad())
            {
                var supports = new[] { SupportWithMenus(cad.Dir, 2016, "R20.1"), SupportWithMenus(cad.Dir, 2019, "R23.0") };
                Run(cad.Dir, "REMOVEACADMENUS", "Quavavan");
                // The client's .cuix and upper-case .MNR files are removed, while the other
                // client's files and the client's .mnl and .txt files stay.
                Assert.All(supports, s => Assert.Equal(new[] { "Acme.cuix", "Acme.mnr", "Quavavan.mnl", "Quavavan_Menu.txt" }, Left(s)));
            }
        }

        [Fact]
        public void REMOVEACADMENUS_skips_year_folders_without_a_product_or_support_folder()
        {
            using (var cad = new Cad())
            {
                // A year folder with no product folder, and one whose product has no Support
                // folder, must not keep the 2019 folder from being cleaned.
                YearFolder(cad.Dir, 2017);
                YearFolder(cad.Dir, 2018, "R22.0", "enu");
                var support = SupportWithMenus(cad.Dir, 2019, "R23.0");
                Run(cad.Dir, "REMOVEACADMENUS", "Acme");
                Assert.Equal(new[] { "Quavavan.cuix", "Quavavan.mnl", "QUAVAVAN_Lighting.MNR", "Quavavan_Menu.txt" }, Left(support));
            }
        }

        [Theory]
        [InlineData("REMOVEACADMENUS Qua")]
        [InlineData("REMOVEACADMENUS")]
        [InlineData("")]
        public void REMOVEACADMENUS_does_nothing_without_a_client_of_four_characters(string args)
        {
            using (var cad = new Cad())
            {
                var support = SupportWithMenus(cad.Dir, 2018, "R22.0");
                Assert.Equal("", Run(cad.Dir, args));
                Assert.Equal(MenuFiles.OrderBy(n => n), Left(support));
            }
        }
    }
}
