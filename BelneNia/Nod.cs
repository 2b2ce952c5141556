/*
 * Keeps on/off flags as text in Xrecords in the drawing's named objects dictionary, one entry per
 * key. The setters write "true" or "false" through AddValue, and the readers parse them back
 * through GetValue. Both work inside the caller's transaction, so a write lasts only if the caller
 * commits it.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace BelneNia
{
    class Nod
    {
        /// <summary>
        /// Returns true when the WipeoutOnOff entry is missing, empty or not a boolean string, so a
        /// drawing where it was never set reads as on.
        /// </summary>
        public static bool Frame(Transaction trans, Database db)
        {
            string value = GetValue(trans, db, "WipeoutOnOff");
            if (string.IsNullOrEmpty(value)) return true;

            bool retVal;
            try
            {
                retVal = Convert.ToBoolean(value);
            }
            catch
            {
                return true;
            }
            return retVal;
        }
        /// <summary>
        /// Reads the DefaultRangeOff key with the same fallback to true; DefaultRangeOn stores
        /// "true" under that same key.
        /// </summary>
        public static bool DefaultRange(Transaction trans, Database db)
        {
            string value = GetValue(trans, db, "DefaultRangeOff");
            if (string.IsNullOrEmpty(value)) return true;

            bool retVal;
            try
            {
                retVal = Convert.ToBoolean(value);
            }
            catch
            {
                return true;
            }
            return retVal;
        }
        public static void FrameOn(Transaction trans, Database db)
        {
            AddValue(trans, db, "WipeoutOnOff", "true");
        }
        public static void FrameOff(Transaction trans, Database db)
        {
            AddValue(trans, db, "WipeoutOnOff", "false");
        }
        public static void DefaultRangeOn(Transaction trans, Database db)
        {
            AddValue(trans, db, "DefaultRangeOff", "true");
        }
        public static void DefaultRangeOff(Transaction trans, Database db)
        {
            AddValue(trans, db, "DefaultRangeOff", "false");
        }

        /// <summary>
        /// Returns "" when the key is absent; otherwise it returns the first value of the Xrecord's
        /// data as text.
        /// </summary>
        private static string GetValue(Transaction trans, Database db, string key)
        {
            string value = "";
            using (
                DBDictionary dBDictionary =
                    (DBDictionary)trans.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead))
            {
                if (!dBDictionary.Contains(key)) return "";
                Xrecord entity = (Xrecord)trans.GetObject(dBDictionary.GetAt(key), OpenMode.ForRead);
                TypedValue oVal = entity.Data.AsArray()[0];
                value = oVal.Value.ToString();
            }

            return value;
        }

        /// <summary>
        /// SetAt replaces any entry already stored under the key, so repeated calls leave one
        /// Xrecord per key. The dictionary is opened for write only for the insertion, and the new
        /// Xrecord is registered with the transaction so that it is saved on commit.
        /// </summary>
        private static void AddValue(Transaction trans, Database db, string key, string value)
        {
            using (
                DBDictionary dBDictionary =
                    (DBDictionary)trans.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead))
            {
                dBDictionary.UpgradeOpen();
                ResultBuffer oBuffer = new ResultBuffer();
                oBuffer.Add(new TypedValue((int)DxfCode.Text, value));
                Xrecord entity = new Xrecord();
                entity.Data = oBuffer;
                dBDictionary.SetAt(key, entity);
                trans.AddNewlyCreatedDBObject(entity, true);
                dBDictionary.DowngradeOpen();
            }

        }

    }
}
