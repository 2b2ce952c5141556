/*
 * Writes one palette tab as its own .atc XML file. Write opens the file, then calls WriteHeader,
 * WriteTools and WriteFooter in that order. The header leaves the Palette and Tools elements open,
 * each Tool adds its element inside Tools, and the footer closes both, so the three calls must
 * stay in this sequence. The tab GUID is written as the item id, the same id ToolPalette uses when
 * it refers to this tab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace FenlaNix
{
    class Tab
    {
        public Guid TabGuid {get;set;}
        public string Name {get;set;}
        public List<Tool> tools { get; set; }

        public void Write( DirectoryInfo folder )
        {
            XmlWriter writer = GetWriter(this.Name ,folder );
            WriteHeader(writer, this);
            WriteTools(writer, this);
            WriteFooter(writer);
            writer.Close();
        }


        public static XmlWriter GetWriter(string TabName, DirectoryInfo folder)
        {
            // The file is named after the tab, so two tabs with the same name write to the same
            // path. Returns null if the file cannot be created.
            string file = Path.Combine(folder.FullName, TabName + ".atc");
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

        private static void WriteHeader(XmlWriter writer, Tab cTab)
        {
            writer.WriteStartElement("Palette");
            writer.WriteAttributeString("FileRevision", "20.0.0");
            writer.WriteAttributeString("Revision", "20.0.1");
            writer.WriteAttributeString("option", "0");
            writer.WriteStartElement("ItemID");
            writer.WriteAttributeString("idValue", "{" + cTab.TabGuid.ToString() + "}");
            writer.WriteEndElement();
            writer.WriteStartElement("Properties");
            writer.WriteElementString("ItemName", cTab.Name);
            writer.WriteStartElement("Images");
            writer.WriteAttributeString("option", "0");
            writer.WriteEndElement();
            writer.WriteStartElement("Time");
            writer.WriteAttributeString("createdUniversalDateTime", "2015-07-21T21:04:51");
            writer.WriteAttributeString("modifiedUniversalDateTime", "2015-07-21T21:04:51");
            writer.WriteEndElement();
            writer.WriteEndElement();
            // Left open here; WriteFooter closes it after all tools have been written.
            writer.WriteStartElement("Tools");

        }

        public static void WriteTools(XmlWriter writer, Tab cTab)
        {
            foreach (var tool in cTab.tools)
            {
                tool.Write( writer, cTab.TabGuid );
            }
        }

        /// <summary>
        /// The first end closes Tools. The empty sections follow inside Palette, and the last end
        /// closes Palette.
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
} //namespace
