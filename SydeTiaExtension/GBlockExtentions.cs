using Autodesk.AutoCAD.DatabaseServices;

namespace SydeTiaExtension
{

	public static class GBlockExtentions
	{
        /// <summary>
        /// Returns the first attribute whose tag starts with the given prefix, ignoring case, or an
        /// empty string if none matches. When several tags share the prefix, the attribute
        /// collection order decides the winner.
        /// </summary>
        public static string AttGetValueStartsWith(this BlockReference br, Transaction trans, string tag)
        {
            var result = "";

            //cycle the mCadAttributes
            foreach (ObjectId objId in br.AttributeCollection)
            {
                var attRef = (AttributeReference)trans.GetObject(objId, OpenMode.ForRead);

                //allow for the tags to differ by case
                if (!attRef.Tag.ToUpper().StartsWith(tag.ToUpper())) continue;

                //quit checking
                result = attRef.TextString;
                break;
            }
            return result;
        }
    
        /// <summary>
        /// Exact tag match, ignoring case. A missing tag and an empty value both return an empty
        /// string.
        /// </summary>
        public static string AttGetValue(this BlockReference br, Transaction trans, string tag)
        {
            var result = "";

            //cycle the mCadAttributes
            foreach (ObjectId objId in br.AttributeCollection)
            {
                var attRef = (AttributeReference)trans.GetObject(objId, OpenMode.ForRead);

                //allow for the tags to differ by case
                if (attRef.Tag.ToUpper() != tag.ToUpper()) continue;

                //quit checking
                result = attRef.TextString;
                break;
            }
            return result;
        }

        /// <summary>
        /// Writes only the first attribute whose tag starts with the prefix. Nothing is written
        /// when none match.
        /// </summary>
        public static void AttUpdateStartsWith(this BlockReference br, Transaction trans, string tag, string value)
        {
            //cycle the mCadAttributes
            foreach (ObjectId objId in br.AttributeCollection)
            {
                // Opened for read so that only the matching attribute is ever upgraded to write.
                var attRef = (AttributeReference)trans.GetObject(objId, OpenMode.ForRead);

                //allow for the tags to differ by case
                if (!attRef.Tag.ToUpper().StartsWith(tag.ToUpper())) continue;
                
                //quit checking
                attRef.UpgradeOpen();
                attRef.TextString = value;
                // Return the attribute to read mode, as it was opened.
                attRef.DowngradeOpen();
                break;

            }
        }

        /// <summary>
        /// Same as AttUpdateStartsWith, but the whole tag must match, ignoring case.
        /// </summary>
        public static void AttUpdate(this BlockReference br, Transaction trans, string tag, string value)
        {
            //cycle the mCadAttributes
            foreach (ObjectId objId in br.AttributeCollection)
            {
                var attRef = (AttributeReference)trans.GetObject(objId, OpenMode.ForRead);

                //allow for the tags to differ by case
                if (attRef.Tag.ToUpper() != tag.ToUpper()) continue;

                //quit checking
                attRef.UpgradeOpen();
                attRef.TextString = value;
                attRef.DowngradeOpen();
                break;

            }
        }

    }
}
