using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Globalization;

namespace NoahWebIntegration
{

    /// <summary>
    /// Instance of NoahXmlWriter. This class extends the XmlWriter object to un small way
    /// allowing for a more precise and focused use of this object set for export operations.
    /// Works someting like a StringBuilder object
    /// </summary>
    internal class NoahXmlWriter : IDisposable
    {

        private XmlWriter output;
        private bool _disposed = false;

        /// <summary>
        /// Constructor for the NoahXmlWriter using System.IO.Stream as input
        /// </summary>
        internal NoahXmlWriter(Stream stream)
        {
            XmlWriterSettings xws = new XmlWriterSettings();
            xws.Encoding = Encoding.UTF8;
            output = XmlWriter.Create(stream, xws);
        }

        /// <summary>
        /// Nails down the file and closes the file handle for writing and file activities
        /// this causes a flush if the xmlwriter has data remaing
        /// </summary>
        internal void Close()
        {
            if (output != null)
            {
                output.Flush();
                output.Close();
                output = null;
            }
        }

        /// <summary>
        /// Implementations of the IDisposable interface dispose method
        /// </summary>
        public void Dispose()
        {
            InternalDispose(true);
        }

        /// <summary>
        /// Handles the Disposing of the class when the disposing parameter is set
        /// </summary>
        private void InternalDispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    GC.SuppressFinalize(this);
                    if (output != null)
                    {
                        this.output.Close();
                        output = null;
                    }
                }
            }
            this._disposed = true;
        }

        /// <summary>
        /// Writes an attribute for the xml object
        /// </summary>
        internal void WriteAttributeString(string attributename, String value)
        {
            if (!String.IsNullOrEmpty(value))
                this.output.WriteAttributeString(attributename, value);
        }

        /// <summary>
        /// Writes an attribute for the xml object
        /// </summary>
        internal void WriteAttributeString(string attributename, System.DateTime value, bool bIncludeTime, bool AsNoah3)
        {
            String sFormat = "yyyy-MM-ddTHH:mm:ss";
            String sFormatNoTime = "yyyy-MM-dd";

            if (AsNoah3)
            {
                sFormat = "yyyyMMddTHH:mm:ss";
                sFormatNoTime = "yyyyMMdd";
            }

            if (!(value == DateTime.MinValue))
            {
                if (true == bIncludeTime)
                    this.WriteAttributeString(attributename, value.ToString(sFormat, System.Globalization.CultureInfo.InvariantCulture));
                else
                    this.WriteAttributeString(attributename, value.ToString(sFormatNoTime, System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Writes an attribute for the xml object
        /// </summary>
        internal void WriteAttributeString(string attributename, System.DateTime value, bool AsNoah3)
        {
            this.WriteAttributeString(attributename, value, true, AsNoah3);
        }

        /// <summary>
        /// Writes an attribute for the xml object
        /// </summary>
        internal void WriteAttributeString(string attributename, Boolean value)
        {
            this.WriteAttributeString(attributename, value ? "true" : "false");
        }

        /// <summary>
        /// Writes an element string value for the xml object
        /// </summary>
        internal void WriteElementString(string elementname, string value)
        {
            if (!String.IsNullOrEmpty(value))
                this.output.WriteElementString(elementname, value);
        }

        /// <summary>
        /// Writes an element string value for the xml object
        /// </summary>
        internal void WriteElementString(string elementname, System.DateTime value, bool bIncludeTime)
        {
            String sFormat = "yyyy-MM-ddTHH:mm:ss";
            String sFormatNoTime = "yyyy-MM-dd";
            if (!(value == DateTime.MinValue))
            {
                if (true == bIncludeTime)
                    this.WriteElementString(elementname, value.ToString(sFormat, System.Globalization.CultureInfo.InvariantCulture));
                else
                    this.WriteElementString(elementname, value.ToString(sFormatNoTime, System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Writes an element string value for the xml object
        /// </summary>
        internal void WriteElementString(string elementname, System.DateTime value)
        {
            this.WriteElementString(elementname, value, true);
        }

        /// <summary>
        /// Writes a start XML element for the xml object
        /// </summary>
        internal void WriteStartElement(string name)
        {
            this.output.WriteStartElement(name);
        }

        /// <summary>
        /// Writes a end XML element for the xml object
        /// </summary>
        internal void WriteEndElement()
        {
            this.output.WriteEndElement();
        }

        /// <summary>
        /// Writes a new XML document for the xml object
        /// </summary>
        internal void WriteStartDocument()
        {
            this.output.WriteStartDocument();
        }

        /// <summary>
        /// Ends a XML document for the xml object
        /// </summary>
        internal void WriteEndDocument()
        {
            this.output.WriteEndDocument();
        }

        /// <summary>
        /// Writes the a binary hex string for the xml object.
        /// </summary>
        internal void WriteBinHex(byte[] data, int offset, int length)
        {
            this.output.WriteBinHex(data, offset, length);
        }

        /// <summary>
        /// Writes the a Base64 string for the xml object
        /// </summary>
        internal void WriteBase64(byte[] data, int offset, int length)
        {
            this.output.WriteBase64(data, offset, length);
        }

        /// <summary>
        /// Writes the a Base64 encoded string for the xml object
        /// </summary>
        internal void WriteBase64Element(string name, byte[] data)
        {
            output.WriteStartElement(name);
            output.WriteBase64(data, 0, data.Length);
            output.WriteEndElement();
        }
    }
}
