/*
 * Writes blobs in the layout that BlobReaderBase reads, either to a newly created file (an
 * existing one is truncated) or to an internal memory stream. WriteBlob writes, in order, a 32-bit
 * total length that includes the header, then a 32-bit type, then for compressed blobs the
 * original length, and finally the payload. It returns the stream position after the blob, so
 * callers can record where the next blob begins. The exposed BinaryWriter and the Position
 * property let callers write or seek around the blobs directly.
 */
using System;
using System.IO;

namespace NoahWebIntegration
{
    /// <summary>
    /// Summary description for clsBlobWriter.
    /// </summary>
    internal class BlobWriterBase : IDisposable
    {
        private FileStream m_fs;
        private MemoryStream m_ms;
        private BinaryWriter m_wrt;
        private bool _disposed;



        internal BlobWriterBase(string filename)
        {
            m_fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
            m_wrt = new BinaryWriter(m_fs);
        }

        internal BlobWriterBase()
        {
            m_ms = new MemoryStream();
            m_wrt = new BinaryWriter(m_ms);
        }

        internal long Position
        {
            set
            {
                m_wrt.BaseStream.Position = value;
            }
            get
            {
                return m_wrt.BaseStream.Position;
            }
        }

        /// <summary>
        /// Hands out the shared writer. Anything written through it moves the same position that
        /// WriteBlob returns.
        /// </summary>
        public BinaryWriter wrt
        {
            get { return m_wrt; }
        }

        /// <summary>
        /// Closing the BinaryWriter also closes the stream it wraps, including the memory stream.
        /// </summary>
        internal void Close()
        {
            if (m_fs != null)
                m_fs.Close();
            if (m_wrt != null)
                m_wrt.Close();
        }

        #region IDisposable Members

        public void Dispose()
        {
            InternalDispose(true);
        }

        /// <summary>
        /// The flag makes a repeated Dispose call do nothing after the fields have been nulled.
        /// </summary>
        private void InternalDispose(bool disposing)
        {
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
                    if (m_wrt != null)
                    {
                        m_wrt.Dispose();
                        m_wrt = null;
                    }
                }
                _disposed = true;
            }
        }
        #endregion

        /// <summary>
        /// Example: 100 uncompressed bytes written at position 0 store a length of 108 and return
        /// 108. If they compress to 60 bytes, the stored length is 72 and the type has its high bit
        /// set.
        /// </summary>
        internal long WriteBlob(byte[] data, uint type, bool compressed)
        {
            try
            {
                //compress blob
                if (compressed)
                {
                    //save original length for decompression
                    int iOrigLength = data.Length;
                    // When Compression has no library loaded, it returns the data unchanged but
                    // the flag below is still set. Reading the blob back then depends on
                    // Decompress passing the data through in the same way.
                    data = Compression.Compress(data);
                    //write flag for compressed data
                    type = type | 0x80000000;
                    //write data with header & original length 
                    int iLength = data.Length + 4 + 4 + 4;
                    m_wrt.Write(iLength);
                    m_wrt.Write(type);
                    m_wrt.Write(iOrigLength);
                }
                else
                {
                    //write data with header only
                    int iLength = data.Length + 4 + 4;
                    m_wrt.Write(iLength);
                    m_wrt.Write(type);
                }
                m_wrt.Write(data);
            }
            catch (Exception ex)
            {
                log4net.l.log.Error("WriteBlob: " + ex.ToString());
                // Any error, including a null data array, is logged and then rethrown with its
                // original stack trace.
                throw;
            }
            return m_wrt.BaseStream.Position;
        }
    }
}
