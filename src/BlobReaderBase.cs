/*
 * Reads length-prefixed blobs from a file or from an in-memory byte array, using a single
 * BinaryReader over whichever stream was opened. Each blob starts with a 32-bit total length that
 * counts its own 8-byte header. A 32-bit type follows, and its high bit marks a compressed payload
 * that is preceded by a 32-bit original length. ReadBlob seeks to an offset, parses this header
 * and returns the payload, inflating it through Compression when the flag is set. Close shuts the
 * streams, while Dispose releases and nulls them, so any read after Dispose fails.
 */
using System;
using System.IO;

namespace NoahWebIntegration
{
    /// <summary>
    /// Summary description for clsBlobReader.
    /// </summary>
    internal class BlobReaderBase : IDisposable
    {
        private FileStream m_fs;
        private MemoryStream m_ms;
        private BinaryReader m_rdr;
        private bool _disposed;

        internal BlobReaderBase(string filename)
        {
            m_fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            m_rdr = new BinaryReader(m_fs);
        }

        internal BlobReaderBase(byte[] data)
        {
            m_ms = new MemoryStream(data);
            m_rdr = new BinaryReader(m_ms);
        }

        internal void Close()
        {
            if (m_fs != null)
                m_fs.Close();
            if (m_ms != null)
                m_ms.Close();
            if (m_rdr != null)
                m_rdr.Close();
        }

        #region IDisposable Members

        public void Dispose()
        {
            InternalDispose(true);
        }

        private void InternalDispose(bool disposing)
        {
            // The flag makes a second Dispose call do nothing, because the fields are already
            // null.
            if (!_disposed)
            {
                if (disposing)
                {
                    // Free other state (managed objects).
                    GC.SuppressFinalize(this);
                    if (m_fs != null)
                    {
                        m_fs.Dispose();
                        m_fs = null;
                    }
                    if (m_rdr != null)
                    {
                        m_rdr.Dispose();
                        m_rdr = null;
                    }
                    if (m_ms != null)
                    {
                        m_ms.Dispose();
                        m_ms = null;
                    }
                }
                _disposed = true;
            }
        }
        #endregion

        /// <summary>
        /// The caller passes the absolute offset where the blob's length field starts, for example
        /// a position returned earlier by BlobWriterBase.WriteBlob.
        /// </summary>
        internal byte[] ReadBlob(long offset)
        {
            m_rdr.BaseStream.Position = offset;
            int iLength = m_rdr.ReadInt32();
            byte[] data;
            // A stored length of 8 or less means there is no payload. For example, a length of 8
            // returns null and leaves the stream just after the length field, with the type not
            // yet read.
            if (iLength - 8 < 1)
                return null;
            uint type = m_rdr.ReadUInt32();
            if ((type & 0x80000000) != 0)
            {
                // This consumes the original-length field so the compressed bytes are read from
                // after it. For a length of 112, it reads 112 - 12 = 100 bytes.
                int iOrigLength = m_rdr.ReadInt32();
                data = m_rdr.ReadBytes(iLength - 8 - 4);
                data = Compression.Decompress(data);
            }
            else
            {
                // For example, a length of 108 yields a 100-byte payload.
                data = m_rdr.ReadBytes(iLength - 8);
            }

            return data;
        }

        /// <summary>
        /// Seeks or reports the underlying stream directly. ReadBlob sets the position itself from
        /// its offset, so this is only needed for other reads.
        /// </summary>
        internal long Position
        {
            set
            {
                m_rdr.BaseStream.Position = value;
            }
            get
            {
                return m_rdr.BaseStream.Position;
            }
        }

    }
}
