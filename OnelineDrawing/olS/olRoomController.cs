/*
 * Places a room controller block at the origin and seeds its object and extents collections with
 * that block, so later moves and boxing include it. It then counts the block's outgoing
 * connections whose far-end symbol is in one of five groups, and passes that count to
 * SetVisibility. GetControllers selects controller symbols from a full symbol list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SymbolMan;
using acad = Autodesk.AutoCAD.ApplicationServices.Application;

namespace OnelineDrawing
{
    class olRoomController:olBase
    {
        internal static string groupName = "RMCONTROLLER";

        internal static int maxNumberOfComs = 4;

        public static OnelineRmCtrlerBlk AddToDwg(Database db, Symbol symRoomController, ObjectId labelLayerId)
        {
            OnelineRmCtrlerBlk roomCtrlerBlk = OnelineRmCtrlerBlk.CtrlAddToDwg(db, new Point3d(0,0,0), symRoomController);
            if (roomCtrlerBlk == null)
                return null;
            // Seeding both collections with the block itself means MoveObjectCollection and AddBox
            // act on it along with anything else added to them.
            roomCtrlerBlk.ExtentsCollection.Add(roomCtrlerBlk.Extents);
            roomCtrlerBlk.ObjectCollection.Add(roomCtrlerBlk.BrId);
            int connectionsCount = ConnectionsThatCount(roomCtrlerBlk.SymbolDevice.ConnectionsOut);
            SetVisibility(db, roomCtrlerBlk, connectionsCount);
            
            return roomCtrlerBlk;
        }

        internal static List<Symbol> GetControllers(List<Symbol> allSymbols)
        {
            // A symbol counts as a controller if its upper-cased group name contains RMCONTROLLER,
            // or if it has any ports at all.
            List<Symbol> controllers = allSymbols.Where(s => s.GroupName.ToUpper().Contains(groupName) || s.Ports.Count > 0).ToList();
            // Where never returns null, so this turns an empty match into null for callers.
            if (controllers == null || controllers.Count < 1)
                return null;
            return controllers;

        }

        private static int ConnectionsThatCount(List<Connection> connections)
        {
            List<string> groupNames = new List<string>();
            groupNames.Add(olRoomController.groupName.ToUpper());
            groupNames.Add(olBridge.groupName.ToUpper());
            groupNames.Add(olOccupancySensor.groupName.ToUpper());
            groupNames.Add(olSwitch.groupName.ToUpper());
            groupNames.Add(olPhotoCell.groupName.ToUpper());

            // Unlike the substring test in GetControllers, this needs the upper-cased group name
            // at the connection's far end to equal one of the listed names exactly.
            return connections.Count(c => groupNames.Contains(c.SymbolAtEnd.GroupName.ToUpper()));
            
        }

    }
}
