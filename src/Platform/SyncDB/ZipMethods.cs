/*
 * Compresses synchronization text to gzip in memory and decompresses gzip packages back. Both
 * methods return a new MemoryStream rewound to position 0 and leave any stream they are given
 * open.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace IS.GTNExpert.Platform.SyncDB
{
    /// <summary>
    /// Сжатие пакетов синхронизации
    /// </summary>
    public static class ZipMethods
    {
        public static MemoryStream Archive(StringBuilder text)
        {
            var result = new MemoryStream();
            // Disposing the GZipStream writes its final block, and leaveOpen true keeps result
            // usable afterwards.
            using (var zip = new GZipStream(result, CompressionMode.Compress, true))
            {
                var bytes = Encoding.UTF8.GetBytes(text.ToString());
                zip.Write(bytes, 0, bytes.Length);
            }
            result.Position = 0;
            return result;
        }

        public static MemoryStream Extract(Stream package)
        {
            var result = new MemoryStream();
            using (var zip = new GZipStream(package, CompressionMode.Decompress, true))
            {
                zip.CopyTo(result);
            }
            result.Position = 0;
            return result;
        }
    }
}
