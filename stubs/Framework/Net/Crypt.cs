// Replacement for the maker's library (Util.Statistics.Crypt, the name the program calls it by): gzip
// compression handed on to System.IO.Compression.
using System;
using System.IO;
using System.IO.Compression;

namespace Util.Statistics
{
    public static class Crypt
    {
        /// <summary>
        /// Gzips <paramref name="data"/>. Levels 0 (none) to 9 (best) map onto the framework's three
        /// compression levels. On failure, null is returned unless <paramref name="throwOnError"/>.
        /// </summary>
        public static byte[] Gzip(byte[] data, int level, bool throwOnError)
        {
            try
            {
                if (data == null)
                    throw new ArgumentNullException("data");
                CompressionLevel compression = level <= 0
                    ? CompressionLevel.NoCompression
                    : level < 6 ? CompressionLevel.Fastest : CompressionLevel.Optimal;
                using (var output = new MemoryStream())
                {
                    using (var gzip = new GZipStream(output, compression, true))
                    {
                        gzip.Write(data, 0, data.Length);
                    }
                    return output.ToArray();
                }
            }
            catch (Exception)
            {
                if (throwOnError)
                    throw;
                return null;
            }
        }
    }
}
