/*
 * Gzip helpers: one decompresses from one stream into another, the other compresses a byte array
 * into a reusable MemoryStream.
 */
using System.IO.Compression;

namespace BesExtension.Utils
{
    internal class GZipUtils
    {
        public static void GzipDecompress(Stream streamGzippedIn, Stream decompressedOut, bool leaveOpen)
        {
            using (var decompressionStream = new GZipStream(streamGzippedIn, CompressionMode.Decompress, leaveOpen))
            {
                decompressionStream.CopyTo(decompressedOut);
            }
        }

        public static bool GzipCompress(byte[] uncompressed, MemoryStream memoryStream)
        {
            try
            {
                // Clears earlier contents so the same buffer can be reused for each call.
                memoryStream.SetLength(0);
                // leaveOpen is true, so disposing the gzip stream, which writes the trailer,
                // leaves memoryStream open for the caller.
                using (var outputStream = new GZipStream(memoryStream, CompressionLevel.Optimal, true))
                {
                    outputStream.Write(uncompressed, 0, uncompressed.Length);
                    outputStream.Flush();
                }

                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
}
