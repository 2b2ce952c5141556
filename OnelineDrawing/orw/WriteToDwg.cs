using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using acad = Autodesk.AutoCAD.ApplicationServices.Application;
using System.IO;

namespace OnelineDrawing
{
    class WriteToDwg
    {

        /// <summary>
        /// this will insert the block and returns its object id
        /// </summary>
        /// <param name="db"></param>
        /// <param name="drawing"></param>
        /// <param name="insertPnt"></param>
        public static ObjectId InsertDrawing(Database db, FileInfo drawing, Point3d insertPnt)
        {
            // Returns ObjectId.Null if either step fails. The block always lands in model space
            // through InsertBlock, not in the current space.
            ObjectId btrId = ImportDrawing(db, drawing);
            if (btrId == ObjectId.Null)
                return ObjectId.Null;
            ObjectId brId = InsertBlock(db, btrId, insertPnt);
            if (brId == ObjectId.Null)
                return ObjectId.Null;
            return brId;
        }

        /// <summary>
        /// this will import the drawing into the current drawing and then return its block table record id.
        /// if it can't import it, it returns ObjectId.Null
        /// </summary>
        /// <param name="db"></param>
        /// <param name="drawingFile"></param>
        /// <returns></returns>
        public static ObjectId ImportDrawing( Database db, FileInfo drawingFile )
        {
            ObjectId retId = ObjectId.Null;
            string blkName =  Path.GetFileNameWithoutExtension( drawingFile.Name );
            string dwgFilePath = drawingFile.FullName;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockTable _BlockTable = (BlockTable)trans.GetObject( db.BlockTableId , OpenMode.ForRead );
                // An existing block with the file's base name is reused without reading the file,
                // so a changed drawing on disk never replaces a definition already in this
                // database.
                if (_BlockTable.Has(blkName))
                    return _BlockTable[blkName];
                try
                {
                    using (Database blockDb = new Database(false, true))
                    {
                        // Passing true allows code page conversion, and an empty string is used as
                        // the password.
                        blockDb.ReadDwgFile(dwgFilePath, FileOpenMode.OpenForReadAndAllShare, true, "");
                        // Creates a block definition named after the file. Passing true keeps
                        // blockDb usable, and it is disposed right after.
                        retId = db.Insert(blkName, blockDb, true);
                    }
                }
                catch (Exception e)
                {
                    // Any read or insert failure is shown to the user and ends the call without
                    // committing.
                    LantaTix.Base.ShowWarning(blkName + " cound not be inserted\n\n" + e.Message, "");
                    return ObjectId.Null;
                }
                trans.Commit();
            }
            return retId;
        }

        /// <summary>
        /// this will insert the block into the current space and then insert the block in the correct way...
        /// </summary>
        /// <param name="side"></param>
        /// <param name="btrId"></param>
        /// <param name="insertPnt"></param>
        /// <returns></returns>
        internal static ObjectId InsertBlockCurrentSpace(Database side, ObjectId btrId, Point3d insertPnt)
        {
            ObjectId brId = ObjectId.Null;
            using (Transaction trans = side.TransactionManager.StartTransaction())
            {
                BlockTable _BlockTable = (BlockTable)trans.GetObject( side.BlockTableId , OpenMode.ForRead );
                using (BlockTableRecord _BlockTableRecord = (BlockTableRecord)trans.GetObject(side.CurrentSpaceId, OpenMode.ForWrite))
                {
                    BlockReference _BlockReference = new BlockReference(insertPnt, btrId);
                    brId = _BlockTableRecord.AppendEntity(_BlockReference);
                    trans.AddNewlyCreatedDBObject(_BlockReference, true);
                }
                trans.Commit();
            }
            // Attributes are added in a second transaction, after the new reference has been
            // committed, and are reopened by id.
            using (Transaction trans = side.TransactionManager.StartTransaction())
            {
                AddAttributeReferences(trans, brId, btrId);
                trans.Commit();
            }
            return brId;
        }

        /// <summary>
        /// inserts  block into model space
        /// </summary>
        /// <param name="btrId"></param>
        /// <param name="insertPnt"></param>
        /// <returns></returns>
        internal static ObjectId InsertBlock(Database side, ObjectId btrId, Point3d insertPnt)
        {
            ObjectId brId = ObjectId.Null;
            using (Transaction trans = side.TransactionManager.StartTransaction())
            {
                BlockTable _BlockTable = (BlockTable)trans.GetObject(side.BlockTableId, OpenMode.ForRead);
                using (BlockTableRecord _BlockTableRecord = (BlockTableRecord)trans.GetObject(_BlockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite))
                {
                    BlockReference _BlockReference = new BlockReference(insertPnt, btrId);
                    brId = _BlockTableRecord.AppendEntity(_BlockReference);
                    trans.AddNewlyCreatedDBObject(_BlockReference, true);
                }
                trans.Commit();
            }
            using (Transaction trans = side.TransactionManager.StartTransaction())
            {
                AddAttributeReferences(trans, brId, btrId);
                trans.Commit();
            }
            return brId;
        }



        /// <summary>
        /// this thing is needed because the AttributeReferences DON'T update themselves, 
        /// and you can call blockRef.RecordGraphicsModified(true);all you want, 
        /// but that still doesn't change the attributeReferences inside the brId!!!
        /// needed to make it all work when TextString changes...
        /// this needs the ObjectIdS of the BlockReferences...
        /// </summary>
        /// <param name="brId"></param>
        private static void AddAttributeReferences(Transaction trans, ObjectId brId, ObjectId btrId)
        {
            BlockTableRecord btr = (BlockTableRecord)trans.GetObject( btrId , OpenMode.ForRead );
            using ( BlockReference br = (BlockReference)trans.GetObject( brId , OpenMode.ForWrite ) )
            {
                // Adds one AttributeReference for each AttributeDefinition in the definition. Text
                // comes from the definition's default, and the position is mapped by the
                // reference's transform.
                foreach ( ObjectId ob in btr )
                {
                    DBObject sub = trans.GetObject( ob , OpenMode.ForRead );
                    if ( sub is AttributeDefinition )
                    {
                        AttributeDefinition ad = sub as AttributeDefinition;
                        AttributeReference ar = new AttributeReference();
                        ar.SetAttributeFromBlock( ad , br.BlockTransform );
                        ar.Position = ad.Position.TransformBy( br.BlockTransform );
                        ar.Justify = ad.Justify;
                        ar.TextString = ad.TextString;
                        try
                        {
                            // If an append fails, that attribute is skipped so the rest still get
                            // added.
                            br.AttributeCollection.AppendAttribute( ar );
                            trans.AddNewlyCreatedDBObject( ar , true );
                        }
                        catch
                        {

                            continue;
                        }
                    }
                }
            }
        }
    }
}
