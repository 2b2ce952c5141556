/*
 * Shows error, warning, information and yes/no message boxes, keeps a short text log of reported
 * messages, tests whether a point lies inside a polyline, and checks whether the current layout is
 * model space. ShowError, ShowWarning and ShowMessage take the caller's method name from the
 * stack, build a record in WriteMessageLog, and show a box. AppendToFile cuts the existing log to
 * its last 60 lines and then adds the new record. ErrorLog also echoes the exception to the active
 * document's command line. InsidePolygon adds up the Angle2D turns along the polyline's edges.
 */
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;

namespace LantaTix
{
    public class Base
    {
        /// <summary>
        /// Used as the caption of every message box and as a folder name inside the log path.
        /// </summary>
        private static readonly string client = "Quavavan";
        public static readonly string logFileStr = $@"C:\ProgramData\SydeTia\{client}\Application\MessageLog.txt";


		/// <summary>
		/// The outer catch swallows any failure, including log file errors, so this method never
		/// throws back to its caller.
		/// </summary>
		public static void ErrorLog(Exception ex, string functionName)
		{
            try
            {
                try
                {
                    // Throws when no document is active. The inner catch keeps that from skipping
                    // the message box and the log record.
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n\n" + ex.StackTrace + "\n\n" + ex.Message);
                }
                catch
                {

                }

                //Added to show error message
                System.Windows.Forms.MessageBox.Show(ex.Message, client, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);

                // A record is a separator line, a timestamp, the function name, the message and
                // the stack trace.
                var msgTxt = new List<string>();
                msgTxt.Add("---------------------------------------------");
                msgTxt.Add(DateTime.Now.ToString("yy-MM-dd HH:mm:ss"));
                msgTxt.Add($"Funciton Name: {functionName}");
                msgTxt.Add($"Exception Message: {ex.Message}");
                msgTxt.Add("Exception StackTrace: ");
                msgTxt.Add(ex.StackTrace);
                AppendToFile(msgTxt);
            }
            catch{ }
		}


        /// <summary>
        /// There is no try/catch here, so a file error reaches the Show* caller before its message
        /// box appears.
        /// </summary>
        private static void WriteMessageLog(string message, string functionName, string secretMessage)
        {
            var msgTxt = new List<string>();
            msgTxt.Add("---------------------------------------------");
            msgTxt.Add(DateTime.Now.ToString("yy-MM-dd HH:mm:ss"));
            msgTxt.Add($"Function Name: {functionName}");
            msgTxt.Add($"Displayed Message: {message}");
            msgTxt.Add($"Secret Message: {secretMessage}");

            Base.AppendToFile(msgTxt);
        }

        /// <summary>
        /// The whole file is read and then rewritten. It holds at most 60 old lines plus the newest
        /// record.
        /// </summary>
        private static void AppendToFile(List<string> messageLines)
        {
            FileInfo thisfile = new FileInfo(logFileStr);

            if (!thisfile.Directory.Exists) thisfile.Directory.Create();

            List<string> lines = new List<string>();

            if (thisfile.Exists)
            {
                try
                {
                    // If the read fails, lines stays empty and the file is rewritten with only the
                    // new record.
                    lines = File.ReadAllLines(thisfile.FullName).ToList<string>();
                }
                catch { }
            }

            // Keeps the last 60 lines. For example, 100 lines gives Skip(40), which keeps 60. With
            // 20 lines, Max(0, -40) is 0, so all 20 are kept.
            lines = lines.Skip(Math.Max(0, lines.Count() - 60)).ToList();

            lines.AddRange(messageLines);

            File.WriteAllLines(thisfile.FullName, lines.ToArray());
        }

