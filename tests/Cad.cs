using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quavavan.Tests
{
    /// <summary>A session of the plug-in in the stand-in, as the host example runs it, in a scratch working directory.</summary>
    public sealed class Cad : IDisposable
    {
        private readonly AnswerReader input = new AnswerReader();
        private readonly StringWriter output = new StringWriter();
        private readonly Host host;
        /// <summary>
        /// Captured before the constructor changes directory, so Dispose can put the process back
        /// where it was.
        /// </summary>
        private readonly string previousDirectory = Directory.GetCurrentDirectory();
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "quavavan-" + Guid.NewGuid().ToString("N"));

        /// <summary>Opens the drawing written in the stand-in's format (lines of its text), as test.dwg.</summary>
        public Cad(params string[] drawing)
        {
            Directory.CreateDirectory(Dir);
            // Relative paths (test.dwg, saved.dwg and the tests' own files) resolve in Dir. The
            // current directory is process-wide, so tests run one at a time, as the assembly
            // attribute sets.
            Directory.SetCurrentDirectory(Dir);
            File.WriteAllLines("test.dwg", drawing);
            host = new Host(input, output);
            host.Load(typeof(Styles.Styles).Assembly);
            host.Open("test.dwg");
        }

        public Database Db => Application.DocumentManager.MdiActiveDocument.Database;

        /// <summary>Runs a command line (a command or a lisp call) with the answers to its prompts; returns what it printed.</summary>
        public string Run(string command, params string[] answers)
        {
            // Each run replaces the answers. A prompt past the last answer reads null, as at end
            // of input.
            input.Lines = new Queue<string>(answers);
            // The writer keeps everything since the session opened, so only text past this length
            // is this command's output.
            int start = output.GetStringBuilder().Length;
            host.Run(command);
            return output.ToString().Substring(start);
        }

        /// <summary>Saves the drawing and reads the saved file back into a new database.</summary>
        public Database Saved()
        {
            // Saving and reading the file back checks what was written, not just the live
            // database.
            Db.SaveAs("saved.dwg", DwgVersion.Current);
            // An empty database with no document, filled by ReadDwgFile.
            var db = new Database(false, true);
            db.ReadDwgFile("saved.dwg", FileShare.Read, true, "");
            return db;
        }

        /// <summary>The objects of a block (model space by default), opened.</summary>
        public static List<DBObject> Objects(Database db, string block = null)
        {
            using (var trans = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                // A null block means model space.
                var btr = (BlockTableRecord)trans.GetObject(bt[block ?? BlockTableRecord.ModelSpace], OpenMode.ForRead);
                return btr.Cast<ObjectId>().Select(id => trans.GetObject(id, OpenMode.ForRead)).ToList();
            }
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousDirectory);
            // A file still held open leaves the folder behind rather than failing the test.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        private sealed class AnswerReader : TextReader
        {
            public Queue<string> Lines = new Queue<string>();
            public override string ReadLine() => Lines.Count > 0 ? Lines.Dequeue() : null;
        }
    }
}
