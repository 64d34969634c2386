/*
 * Compresses and inflates byte arrays with the SharpZipLib deflate classes when that assembly can
 * be loaded, and otherwise passes the data through unchanged. The choice is made lazily: the first
 * call to ZipType, Compress or Decompress runs DetectCompressionMethod. That method caches its
 * result in a static field, so later calls skip the load attempt. BlobWriterBase and
 * BlobReaderBase call Compress and Decompress for blobs whose type carries the compressed flag.
 */
using log4net;

using System;
using System.IO;
using System.Reflection;

using ICSharpCode.SharpZipLib.Zip.Compression;

namespace NoahWebIntegration
{
    internal class Compression
    {
        internal enum ZipCompressionAssembly
        {
            NotInitialized = 0,
            None = 1,
            Java = 2,
            ICSharpLib = 3,
            GZip = 4
        }

        #region static
        /// <summary>
        /// Starts as NotInitialized, which tells DetectCompressionMethod that no load attempt has
        /// been made yet.
        /// </summary>
        private static ZipCompressionAssembly m_ZipType = ZipCompressionAssembly.NotInitialized;

        internal static ZipCompressionAssembly ZipType
        {

            get
            {
                DetectCompressionMethod();
                return m_ZipType;
            }
        }
        /// <summary>
        /// Sets None before trying the load, so any failure (logged at debug level) leaves the
        /// cache at None rather than NotInitialized. In the shown code, only None or ICSharpLib are
        /// ever assigned.
        /// </summary>
        internal static void DetectCompressionMethod()
        {

            if (m_ZipType != ZipCompressionAssembly.NotInitialized)
                return;

            try
            {
                m_ZipType = ZipCompressionAssembly.None;
                if (AssemblyLoader("ICSharpCode.SharpZipLib") != null)
                    m_ZipType = ZipCompressionAssembly.ICSharpLib;
            }
            catch (Exception ex)
            {
                l.log.Debug(ex);
            }
            return;
        }

        /// <summary>
        /// Returns null only when the assembly file is not found. Other load errors propagate to
        /// the catch in DetectCompressionMethod.
        /// </summary>
        private static Assembly AssemblyLoader(string LoadedAssemblyName)
        {
            // Load the Assembly

            try
            {
                return Assembly.Load(LoadedAssemblyName);
            }
            catch (FileNotFoundException )
            {
            }
            return null;
        }

        /// <summary>
        /// Both this method and Decompress return the input array itself when the library is
        /// unavailable.
        /// </summary>
        internal static byte[] Compress(byte[] s)
        {
            DetectCompressionMethod();

            if (m_ZipType == ZipCompressionAssembly.ICSharpLib)
                return CompressWithSharpZipLib(s);
            else
                return s;
        }

        internal static byte[] Decompress(byte[] s)
        {
            DetectCompressionMethod();

            if (m_ZipType == ZipCompressionAssembly.ICSharpLib)
                return DecompressWithSharpZipLib(s);
            else
                return s;
        }

        /// <summary>
        /// Inflates in 1024-byte chunks; for example, 3000 output bytes arrive as 1024, 1024 and
        /// 952. A step that produces zero bytes ends the loop, so truncated or unexpected input
        /// returns the bytes produced so far instead of looping forever.
        /// </summary>
        private static byte[] DecompressWithSharpZipLib(byte[] s)
        {
            using (MemoryStream msOutput = new MemoryStream())
            {
                Inflater deCompress = new Inflater();
                deCompress.SetInput(s);
                byte[] output = new byte[1024];
                while (!deCompress.IsFinished)
                {
                    int uncompressed = deCompress.Inflate(output);
                    msOutput.Write(output, 0, uncompressed);
                    if (uncompressed == 0)
                        break;
                }

                return msOutput.ToArray();
            }
        }

        private static byte[] CompressWithSharpZipLib(byte[] s)
        {
            using (MemoryStream msOutput = new MemoryStream())
            {
                // A level of -1 selects the library's default compression level.
                Deflater compress = new Deflater(-1);
                compress.SetInput(s);
                // Finish marks the input as complete, so the deflater can emit its final block and
                // eventually report IsFinished.
                compress.Finish();
                byte[] output = new byte[1024];
                while (!compress.IsFinished)
                {
                    int compressed = compress.Deflate(output);
                    msOutput.Write(output, 0, compressed);
                    // Stops if a step produces nothing, which guards against looping when the
                    // deflater cannot make progress.
                    if (compressed == 0)
                        break;
                }

                return msOutput.ToArray();
            }
        }

        #endregion

    }
}
