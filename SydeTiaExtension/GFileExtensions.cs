/*
 * Derives file paths from an AutoCAD document's name. FileInfo is the base that the full-path and
 * directory helpers go through. When the name cannot be turned into a FileInfo, FileInfo places it
 * in a fixed temp directory. AddIndexToExistingFile finds a free file name by numbering.
 */
using Autodesk.AutoCAD.ApplicationServices;
using System.IO;

namespace SydeTiaExtension
{
    public static class GFileExtensions
    {
        /// <summary>
        /// For example, a document named Plan.dwg with extension ".pdf" yields Plan.pdf in the same
        /// directory.
        /// </summary>
        public static FileInfo FullNameWithNewExt(this Document doc, string extension)
        {
            var ap = doc.FileInfo();
            return new FileInfo(Path.ChangeExtension(ap.FullName, extension));
        }
        /// <summary>
        /// Only the bare name is used, so the result has no directory.
        /// </summary>
        public static string NameWithNewExt(this Document doc, string extension)
        {
            return Path.ChangeExtension(doc.NameWithoutExtAndNoPath(), extension);
        }

        /// <summary>
        /// The temp directory is created on every call if missing, even when the document name
        /// resolves without it. If the FileInfo constructor throws for the document name, the name
        /// is combined with the temp directory instead.
        /// </summary>
        public static FileInfo FileInfo(this Document doc)
        {
            var directoryInfo = new DirectoryInfo("C:\\Temp\\");
            if (!directoryInfo.Exists) directoryInfo.Create();

            FileInfo dwg;
            try
            {
                 dwg = new FileInfo(doc.Name);
            }
            catch
            {
                 dwg = new FileInfo(Path.Combine(directoryInfo.FullName, doc.Name));
            }
            return dwg;
        }
        public static DirectoryInfo WorkingDirectory(this Document doc)
        {
            return doc.FileInfo().Directory;
        }
        public static string NameWithoutExtAndNoPath(this Document doc)
        {
            return Path.GetFileNameWithoutExtension(doc.Name);
        }

        /// <summary>
        /// Each candidate is built from the original base name, so the names tried are "Plan
        /// (1).dwg", then "Plan (2).dwg", and so on, not "Plan (1) (2).dwg". A file that does not
        /// exist is returned unchanged.
        /// </summary>
        public static FileInfo AddIndexToExistingFile(this FileInfo file)
        {
            var i = 1;
            var fn = Path.GetFileNameWithoutExtension(file.Name);

            while (File.Exists(file.FullName))
            {
                file = new FileInfo(Path.Combine(file.Directory.FullName, $"{fn} ({i++}){file.Extension}"));
            }
            return file;
        }
    }
}
