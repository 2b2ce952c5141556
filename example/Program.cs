// The host example: does AutoCAD's part for the plug-in, with the stand-in.
//   mono Host.exe Quavavan.dll drawing.dwg [saved.dwg]
// loads the plug-in, opens the drawing, runs the command lines read from standard input (a command name,
// a (lisp "call"), or the answer to the waiting prompt), prints the editor's messages and saves the drawing.
using System;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.StandIn;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length < 2) { Console.Error.WriteLine("usage: Host.exe <plug-in.dll> <drawing.dwg> [<saved.dwg>]"); return 2; }
        var host = new Host(Console.In, Console.Out);
        host.Load(Assembly.LoadFrom(args[0]));
        host.Open(args[1]);
        host.RunAll();
        var doc = Application.DocumentManager.MdiActiveDocument;
        string saved = args.Length > 2 ? args[2] : doc.Name;
        doc.Database.SaveAs(saved, DwgVersion.Current);
        Console.WriteLine("\nSaved " + saved);
        return 0;
    }
}
