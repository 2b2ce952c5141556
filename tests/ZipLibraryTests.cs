/*
 * Drives the library zip commands through queued file-dialog answers and checks the files they
 * leave behind. Program is a fixed folder on the C drive, while Lib and the tests write lib and
 * zip folders under the working directory, so the tests share that disk state. Zipping packs the
 * program folder's ToolPalettes beside the picked master drawing. Updating replaces the program
 * folder from a picked zip and loads its catalog, and wrong picks are refused.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Quavavan.Tests
{
    public class ZipLibraryTests
    {
        const string Program = @"c:\Quavavan_Software\";

        /// <summary>
        /// Writes a file into lib, with a minimal drawing header by default, and returns its full
        /// path for the dialog answer.
        /// </summary>
        static string Lib(string name, string text = "QUAVAVAN DRAWING")
        {
            Directory.CreateDirectory("lib");
            File.WriteAllText(Path.Combine("lib", name), text);
            return Path.GetFullPath(Path.Combine("lib", name));
        }

        /// <summary>
        /// Queues the open-file answer followed by an OK press.
        /// </summary>
        static Dialogs Pick(string file) => new Dialogs(Dialogs.OpenFile(file), Dialogs.Press(DialogResult.OK));

        [Fact]
        public void ZipCurrentLibrary_zips_the_program_folder_beside_the_master()
        {
            using (var cad = new Cad())
            {
                Directory.CreateDirectory(Path.Combine(Program, "ToolPalettes"));
                File.WriteAllText(Path.Combine(Program, "ToolPalettes", "Quavavan.atc"), "<Catalog />");
                using (var d = Pick(Lib("MasterSymbolTables.dwg")))
                {
                    cad.Run("Quavavan_ZipCurrentLibrary");
                    Assert.Equal("Automation: The current plugin settings have been zipped to the master folder", d.Shown.Last());
                }
                // The name is ToolPalettes plus today's yyMMdd, placed beside the picked master in
                // lib. It holds only the ToolPalettes content, under its folder prefix.
                string zip = Path.Combine("lib", "ToolPalettes" + DateTime.Now.ToString("yyMMdd") + ".zip");
                using (var archive = ZipFile.OpenRead(zip))
                    Assert.Equal(new[] { "ToolPalettes/Quavavan.atc" }, archive.Entries.Select(e => e.FullName));
            }
        }

        [Fact]
        public void UpdatePaletteFromZipFile_replaces_the_program_folder_and_loads_the_palettes()
        {
            using (var cad = new Cad())
            {
                Directory.CreateDirectory(Path.Combine("zip", "ToolPalettes", "Palettes"));
                // The catalog points to one palette file with one tool, which the output reports
                // as Sensors (1 tools).
                File.WriteAllText(Path.Combine("zip", "ToolPalettes", "Quavavan.atc"),
                    @"<Catalog><Palettes><Palette><Url href=""Palettes\Sensors.atc"" /><Properties><ItemName>Sensors</ItemName></Properties></Palette></Palettes></Catalog>");
                File.WriteAllText(Path.Combine("zip", "ToolPalettes", "Palettes", "Sensors.atc"),
                    "<Palette><Tools><Tool><Data><Macro>Quavavan_PaletteCommand;OS1.dwg;</Macro></Data></Tool></Tools></Palette>");
                // Old must be gone afterwards, showing that the program folder is replaced, not
                // merged.
                Directory.CreateDirectory(Path.Combine(Program, "Old"));
                File.WriteAllText(Path.Combine(Program, "Old", "Old.atc"), "");
                Directory.CreateDirectory("lib");
                ZipFile.CreateFromDirectory("zip", Path.Combine("lib", "ToolPalettes240101.zip"));
                string output;
                using (Pick(Path.GetFullPath(Path.Combine("lib", "ToolPalettes240101.zip"))))
                    output = cad.Run("Quavavan_UpdatePaletteFromZipFile");
                Assert.EndsWith("Loaded catalog Quavavan.atc\nTool palettes: Sensors (1 tools)", output);
                Assert.Equal(new[] { "ToolPalettes" }, Directory.GetDirectories(Program).Select(Path.GetFileName));
            }
        }

        [Fact]
        public void UpdatePaletteFromZipFile_says_when_the_zip_has_no_palettes()
        {
            using (var cad = new Cad())
            {
                Directory.CreateDirectory("lib");
                // The zip holds only Legend.dwg, with no ToolPalettes catalog.
                using (var archive = ZipFile.Open(Path.Combine("lib", "ToolPalettes.zip"), ZipArchiveMode.Create))
                    archive.CreateEntry("Legend.dwg");
                using (var d = Pick(Path.GetFullPath(Path.Combine("lib", "ToolPalettes.zip"))))
                {
                    cad.Run("Quavavan_UpdatePaletteFromZipFile");
                    Assert.Equal("Automation: Something went wrong", d.Shown.Last());
                }
                // The content is still extracted into the program folder, although a failure is
                // reported.
                Assert.True(File.Exists(Path.Combine(Program, "Legend.dwg")));
            }
        }

        /// <summary>
        /// The master must be named MasterSymbolTables, and an update pick must be a .zip named
        /// ToolPalettes. Each refusal keeps the program folder's Legend.dwg and writes no
        /// ToolPalettes zip.
        /// </summary>
        [Theory]
        [InlineData("Quavavan_ZipCurrentLibrary", "Library.dwg", "You must select the MasterSymbolTables drawing.\nProgram Canceled")]
        [InlineData("Quavavan_UpdatePaletteFromZipFile", "ToolPalettes.txt", "You must select a ZIP file.\nProgram Canceled")]
        [InlineData("Quavavan_UpdatePaletteFromZipFile", "Library.zip", "You must select a ToolPalettes file.\nProgram Canceled")]
        public void The_zip_commands_refuse_other_files(string command, string file, string message)
        {
            using (var cad = new Cad())
            {
                Directory.CreateDirectory(Program);
                File.WriteAllText(Path.Combine(Program, "Legend.dwg"), "");
                using (var d = Pick(Lib(file)))
                {
                    cad.Run(command);
                    Assert.Equal("Automation: " + message, d.Shown.Last());
                }
                Assert.True(File.Exists(Path.Combine(Program, "Legend.dwg")));
                Assert.Empty(Directory.GetFiles("lib", "ToolPalettes*.zip"));
            }
        }
    }
}
