using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Quavavan.Tests
{
    /// <summary>Part 003: the install helper, run as its own program.</summary>
    public class InstallHelperTests
    {
        static string Run(string home, params string[] args)
        {
            var exe = Path.Combine(Path.GetDirectoryName(typeof(InstallHelperTests).Assembly.Location), "InstallHelper.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["HOME"] = home;
            using (var process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void ACAD_says_whether_AutoCAD_is_running()
        {
            Assert.Equal("No", Run(Path.GetTempPath(), "ACAD"));
        }

        [Theory]
        [InlineData("Quavavan", new[] { "Other.cuix", "Quavavan.txt" })]
        [InlineData("Qua", new[] { "Other.cuix", "Quavavan.txt", "QUAVAVAN.MNR", "quavavan2.cuix" })]
        public void REMOVEACADMENUS_deletes_the_clients_menu_files_from_the_support_folders(string client, string[] left)
        {
            using (var cad = new Cad())
            {
                var support = Path.Combine(cad.Dir, "AppData\\Roaming\\Autodesk\\AutoCAD 2018\\", "R22.0", "enu\\Support\\");
                Directory.CreateDirectory(support);
                foreach (var name in new[] { "Other.cuix", "Quavavan.txt", "QUAVAVAN.MNR", "quavavan2.cuix" }) File.WriteAllText(Path.Combine(support, name), "");
                Run(cad.Dir, "REMOVEACADMENUS", client);
                Assert.Equal(left.OrderBy(n => n), Directory.GetFiles(support).Select(Path.GetFileName).OrderBy(n => n));
            }
        }
    }
}