		public static void ShowError(string msg, string secret = "")
        {
            // Frame 0 is this method, so frame 1 is its caller. That caller's name goes into the
            // log.
            StackTrace t = new StackTrace();
            WriteMessageLog(msg, t.GetFrame(1).GetMethod().Name, secret);

            MessageBox.Show(msg, client, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void ShowWarning(string msg, string secret = "")
        {
            StackTrace t = new StackTrace();
            WriteMessageLog(msg, t.GetFrame(1).GetMethod().Name, secret);

            MessageBox.Show(msg, client, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static void ShowMessage(string msg, string secret = "")
        {
            StackTrace t = new StackTrace();
            WriteMessageLog(msg, t.GetFrame(1).GetMethod().Name, secret);

            MessageBox.Show(msg, client, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static bool AskQuestion(string question)
        {
            var result = MessageBox.Show(question, client, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
                return false;
            return true;
        }

        /// <summary>
        /// Holds one vertex's offset from the tested point, so that point acts as the origin.
        /// </summary>
        public struct Point
        {
            public double X;
            public double Y;
        }
        /// <summary>
        /// Uses a winding angle. Each vertex is shifted by pt, and the signed turns between
        /// neighbouring vertices are summed. The total is near ±2π when pt is inside and near 0
        /// when it is outside. Only vertex positions are read, so arc segments count as straight
        /// edges. With no vertices the sum stays 0 and the result is false.
        /// </summary>
        public static bool InsidePolygon(Polyline polygon, Point3d pt)
        {
            /**************************************************
            * Will be filled with wanted result later
            **************************************************/
            bool inside;
            /**************************************************
            * Set the interior angle to zero
            **************************************************/
            double angle = 0.0;
            /**************************************************
            * Will be the actual vertex in the loop
            **************************************************/
            Base.Point p1, p2;
            int n = polygon.NumberOfVertices;
            int N;
            for (N = 0; N < n; N++)
            {
                /**************************************************
                * Get the actual vertex
                **************************************************/
                p1.X = polygon.GetPoint2dAt(N).X - pt.X;
                p1.Y = polygon.GetPoint2dAt(N).Y - pt.Y;
                /**************************************************
                * Get the next vertex (if the end is reached, continue
                * with the first vertex)
                **************************************************/
                p2.X = polygon.GetPoint2dAt((N + 1) % n).X - pt.X;
                p2.Y = polygon.GetPoint2dAt((N + 1) % n).Y - pt.Y;
                /**************************************************
                * Calculate the angle and add it to the sum
                **************************************************/
                angle += Angle2D(p1.X, p1.Y, p2.X, p2.Y);
            }
            // π splits the two expected totals. For example, a square centred on pt turns π/2 at
            // each of its 4 edges, giving 2π, so the point is inside.
            if (Math.Abs(angle) < Math.PI)
                inside = false;
            else
                inside = true;

            return inside;
        }

        /**************************************************
        * Function angle2D
        * Returns the angle between two rays starting at (0, 0)
        * and going through (x1, y1) and (x2, y2)
        **************************************************/
        public static double Angle2D(double x1, double y1, double x2, double y2)
        {
            double dtheta, theta1, theta2;

            theta1 = Math.Atan2(y1, x1);
            theta2 = Math.Atan2(y2, x2);

            dtheta = theta2 - theta1;

            // These loops bring the difference into the range -π to π, so each step is the shorter
            // turn. For example, theta1 = 3 and theta2 = -3 give -6, and adding 2π gives about
            // 0.283.
            while (dtheta > Math.PI)
                dtheta -= Math.PI * 2;

            while (dtheta < -Math.PI)
                dtheta += Math.PI * 2;

            return (dtheta);
        }

        public static bool IsModelSpace(Autodesk.AutoCAD.ApplicationServices.Document doc)
		{
            // The layout comes from LayoutManager.Current but is opened through doc's database.
            // The transaction is only read and never committed, and it is disposed on both return
            // paths.
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var lm = LayoutManager.Current;
                var layout = (Layout)tr.GetObject(lm.GetLayoutId(lm.CurrentLayout), OpenMode.ForRead);
                var btr = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                if(btr.Name != BlockTableRecord.ModelSpace)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
