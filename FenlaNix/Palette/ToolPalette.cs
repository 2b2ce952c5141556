/*
 * Writes a tool palette catalog: a top-level .atc file that lists each tab by id and relative URL,
 * plus one file per tab in a Palettes subfolder. Write creates that subfolder if needed, then
 * fills the catalog with WriteHeader, WriteTabs and WriteFooter in order. The header leaves
 * Catalog and Palettes open for the tab entries, and the footer closes them. Each tab file is
 * written while the catalog writer is still open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace FenlaNix
{
    class ToolPalette
    {
        public string Name { get; set; }
        public List<Tab> Tabs { get; set; }

        public void Write(DirectoryInfo corePaletteFolder)
        {
            // Must exist before any tab is written, because Tab.Write puts its file here and does
            // not create the folder.
            DirectoryInfo folder = new DirectoryInfo(Path.Combine(corePaletteFolder.FullName, "Palettes"));
            if (!folder.Exists) folder.Create();
            // The catalog goes into corePaletteFolder, one level above the tab files, which is
            // where the relative href in WriteTabs is resolved from.
            XmlWriter writer = GetWriter(this.Name, corePaletteFolder);
            WriteHeader(writer);
            WriteTabs(writer, this, folder );
            WriteFooter(writer);
            writer.Close();
        }

        private static XmlWriter GetWriter(string PaletteName, DirectoryInfo folder)
        {
            string file = Path.Combine(folder.FullName, PaletteName + ".atc");
            XmlWriterSettings setting = new XmlWriterSettings();
            setting.Indent = true;
            setting.OmitXmlDeclaration = true;
            try
            {
                return XmlWriter.Create(file, setting);
            }
            catch
            {
                return null;
            }
        }

        private static void WriteHeader(XmlWriter writer)
        {
            writer.WriteStartElement("Catalog");
            writer.WriteAttributeString("Revision", "20.0.1");
            writer.WriteAttributeString("option", "0");
            writer.WriteStartElement("ItemID");
            // The catalog gets a fresh GUID on every write.
            writer.WriteAttributeString("idValue", "{" + Guid.NewGuid().ToString() + "}");
            writer.WriteEndElement();
            writer.WriteStartElement("Properties");
            writer.WriteStartElement("Images");
            writer.WriteAttributeString("option", "0");
            writer.WriteEndElement();
            writer.WriteStartElement("Time");
            writer.WriteAttributeString("createdUniversalDateTime", "2015-07-21T21:04:51");
            writer.WriteAttributeString("modifiedUniversalDateTime", "2015-07-21T21:04:51");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("Tools");
            writer.WriteEndElement();
            writer.WriteStartElement("Palettes");

        }

        /// <summary>
        /// For each tab, writes a catalog entry using the same TabGuid the tab file uses as its own
        /// id, then writes that tab's file. A tab named Doors yields href Palettes\Doors.atc.
        /// </summary>
        public static void WriteTabs(XmlWriter writer, ToolPalette palette, DirectoryInfo folder)
        {
            foreach (var cTab in palette.Tabs)
            {
                writer.WriteStartElement("Palette");
                writer.WriteAttributeString("Revision", "20.0.1");
                writer.WriteAttributeString("option", "0");
                writer.WriteStartElement("ItemID");
                writer.WriteAttributeString("idValue", "{" + cTab.TabGuid.ToString() + "}");
                writer.WriteEndElement();
                writer.WriteStartElement("Url");
                writer.WriteAttributeString("href", @"Palettes\" + cTab.Name + ".atc");
                writer.WriteEndElement();
                writer.WriteStartElement("Properties");
                writer.WriteElementString("ItemName", cTab.Name);
                writer.WriteStartElement("Images");
                writer.WriteAttributeString("option", "0");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();

                cTab.Write(folder);
                
            }
        }

        /// <summary>
        /// Closes Palettes, adds the empty sections inside Catalog, then closes Catalog.
        /// </summary>
        public static void WriteFooter(XmlWriter writer)
        {
            writer.WriteEndElement();
            writer.WriteStartElement("Packages");
            writer.WriteEndElement();
            writer.WriteStartElement("Categories");
            writer.WriteEndElement();
            writer.WriteStartElement("StockTools");
            writer.WriteEndElement();
            writer.WriteStartElement("Catalogs");
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
    } //class
}//namespace
