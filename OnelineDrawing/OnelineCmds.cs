/*
 * Builds a one-line diagram in a new, separate database from the devices and connections read from
 * the active drawing. The command first links every connection to the Symbol objects at its two
 * ends with Join, turning it so that a room controller sits at its start, and only then draws. For
 * each controller, its block, its extended wiring and the devices on its outgoing connections are
 * added and recorded in the controller's extents and object collections. PlaceOnSheet then moves
 * that whole collection into free sheet sections. The sheets list is shared across controllers, so
 * each group lands to the right of the one before.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using SymbolMan;
using acad = Autodesk.AutoCAD.ApplicationServices.Application;

namespace OnelineDrawing
{
    public class OnelineCmds
    {
        /// <summary>
        /// draws the one-line drawing of the room controllers in the current drawing
        /// and saves it beside it as [drawing]_Oneline.dwg
        /// </summary>
        [CommandMethod("Quavavan_OnelineDrawing")]
        public static void Quavavan_OnelineDrawing()
        {
            Document doc = acad.DocumentManager.MdiActiveDocument;
            List<Symbol> allSymbols = ReadingFromDwg.AllDevices(doc);
            if (allSymbols == null || allSymbols.Count < 1)
            {
                LantaTix.Base.ShowWarning("There are no devices in this drawing.");
                return;
            }
            List<Symbol> controllers = olRoomController.GetControllers(allSymbols);
            // Only a null result stops the command here.
            if (controllers == null)
            {
                LantaTix.Base.ShowWarning("There are no room controllers in this drawing.");
                return;
            }
            // A null list of connections counts as none. All connections are joined before any
            // controller is drawn, because AddDevices reads the ConnectionsOut lists and
            // PortAtStart values that Join fills.
            foreach (Connection connection in ReadingFromDwg.AllConnections(doc) ?? new List<Connection>())
                Join(doc, allSymbols, controllers, connection);

            using (Database side = new Database(true, false))
            {
                List<Sheet> sheets = new List<Sheet>() { new Sheet() };
                foreach (Symbol controller in controllers)
                {
                    // side.Clayer is the current layer of the new default drawing, layer 0.
                    OnelineRmCtrlerBlk olRmCtrler = olRoomController.AddToDwg(side, controller, side.Clayer);
                    if (olRmCtrler == null)
                        continue;
                    olExtendedWiring.AddToDwg(side, olRmCtrler);
                    // Devices are added before PlaceOnSheet, which measures the controller's
                    // collections and moves everything in them.
                    AddDevices(side, olRmCtrler, controllers);
                    PlaceOnSheet(side, olRmCtrler, sheets);
                    olRmCtrler.AddBox(side);
                }
                // ChangeExtension with null drops the extension, so plan.dwg in a folder is saved
                // as plan_Oneline.dwg in the same folder.
                string fileName = Path.ChangeExtension(doc.Name, null) + "_Oneline.dwg";
                side.SaveAs(fileName, DwgVersion.Current);
                doc.Editor.WriteMessage("\nOne-line drawing saved as " + fileName);
            }
        }

        /// <summary>
        /// joins the connection to the devices at its ends, a room controller always at its start,
        /// and to the port at its start when that device has ports
        /// </summary>
        private static void Join(Document doc, List<Symbol> allSymbols, List<Symbol> controllers, Connection connection)
        {
            Symbol atStart = FindSymbol(doc, allSymbols, connection.StartPoint);
            Symbol atEnd = FindSymbol(doc, allSymbols, connection.EndPoint);
            // A connection with a free end, or an end on no listed device, is left unjoined.
            if (atStart == null || atEnd == null)
                return;
            // A connection drawn from a switch to a controller has its points and symbols swapped,
            // so the controller gets it in ConnectionsOut. With controllers at both ends, or at
            // neither, the drawn direction is kept.
            if (controllers.Contains(atEnd) && !controllers.Contains(atStart))
            {
                Point3d point = connection.StartPoint;
                connection.StartPoint = connection.EndPoint;
                connection.EndPoint = point;
                Symbol symbol = atStart;
                atStart = atEnd;
                atEnd = symbol;
            }
            connection.SymbolAtStart = atStart;
            connection.SymbolAtEnd = atEnd;
            // This stays null when the start device has no port close to the start point, which
            // sends AddDevices down its plain stacking branch.
            connection.PortAtStart = atStart.Ports.FirstOrDefault(p => p.Point.IsClose(connection.StartPoint));
            atStart.Connections.Add(connection);
            // AddDevices walks only ConnectionsOut, so a device is drawn for a controller only
            // through connections that start at it.
            atStart.ConnectionsOut.Add(connection);
            atEnd.Connections.Add(connection);
            atEnd.ConnectionsIn.Add(connection);
        }

        private static Symbol FindSymbol(Document doc, List<Symbol> allSymbols, Point3d point)
        {
            Symbol found = torlelinSymbolMan.GetSymbol(doc, point);
            if (found == null)
                return null;
            // GetSymbol's result is matched back to the instance in allSymbols by name and
            // location, so connections attach to the same objects the rest of the command uses.
            // The result is null when no listed device matches.
            return allSymbols.FirstOrDefault(s => s.Name == found.Name && s.Location.IsEqualTo(found.Location));
        }

        /// <summary>
        /// adds each device connected to the room controller: stacked under it,
        /// or above or below it when it is on one of the controller's smart ports
        /// </summary>
        private static void AddDevices(Database side, OnelineRmCtrlerBlk olRmCtrler, List<Symbol> controllers)
        {
            List<List<Port>> usedPorts = olBase.GetUsedPorts(olRmCtrler);
            // bottomY starts at the lowest point of everything recorded for the controller so far.
            // It is passed by ref, so MoveToCenter can carry a position from one plain device to
            // the next.
            double bottomY = olBase.GetMaxExtents(olRmCtrler.ExtentsCollection).MinPoint.Y;
            foreach (Connection connection in olRmCtrler.SymbolDevice.ConnectionsOut)
            {
                Symbol device = connection.SymbolAtEnd;
                // Devices already drawn, other controllers and extended-wiring devices are skipped
                // here.
                if (device.HasOnelineBeenAdded || controllers.Contains(device) || olBase.IsInGroup(device, olExtendedWiring.groupName))
                    continue;
                OnelineBlk oneline = OnelineBlk.AddToDwg(side, olRmCtrler.Location, device);
                if (oneline == null)
                    continue;
                Point3d? portPoint = null;
                // The port branch is taken only when the controller has smart ports and the
                // connection starts on one of them.
                if (olRmCtrler.IsSmartPort && connection.PortAtStart != null)
                {
                    int numberOfPortsUsedAfterThisOne = olBase.GetNumberOfPortsUsedAfterThisOne(connection, usedPorts[0], usedPorts[1]);
                    if (olBase.IsInGroup(device, olSwitch.groupName))
                    {
                        // AddSwitches adds its own blocks, lines and extents to the controller's
                        // collections, so the continue skips the single-device steps below.
                        AddSwitches(side, olRmCtrler, connection, oneline, numberOfPortsUsedAfterThisOne);
                        continue;
                    }
                    olBase.MoveSmartPortDeviceVertical(side, connection.PortAtStart.IsUpper, numberOfPortsUsedAfterThisOne, ref oneline);
                    portPoint = olBase.GetPortPoint(olRmCtrler.Ports, connection.PortAtStart);
                }
                else
                    olBase.MoveToCenter(side, 1, ref oneline, ref bottomY);
                // Port devices pass 0. Each plain device takes the next ConnectionsUsed value,
                // incremented before use, so plain devices get 1, 2, 3 in the order of
                // ConnectionsOut.
                ObjectId lineId = olBase.AddConnectionBetween(side, olRmCtrler, oneline, portPoint.HasValue ? 0 : ++olRmCtrler.ConnectionsUsed,
                                                            connection.LinetypeName, portPoint: portPoint);
                // Recording the extents and ids lets PlaceOnSheet measure and move this device and
                // its line with the controller.
                olRmCtrler.ExtentsCollection.Add(oneline.Extents);
                olRmCtrler.ObjectCollection.Add(oneline.BrId);
                olRmCtrler.ObjectCollection.Add(lineId);
            }
        }

        /// <summary>
        /// adds the switch on a smart port and the switches connected on from it, side by side 1 unit apart,
        /// moves them as one above or below the controller, and joins them to the port and to each other
        /// </summary>
        private static void AddSwitches(Database side, OnelineRmCtrlerBlk olRmCtrler, Connection connection, OnelineBlk first, int numberOfPortsUsedAfterThisOne)
        {
            List<OnelineBlk> switches = new List<OnelineBlk>() { first };
            // The chain follows the first switch-group connection out of the last switch. It stops
            // when there is none, when that switch has already been drawn, or when its block
            // cannot be added.
            for (Connection next = olBase.GetFirstConnectionFor(first.SymbolDevice, olSwitch.groupName); next != null && !next.SymbolAtEnd.HasOnelineBeenAdded;
                 next = olBase.GetFirstConnectionFor(next.SymbolAtEnd, olSwitch.groupName))
            {
                OnelineBlk last = switches.Last();
                // Each switch is placed one unit right of the previous block's extents: after a
                // switch at x 10 that is 4 wide, the next goes at x 15.
                OnelineBlk oneline = OnelineBlk.AddToDwg(side, last.Location + new Vector3d(last.Extents.Width() + 1, 0, 0), next.SymbolAtEnd);
                if (oneline == null)
                    break;
                switches.Add(oneline);
            }
            List<Extents2d> extents = switches.Select(s => s.Extents).ToList();
            List<ObjectId> objects = switches.Select(s => s.BrId).ToList();
            bool isUp = connection.PortAtStart.IsUpper;
            // The shift is the vector from the controller's location to the point that
            // MoveSmartPortSwitches returns. It is added to the connection points read from the
            // switch blocks below.
            Vector3d shift = olRmCtrler.Location.GetVectorTo(olBase.MoveSmartPortSwitches(side, isUp, numberOfPortsUsedAfterThisOne,
                                                                                         olRmCtrler.Location, 0, ref extents, ref objects));
            // The lines run between the last switch, the controller's port point and the first
            // switch, with isUp telling whether the port is an upper one.
            List<ObjectId> lines = olBase.AddConnectionBetweenSmartPortAndSwitches(side, ConnectionPoint(switches.Last()) + shift,
                olBase.GetPortPoint(olRmCtrler.Ports, connection.PortAtStart), ConnectionPoint(first) + shift, isUp, connection.LinetypeName);
            olRmCtrler.ExtentsCollection.AddRange(extents);
            olRmCtrler.ObjectCollection.AddRange(objects);
            olRmCtrler.ObjectCollection.AddRange(lines);
        }

        private static Point3d ConnectionPoint(OnelineBlk oneline)
        {
            // The first port of a block is its connection point, or its insertion point when it
            // has no ports.
            return oneline.Ports.Count > 0 ? oneline.Ports[0].Point : oneline.Location;
        }

        /// <summary>
        /// moves the room controller's group to the next free sections of the last sheet,
        /// or of a new sheet when it has no room. The sections of a sheet are side by side,
        /// and so are the sheets.
        /// </summary>
        private static void PlaceOnSheet(Database side, OnelineRmCtrlerBlk olRmCtrler, List<Sheet> sheets)
        {
            // The extents cover everything recorded in the controller's collections, so this must
            // follow the steps that fill them.
            Extents2d extents = olRmCtrler.MaxExtentsOfCollection;
            double height = extents.MaxPoint.Y - extents.MinPoint.Y;
            double sectionWidth = Sheet.sheetWidth / Sheet.totalSectionsOnSheet;
            Point3d center = new Point3d((extents.MinPoint.X + extents.MaxPoint.X) * 0.5, (extents.MinPoint.Y + extents.MaxPoint.Y) * 0.5, 0);
            // The width in sections rounds up: with sections 9 wide, a group 20 wide needs 3. The
            // height is counted in whole sheet heights.
            SheetPort port = new SheetPort(center, extents.Width(), height, null)
            {
                NumberOfSectionsWide = (int)Math.Ceiling(extents.Width() / sectionWidth),
                NumberOfSectionsHeight = (int)Math.Ceiling(height / Sheet.sheetHeight)
            };
            if (!sheets.Last().HasRoom(port))
                sheets.Add(new Sheet());
            Sheet sheet = sheets.Last();
            // Sections already used on this sheet are counted, so the new group takes the next
            // ones to their right.
            int firstSection = sheet.Ports.Sum(p => p.NumberOfSectionsNeeded);
            // Sheets sit side by side: the third sheet starts two sheet widths to the right of
            // topLeftPoint.
            double left = Sheet.topLeftPoint.X + (sheets.Count - 1) * Sheet.sheetWidth;
            for (int i = 0; i < port.NumberOfSectionsNeeded; i++)
            {
                Point3d topLeft = new Point3d(left + (firstSection + i) * sectionWidth, Sheet.topLeftPoint.Y, 0);
                // Section numbers start at 1 on each sheet: after a group using sections 1 and 2,
                // the next group starts at 3.
                port.Sections.Add(new SheetSection(topLeft, sectionWidth, Sheet.sheetHeight, firstSection + i + 1));
            }
            sheet.Ports.Add(port);
            Extents3d sections = new Extents3d(port.Sections.First().Extents.MinPoint, port.Sections.Last().Extents.MaxPoint);
            // The group's center is moved to the center of the span from its first section to its
            // last.
            olRmCtrler.MoveObjectCollection(side, center, sections.CenterPoint());
        }
    }
}
