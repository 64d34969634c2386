// Stand-in for the host's core helper library (CoreHelper): the data-format converter and the
// action blob check that the host performs before it stores an action.
using System;
using System.IO;
using System.Xml;

namespace CoreHelper
{
    public static class ServerActionConverter
    {
        /// <summary>
        /// The host converts a blob between data formats; the stand-in has no converters and hands
        /// the blob back unchanged.
        /// </summary>
        public static byte[] Convert(short datatypecode, short fromFmt, short toFmt, byte[] data)
        {
            return data;
        }
    }

    public static class NoahValidateXMLFormat
    {
        /// <summary>
        /// True when the blob is well-formed XML, else false with the parser's message.
        /// </summary>
        public static bool ValidateActionBlob(byte[] blob, short datatypecode, short dataformat, ref string error)
        {
            try
            {
                var doc = new XmlDocument { XmlResolver = null };
                using (var ms = new MemoryStream(blob ?? new byte[0]))
                    doc.Load(ms);
                return true;
            }
            catch (XmlException ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
