/*
 * Serialises one palette tool into the open Tools element of a tab file. Write hands off to
 * WriteTool, which emits the item id, name, images and description. It then writes a macro that
 * passes the drawing path and four options to a fixed command.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Xml;

namespace FenlaNix
{
    class Tool
    {
        public string Name{ get; set; }
        public string Description { get; set;}
        public string ImageFile16 { get; set;}
        public string ImageFile32{ get; set;}
        public string ImageFile64{ get; set;}
        public string DwgFile { get; set;}
        public string Option1 { get; set;}
        public string Option2 { get; set;}
        public string Option3 { get; set;}
        public string Option4 { get; set;}

        public void Write(XmlWriter writer, Guid TabGuid)
        {
            WriteTool(writer, this, TabGuid);
        }

        private static void WriteTool( XmlWriter writer,Tool cTool, Guid TabGuid)
        {
            // A null DwgFile skips the tool entirely, so the tab file gets no element for it.
            if ( cTool.DwgFile == null ) return ;

            writer.WriteStartElement("Tool");
            writer.WriteAttributeString("Revision", "20.0.1");
            writer.WriteAttributeString("option", "0");
            writer.WriteStartElement("ItemID");
            // A new GUID is made on every write, so a tool's id changes each time the palettes are
            // regenerated.
            writer.WriteAttributeString("idValue", "{" + Guid.NewGuid().ToString() + "}");
            writer.WriteEndElement();
            writer.WriteStartElement("Properties");
            writer.WriteElementString("ItemName", cTool.Name );
            writer.WriteStartElement("Images");
            writer.WriteAttributeString("option", "0");

            // Each size is listed twice with the same file, once as the light image and once with
            // IsDark true. writeImage leaves out any size whose file is null or empty.
            writeImage(writer, "16", cTool.ImageFile16, false);
            writeImage(writer, "16", cTool.ImageFile16, true);
            writeImage(writer, "32", cTool.ImageFile32, false);
            writeImage(writer, "32", cTool.ImageFile32, true);
            writeImage(writer, "64", cTool.ImageFile64, false);
            writeImage(writer, "64", cTool.ImageFile64, true);
                        
            writer.WriteEndElement();
            writer.WriteElementString("Description", cTool.Description);
            // Closes Properties, so Description sits inside it next to Images.
            writer.WriteEndElement();
            writer.WriteElementString("ToolType", "1");
            writer.WriteStartElement("StockToolRef");
            writer.WriteAttributeString("idValue", "{2AE7120B-CEE4-47A5-9B50-EF9F3ADE24AC}");
            writer.WriteEndElement();
            writer.WriteStartElement("Data");
            writer.WriteStartElement("Macro");
            // WriteRaw emits the CDATA text without escaping. Fields are joined with semicolons,
            // and backslashes become forward slashes. A null option adds nothing, so DwgFile
            // C:\a\b.dwg with Option1 x and the other options null gives ;C:/a/b.dwg;x;;;; after
            // the command name.
            writer.WriteRaw("<" + "![CDATA[Quavavan_PaletteCommand;" + cTool.DwgFile.Replace("\\", "/") + ";" + cTool.Option1 + ";" + cTool.Option2 + ";" + cTool.Option3 + ";" + cTool.Option4 + ";]" + "]>");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// size fills both cx and cy, so every image is square.
        /// </summary>
        private static void writeImage(XmlWriter writer, string size, string imageFile, bool isDark)
        {
            if (imageFile == "" || imageFile == null ) return;
            writer.WriteStartElement("Image");
            writer.WriteAttributeString("cx", size);
            writer.WriteAttributeString("cy", size);
            if (isDark) writer.WriteAttributeString("IsDark", "true");
            else writer.WriteAttributeString("IsDark", "false");
            writer.WriteAttributeString("src", imageFile);
            writer.WriteEndElement();
        }
    } //class
} //namespace
